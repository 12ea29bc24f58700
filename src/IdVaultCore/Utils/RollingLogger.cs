/*
 * Appends timestamped lines to one log file and keeps it under a size cap by rotating it into
 * numbered backups. Every log call, under a single lock, opens the file for append, checks the
 * size, writes and flushes one line, then closes it again, so the shared stream and writer fields
 * hold open objects only inside that lock. The public writers format a message with thread,
 * process and time through formatMyLog and hand it to log. Logging failures go to the console
 * instead of being thrown.
 */
using System;
using System.IO;
using System.Diagnostics;

namespace MellaTor.IdVaultCore.Utils
{
    /// <summary>
    /// The Big Log itself.
    /// </summary>
    public static class RollingLogger
    {
        #region Static Variables

        /// <summary>
        /// Set by open() and reset to null by close() at the end of each write.
        /// </summary>
        private static TextWriter mLogger;
        private static FileStream mFileStream;
        private static readonly object mLockObject = new object();
        private static string mFileName = @"C:\Temp\MyLog.log";
        /// <summary>
        /// True after close() and false after open(); checkForRollover uses it to reopen when a
        /// rollover failed midway.
        /// </summary>
        private static bool mClosed = false;
        /// <summary>
        /// 10485760 bytes is 10 x 1024 x 1024; rollover happens once the measured size exceeds it.
        /// </summary>
        private const long DEFAULT_MAXSIZE = 10485760;
        private static long maxFileSize = DEFAULT_MAXSIZE; //10MB
        /// <summary>
        /// Number of numbered backups kept beside the live file; 0 makes rollover delete the file
        /// instead.
        /// </summary>
        private static int maxSizeRollBackups = 3; //defaults to 3 files worth
        private const int CHECK_COUNT_FREQUENCY = 100; //number of loops before checking the file length
        /// <summary>
        /// Counts calls since the last true length read; being static, it survives the per-message
        /// open and close.
        /// </summary>
        private static int mSizeCheckCount = 0;

        #endregion

        #region Static Accessors - Private

        private static void open()
        {
            // Append mode places the stream at the end of the file, and FileShare.ReadWrite lets
            // other readers and writers keep the file open meanwhile.
            mFileStream = new FileStream(mFileName, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
            mLogger = TextWriter.Synchronized(new StreamWriter(mFileStream));
            mClosed = false;
        }

        private static void close()
        {
            // Flushing before Close makes buffered text reach the file; closing the writer also
            // closes mFileStream.
            mLogger.Flush();
            mLogger.Close();
            mLogger = null;
            mFileStream = null;
            mClosed = true;
        }

        private static void checkForRollover()
        {
            try
            {
                // Position is the cheap size estimate, since right after an append open it equals
                // the file length. Every hundredth call reads Length instead and restarts the
                // count, e.g. calls 1 to 100 use Position and call 101 uses Length.
                long testLength = mFileStream.Position;
                if (mSizeCheckCount >= CHECK_COUNT_FREQUENCY) //dont always check file length - drag
                {
                    testLength = mFileStream.Length;
                    mSizeCheckCount = 0;
                }
                else
                {
                    mSizeCheckCount += 1;
                }

                if (testLength > maxFileSize)
                {
                    rollover();
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Failed to rollover log files (" + e.Message + ")");
                // A rollover that failed after closing the file opens it again, so the message
                // is still written.
                if (mClosed)
                {
                    open();
                }
            }
        }

        private static void rollover()
        {
            // The file has to be closed before it can be deleted or renamed.
            close();

            FileInfo curFile = new FileInfo(mFileName);
            if (maxSizeRollBackups == 0)
            {
                curFile.Delete();
            }
            else
            {
                // With 3 backups: name.3 is deleted, name.2 becomes name.3, name.1 becomes name.2,
                // and the live file becomes name.1, so the oldest backup carries the highest
                // number.
                FileInfo lastFile = new FileInfo(mFileName + "." + maxSizeRollBackups);
                if (lastFile.Exists)
                {
                    lastFile.Delete();
                }

                for (int i = maxSizeRollBackups - 1; i > 0; i--)
                {
                    lastFile = new FileInfo(mFileName + "." + i);
                    if (lastFile.Exists)
                    {
                        lastFile.MoveTo(mFileName + "." + (i + 1));
                    }
                }
                curFile.MoveTo(mFileName + ".1");
            }

            // The size counter restarts, and the reopened file is new and empty.
            mSizeCheckCount = 0;
            open();
        }

        private static void log(string msg)
        {
            bool lockWasTaken = false;
            object temp = mLockObject;
            try
            {
                // Monitor.Enter with lockWasTaken lets finally release the lock only if it was
                // acquired.
                System.Threading.Monitor.Enter(temp, ref lockWasTaken);
                {
                    // The file is opened and closed for every message, so nothing stays open
                    // between calls.
                    open();
                    if (!mClosed)
                    {
                        checkForRollover();
                        mLogger.WriteLine(msg);
                        mLogger.Flush();
                    }
                    else
                    {
                        Console.WriteLine(msg);
                    }

                    close();
                }
            }
            catch (Exception e)
            {
                // Any failure, including a failed open, prints the message to the console so it is
                // not lost.
                Console.WriteLine(e.Message + e.StackTrace + " writing message:\r\n" + msg);
            }
            finally
            {
                if (lockWasTaken) System.Threading.Monitor.Exit(temp);
            }
        }

        private static string formatMyLog(string msg, string stackTrace)
        {
            string log = null;

            var process = Process.GetCurrentProcess();

            // Name and id are joined without a separator, e.g. a process named App with id 42
            // gives App42.
            string processFullName = process.ProcessName + process.Id;
            // FFFF prints up to four fractional-second digits and drops trailing zeros, so .5000
            // shows as .5.
            string dateTime = DateTime.Now.ToString("MM-dd-yyyy HH:mm:ss.FFFF");

            // Thread id is right-aligned in 3 columns, process left-aligned in at least 15 and
            // time right-aligned in 25; longer values widen their column instead of being cut.
            log = string.Format("{0,3}| {1,-15} | {2,25} |{3}",
                                    System.Threading.Thread.CurrentThread.ManagedThreadId.ToString(),
                                    processFullName,
                                    dateTime,
                                    msg);

            if (!string.IsNullOrEmpty(stackTrace))
            {
                log += "\r\n" + stackTrace;
            }

            return log;
        }

        #endregion

        #region Static Accessors - Public

        public static void WriteInfo(string msg)
        {
            if (null == msg)
                return;

            log(formatMyLog("INFO:  " + msg, null));
        }

        /// <summary>
        /// Same as WriteInfo(string), but can attach the call stack on the lines after the message.
        /// </summary>
        public static void WriteInfo(string msg, bool includeStack)
        {
            if (null == msg)
                return;

            string stackString = null;
            if (includeStack)
                stackString = GetStackString(3);

            log(formatMyLog("INFO: " + msg, stackString));
        }

        /// <summary>
        /// Builds one line per frame of the current stack, starting skip frames up from
        /// GetStackString itself; WriteInfo passes 3. A frame that cannot be read shows as "...".
        /// </summary>
        public static string GetStackString(int skip)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            StackTrace stackTrace;
            if (skip > 0)
                stackTrace = new StackTrace(skip, true);
            else
                stackTrace = new StackTrace(true);

            for (int i = 0; i < stackTrace.FrameCount; i++)
            {
                try
                {
                    StackFrame frame = stackTrace.GetFrame(i);
                    int lineNumber = frame.GetFileLineNumber();
                    int columnNumber = frame.GetFileColumnNumber();
                    sb.Append("\t at " + frame.GetFileName());
                    sb.Append("!" + frame.GetMethod().Name + "()");
                    // Line and column are both 0 when no symbol information exists, so the
                    // position part is left out then.
                    if (lineNumber != 0 || columnNumber != 0)
                    {
                        sb.Append("\t - ln " + lineNumber + "\t col " + columnNumber);
                    }
                }
                catch
                {
                    sb.Append("...");
                }
                sb.Append("\r\n");
            }
            return sb.ToString();
        }

        public static void WriteError(Exception ex)
        {
            if (null == ex)
                return;

            // An exception that was never thrown has a null StackTrace, giving the message line
            // alone.
            log(formatMyLog("ERROR: " + ex.Message, ex.StackTrace == null ? null : ex.StackTrace.ToString()));
        }

        #endregion
    }
}
