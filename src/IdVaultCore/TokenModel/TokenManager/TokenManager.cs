/*
 * Owns the process-wide token. On first access it builds a software token context and creates the
 * token simulator, then subscribes to its insertion event. Each inserted CryptoToken is stored
 * under a reader-writer lock, and the manager notifies its own listeners of insertions and of
 * failures recorded during construction. A timeout policy set before any token arrives is kept in
 * fields and applied when a token is inserted. Initialize wires plugin query delegates to
 * Instance; Dispose detaches them, drops the token and stops the simulator. It also keeps cookie
 * files for the virtualized mode and reports slow PIN storage calls to tracking.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Text;
using System.IO;

using MellaTor.IdVaultCore.TokenModel.Devices;
using MellaTor.IdVaultCore.TokenModel.TokenSimulator;
using MellaTor.IdVaultCore.Browser;
using System.Reflection;
using MellaTor.WebServiceProxies;
using MellaTor.PluginCore.EventDelegates;
using MellaTor.CommonDotNET.ClientServerComponents;

namespace MellaTor.IdVaultCore.TokenModel.TokenManager
{
    public class TokenManager : IDisposable
    {
        /// <summary>
        /// Signature for insertion listeners; the token passed is the one just stored in
        /// m_cryptoToken.
        /// </summary>
        public delegate void TokenInsertedEventHandler(bool tokenInitialized, CryptoToken token);
        protected TokenManager.TokenInsertedEventHandler m_tokenInsertedEvent;

        /// <summary>
        /// Event gets fired when token is inserted, token is guaranteed to be the same as TokenManager.IDVaultToken
        /// </summary>
        public event TokenInsertedEventHandler TokenInsertedEvent
        {
            add
            {
                m_tokenInsertedEvent += value;
            }
            remove
            {
                m_tokenInsertedEvent -= value;
            }
        }

        public delegate void TokenInitializationFailedEventHandler(TokenFailedReason failedReason, System.Exception ex);
        protected TokenManager.TokenInitializationFailedEventHandler m_tokenInitFailedEvent;

        /// <summary>
        /// Event is fired if token is still undergoing initialization (e.g. when device is inserted but token not initialized yet)
        /// </summary>
        public event TokenInitializationFailedEventHandler TokenInitializationFailedEvent
        {
            // Adding a handler also replays a failure recorded in the constructor. The replay
            // happens at most once, because the flag is cleared before raising, and it reaches
            // every handler subscribed at that moment. Later subscribers never see it.
            add
            {
                m_tokenInitFailedEvent += value;
                //fire the last initialization fail event since the reason this was failing the first time was that no listeners were wired
                if (m_bTokenDetectionFailed)
                {
                    m_bTokenDetectionFailed = false;
                    RaiseTokenInitFailedEvent(m_tokenReason, m_excTokenDetect);
                }
            }
            remove
            {
                m_tokenInitFailedEvent -= value;
            }
        }


        /// <summary>
        /// Singleton reference. It is assigned only inside the Instance getter and is never reset
        /// in this class.
        /// </summary>
        private static TokenManager instance = null;
        private CryptoToken m_cryptoToken = null;

        /// <summary>
        /// Token manager instance
        /// </summary>
        public static TokenManager Instance
        {
            get
            {
                lock (typeof(TokenManager))
                {
                    if (instance == null)
                    {
                        Trace.WriteLine("TokenManager instance null, creating new instance");
                        SoftTokenContext softwareTokenContext = new SoftTokenContext();
                        softwareTokenContext.ClientCertName = TokenSimulator.Utils.GetCertificateName();

                        softwareTokenContext.ServiceSlowPerfLogger = new WCFPerformanceLogger(Properties.Settings.Default.PINStoreSlowPerformanceThreshold, PINSvcSlowPerfLoggerCallback);

                        if (IsPortableIDVault)
                        {
                            softwareTokenContext.BackupCert = true;
                            softwareTokenContext.ClientCertName = TokenSimulator.Utils.GetVirtualIDVaultCertificateName();
                        }

                        instance = new TokenManager( softwareTokenContext);

                        if (IsPortableIDVault)
                        {
                            // The detector is created by the parameterless constructor in every
                            // mode but is started only here, in virtualized mode.
                            instance.UsbDeviceUnplugDetector.Start();
                        }
                    }

                    return instance;
                }
            }
        }


        /// <summary>
        /// Makes Dispose run its cleanup only once.
        /// </summary>
        private bool m_bDisposed = false;

        /// <summary>
        /// Stays null when XmlTokenSimulator's constructor throws. StartEvents, ClearDataStore and
        /// Dispose then skip the simulator.
        /// </summary>
        private XmlTokenSimulator m_tokenSimu = null;

        /// <summary>
        /// Guards m_cryptoToken. Readers are CheckTokenPresence and IDVaultToken; writers are token
        /// insertion, the PinPolicy setter and FinalizeToken. The -1 passed to each Acquire call
        /// means wait without timeout.
        /// </summary>
        private ReaderWriterLock m_rwToken = null;

        // specify whether token detection process ran into an exception
        private bool m_bTokenDetectionFailed = false;

        private Exception m_excTokenDetect = null;

        private TokenFailedReason m_tokenReason = TokenFailedReason.unexpected;

        #region private delegates
        private static MellaTor.PluginCore.EventDelegates.Delegates.Func<bool> _checkWhetherTokenIsInitializedHandler;
        private static MellaTor.PluginCore.EventDelegates.Delegates.Func<System.Guid?> _getTokenGuidHandler;
        private static MellaTor.PluginCore.EventDelegates.Delegates.Func<string> _getIdentityProductTypeHandler;
        private static MellaTor.PluginCore.EventDelegates.Delegates.Func<bool> _checkWhetherIdentityProductTypeIsCompleteHandler;
        private static MellaTor.PluginCore.EventDelegates.Delegates.Func<bool> _checkWhetherIdentityProductTypeIsNoneHandler;

        #endregion private delegates

        /// <summary>
        /// Connects plugin queries to this manager. The handlers are kept in static fields so
        /// Dispose can detach exactly these delegates. Without a token each query answers false,
        /// null or an empty string.
        /// </summary>
        public static void Initialize()
        {
            // Every handler reads Instance, so a plugin query made before the manager exists
            // creates it.
            MellaTor.PluginCore.EventDelegates.TokenModel.TokenManager.CheckWhetherTokenIsInitialized += _checkWhetherTokenIsInitializedHandler = delegate
                {
                    return (Instance != null && Instance.IDVaultToken != null && Instance.IDVaultToken.IsTokenInitialized());
                };

            MellaTor.PluginCore.EventDelegates.TokenModel.TokenManager.GetTokenGuid += _getTokenGuidHandler = delegate
                {
                    if (Instance != null && Instance.IDVaultToken != null)
                    {
                        // Returns the manager's TokenGuid property, not a value read from the
                        // token, converted to a nullable Guid.
                        return Instance.TokenGuid;
                    }
                    return null;
                };

            MellaTor.PluginCore.EventDelegates.TokenModel.TokenManager.GetIdentityProductType += _getIdentityProductTypeHandler = delegate
                {
                    // Returns an empty string when there is no token; otherwise the token's
                    // product type goes through TranslateProductType.
                    return (Instance == null || Instance.IDVaultToken == null)
                        ? string.Empty
                        : MellaTor.ValbeNor.HTTPServiceOperation.HTTPServiceOperationGetIDServiceProductType.TranslateProductType(
                            Instance.IDVaultToken.IDServiceProductType);
                };

            MellaTor.PluginCore.EventDelegates.TokenModel.TokenManager.CheckWhetherIdentityProductTypeIsComplete += _checkWhetherIdentityProductTypeIsCompleteHandler = delegate
                {
                    return (Instance != null && Instance.IDVaultToken != null
                        && Instance.IDVaultToken.IDServiceProductType == IDServiceProductType.Complete);
                };

            MellaTor.PluginCore.EventDelegates.TokenModel.TokenManager.CheckWhetherIdentityProductTypeIsNone += _checkWhetherIdentityProductTypeIsNoneHandler = delegate
                {
                    return (Instance != null && Instance.IDVaultToken != null
                        && Instance.IDVaultToken.IDServiceProductType == IDServiceProductType.None);
                };
        }

        /// <summary>
        /// Policy and duration for tokens inserted later; token insertion copies both onto the new
        /// token.
        /// </summary>
        private TimeoutPolicyType m_timeoutPolicyType = TimeoutPolicyType.Immediate;


        /// <summary>
        /// Does nothing when simulator construction failed.
        /// </summary>
        public void StartEvents()
        {
            if (m_tokenSimu != null)
            {
                m_tokenSimu.Start();
            }
        }

        /// <summary>
        /// Clears the token data store
        /// </summary>
        public void ClearDataStore()
        {
            if (m_tokenSimu != null)
                m_tokenSimu.ClearDataStore();
        }


        /// <summary>
        /// Creates the lock and unplug detector; the context constructor chains here first so both
        /// exist before anything else runs.
        /// </summary>
        private TokenManager()
        {
            m_rwToken = new ReaderWriterLock();

            UsbDeviceUnplugDetector = new USBDeviceUnplugDetector();
        }

        /// <summary>
        /// Creates instance of token manager.
        /// </summary>
        /// <param name="softwareTokenContext">
        /// Provides additional information to initialize the manager and token
        /// in case software token is used.
        /// </param>
        private TokenManager(SoftTokenContext softwareTokenContext) : this()
        {
            // Only the two certificate exceptions are caught. They are recorded rather than raised
            // because no listener can have subscribed to an object still under construction. Any
            // other exception propagates out of Instance and leaves instance null.
            try
            {
                Trace.WriteLine("TokenManager constructor START");
                // create token inserted detection process
                m_tokenSimu = new XmlTokenSimulator( softwareTokenContext);
                if (m_tokenSimu != null)
                {
                    Trace.WriteLine("TokenManager constructor, m_tokenSimu is NULL !!!!");
                    // From here on, the simulator delivers tokens to TokenSimu_TokenSimuInserted.
                    m_tokenSimu.TokenSimuInserted += new TokenSimuInsertedHandler(TokenSimu_TokenSimuInserted);
                }

            }
            catch (CertificateCorruptException ex)
            {
                Trace.WriteLine("TokenManager constructor, CertificateCorruptException");
                this.m_bTokenDetectionFailed = true;
                this.m_excTokenDetect = ex;
                this.m_tokenReason = TokenFailedReason.CertificateCorruptException;
            }
            catch (CertificateCreationFailedException ex)
            {
                Trace.WriteLine("TokenManager constructor, CertificateCreationFailedException");
                this.m_bTokenDetectionFailed = true;
                this.m_excTokenDetect = ex;
                this.m_tokenReason = TokenFailedReason.CertificateCreationFailedException;
            }
            Trace.WriteLine("TokenManager constructor END");

        }

        /// <summary>
        /// Produces a string such as "TypeName Backup Virtual " with a trailing space. Any
        /// exception gives "Unknown", including the NullReferenceException raised when no token is
        /// present.
        /// </summary>
        public override string ToString()
        {
            try
            {
                StringBuilder sb = new StringBuilder(IDVaultToken.TokenType);
                if (IDVaultToken.IsBackupToken())
                {
                    sb.Append(" Backup");
                }

                if (IsPortableIDVault)
                {
                    sb.Append(" Virtual");
                }

                sb.Append(" ");

                return sb.ToString();
            }
            catch
            {
                return "Unknown";
            }
        }

        /// <summary>
        /// Throws TokenNotPresentException while no token is stored; otherwise returns silently.
        /// </summary>
        public void CheckTokenPresence()
        {
            this.m_rwToken.AcquireReaderLock(-1);
            try
            {
                if (m_cryptoToken == null)
                    throw new TokenNotPresentException("Token not present");
            }
            finally
            {
                this.m_rwToken.ReleaseReaderLock();
            }
        }

        /// <summary>
        /// Obtains the instance of crypto token installed. 
        /// </summary>
        public CryptoToken IDVaultToken
        {
            // Copies the reference under the read lock. The lock is released before returning, so
            // the token can be replaced or dropped after the caller receives it.
            get
            {
                this.m_rwToken.AcquireReaderLock(-1);

                CryptoToken cryptoToken = m_cryptoToken;

                this.m_rwToken.ReleaseReaderLock();

                return cryptoToken;
            }
        }

        public static bool IsPortableIDVault
        {
            get
            {
                // Read on every access. "True" or "TRUE" count as true because of ToLower; a
                // missing, empty or other value such as "yes" counts as false.
                string virtualEnv = System.Configuration.ConfigurationManager.AppSettings["Virtualized"];
                return !string.IsNullOrEmpty(virtualEnv) && virtualEnv.ToLower() == "true";
            }
        }

        /// <summary>
        /// Provide storage root folder for the virtual IDVault.
        /// Virtual IDVault cannot store to registry. 
        /// </summary>
        public static string VirtualIDVaultStorageFolder
        {
            get
            {
                return MellaTor.IdVaultCore.Utils.Misc.GetDataFolder();
            }
        }

        /// <summary>
        /// Provide cookie storage folder for the virtual IDVault.
        /// </summary>
        public static string VirtualIDVaultCookieStorageFolder
        {
            get
            {
                // Resolving this path creates the "signoninfo" folder when it is missing, so every
                // cookie method creates it on use.
                string storageFolder = Path.Combine(VirtualIDVaultStorageFolder, "signoninfo");
                if (!Directory.Exists(storageFolder))
                {
                    Directory.CreateDirectory(storageFolder);
                }
                return storageFolder;
            }
        }

        public Guid TokenGuid { get; set; }

        /// <summary>
        /// Set only when PinPolicy is given 1 or more. Setting 0 or -1 leaves the old duration in
        /// place.
        /// </summary>
        private int m_duration;

        /// <summary>
        /// Stores information in case software token is used instead of smart band or USB token. 
        /// </summary>
        public SoftTokenContext SoftwareTokenContext { get; set; }

        /// <summary>
        /// Detects whether the virtual ID Vault device is removed unexpectedly
        /// </summary>
        public USBDeviceUnplugDetector UsbDeviceUnplugDetector { get; set; }


        /// <summary>
        /// The simulator calls this on insertion. The token is stored and given the kept policy and
        /// duration under the write lock. The event is raised after the lock is released, so
        /// handlers run without it held.
        /// </summary>
        private void TokenSimu_TokenSimuInserted(CryptoToken token, bool initialized)
        {
            Trace.WriteLine("TokenSimu_TokenSimuInserted assigning token");
            this.m_rwToken.AcquireWriterLock(-1);
            this.m_cryptoToken = token;
            this.m_cryptoToken.PolicyType = m_timeoutPolicyType;
            this.m_cryptoToken.Duration = m_duration;
            this.m_rwToken.ReleaseWriterLock();
            RaiseTokenInsertedEvent(initialized);
        }

        /// <summary>
        /// PIN policy
        /// </summary>
        public int PinPolicy
        {
            get
            {
                // Returns -1 for Immediate, 0 for ExplicitLogout, or the duration: the token's, or
                // the one kept for a token inserted later. m_cryptoToken is read without the lock.
                switch (m_timeoutPolicyType)
                {
                    case TimeoutPolicyType.Immediate:
                        return -1;

                    case TimeoutPolicyType.ExplicitLogout:
                        return 0;

                    case TimeoutPolicyType.Duration:
                        return m_cryptoToken != null ? m_cryptoToken.Duration : m_duration;

                    default:
                        return -1;
                }
            }
            // 0 maps to ExplicitLogout, -1 to Immediate, and 1 or more to Duration with that
            // value. Any other negative value, such as -5, changes nothing. For example, PinPolicy
            // = 15 sets Duration with m_duration 15, and the getter then returns 15 from the token
            // or the field.
            set
            {
                this.m_rwToken.AcquireWriterLock(-1);
                try
                {
                    if (value == 0)
                    {
                        if (m_cryptoToken != null)
                        {
                            this.m_cryptoToken.PolicyType = TimeoutPolicyType.ExplicitLogout;
                        }
                        m_timeoutPolicyType = TimeoutPolicyType.ExplicitLogout;
                    }
                    else if (value == -1)
                    {
                        if (m_cryptoToken != null)
                        {
                            this.m_cryptoToken.PolicyType = TimeoutPolicyType.Immediate;
                        }
                        m_timeoutPolicyType = TimeoutPolicyType.Immediate;
                    }
                    else if (value >= 1)
                    {
                        if (m_cryptoToken != null)
                        {
                            this.m_cryptoToken.PolicyType = TimeoutPolicyType.Duration;
                            this.m_cryptoToken.Duration = value;
                        }
                        m_timeoutPolicyType = TimeoutPolicyType.Duration;
                        m_duration = value;
                    }
                }
                finally
                {
                    this.m_rwToken.ReleaseWriterLock();
                }
            }
        }


        /// <summary>
        /// Only drops the reference under the write lock; the token object itself is not signed out
        /// or disposed here. Afterwards IDVaultToken returns null and CheckTokenPresence throws.
        /// </summary>
        protected void FinalizeToken()
        {
            this.m_rwToken.AcquireWriterLock(-1);
            try
            {
                if (m_cryptoToken != null)
                {
                    Trace.WriteLine("FinalizeToken: Releasing token");

                    m_cryptoToken = null;
                }
            }
            finally
            {
                this.m_rwToken.ReleaseWriterLock();
            }
        }

        /// <summary>
        /// Fires only while a token is stored. If one handler throws, the handlers after it in the
        /// multicast chain are not called, and the exception is swallowed.
        /// </summary>
        private void RaiseTokenInsertedEvent(bool tokenInitialized)
        {
            try
            {
                if (m_tokenInsertedEvent != null && m_cryptoToken != null)
                {
                    m_tokenInsertedEvent(tokenInitialized, m_cryptoToken);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Listener exceptions are swallowed the same way as for insertion.
        /// </summary>
        private void RaiseTokenInitFailedEvent(TokenFailedReason reason, System.Exception ex)
        {
            try
            {
                if (m_tokenInitFailedEvent != null)
                {
                    m_tokenInitFailedEvent(reason, ex);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Save a cookie to the virtual vault
        /// </summary>
        /// <param name="data">data to be stored</param>
        /// <param name="fileName">file name, relative to the virtual ID Vault storage root</param>
        public void SaveCookie(string data, string fileName)
        {
            // Works only in virtualized mode and overwrites any existing file. WriteLine appends a
            // line terminator, so saving "abc" makes LoadCookie return "abc" followed by a
            // newline.
            if (!IsPortableIDVault)
                return;

            using (StreamWriter sw = new StreamWriter(Path.Combine(TokenManager.VirtualIDVaultCookieStorageFolder, fileName), false))
            {
                sw.WriteLine(data);
            }
        }

        /// <summary>
        /// Load data from the virtual ID Vault cookie storage
        /// </summary>
        /// <param name="fileName">file name, relative to the virtual IDVault storage root</param>
        /// <returns>cookie if exists, otherwise, string.empty</returns>
        public string LoadCookie(string fileName)
        {
            // Returns an empty string when not in virtualized mode, when the file is missing, or
            // when reading fails.
            if (!IsPortableIDVault)
                return string.Empty;

            string cookieLocation = Path.Combine(TokenManager.VirtualIDVaultCookieStorageFolder, fileName);

            if (!File.Exists(cookieLocation))
                return string.Empty;

            try
            {
                using (StreamReader rw = new StreamReader(cookieLocation))
                {
                    return rw.ReadToEnd();
                }

            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Delete a cookie from the virtual ID Vault cookie storage
        /// </summary>
        /// <param name="fileName">file name, relative to the virtual IDVault storage root</param>
        public void DeleteCookie(string fileName)
        {
            // Unlike Save and Load, this has no mode check. Any failure, including folder
            // creation, is ignored.
            try
            {
                if (File.Exists(Path.Combine(TokenManager.VirtualIDVaultCookieStorageFolder, fileName)))
                {
                    File.Delete(Path.Combine(TokenManager.VirtualIDVaultCookieStorageFolder, fileName));
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// WCFPerformanceLogger calls this when a PIN storage call passes the configured threshold.
        /// An empty message becomes "Service". For example, (4200, "") submits the title "Service
        /// Performance" and the text "Service took 4200 milliseconds to respond."
        /// </summary>
        public static void PINSvcSlowPerfLoggerCallback(int serviceCallTimeMillisec, string message)
        {
            string alertMessage = message.Length > 0 ? message : "Service";

            IdVaultCore.Tracking.TrackingService.Current.Submit(
                new IdVaultCore.Tracking.Trackers.DebugMessageTracker(CommonDotNET.WebClientServices.LogLevelType.Debug.ToString(),
                                                                      IdVaultCore.WebServiceWrappers.LoggingHelper.LogDebugMessageCategory.PINStoreProblem.ToString(),
                                                                      alertMessage + " Performance",
                                                                      alertMessage + " took " + serviceCallTimeMillisec + " milliseconds to respond.",
                                                                      null,
                                                                      Guid.NewGuid(),
                                                                      DateTime.UtcNow,
                                                                      Assembly.GetEntryAssembly().GetName().Version.ToString(),
                                                                      "0",
                                                                      IdVaultCore.Utils.Versions.GetOSVersion(),
                                                                      BrowserLauncher.GetBrowserVersion(),
                                                                      null));
        }


        #region IDisposable Members

        /// <summary>
        /// Only the first call does any work. It detaches the static plugin handlers, drops the
        /// token, then unsubscribes from and stops the simulator.
        /// </summary>
        public void Dispose()
        {
            Trace.WriteLine("TokenManager Dispose called !!!!");

            if (!this.m_bDisposed)
            {
                Trace.WriteLine("TokenManager Dispose called, m_bDisposed is false");
                m_bDisposed = true;

                if (_checkWhetherTokenIsInitializedHandler != null) MellaTor.PluginCore.EventDelegates.TokenModel.TokenManager.CheckWhetherTokenIsInitialized -= _checkWhetherTokenIsInitializedHandler;
                if (_getTokenGuidHandler != null) MellaTor.PluginCore.EventDelegates.TokenModel.TokenManager.GetTokenGuid -= _getTokenGuidHandler;
                if (_getIdentityProductTypeHandler != null) MellaTor.PluginCore.EventDelegates.TokenModel.TokenManager.GetIdentityProductType -= _getIdentityProductTypeHandler;
                if (_checkWhetherIdentityProductTypeIsCompleteHandler != null) MellaTor.PluginCore.EventDelegates.TokenModel.TokenManager.CheckWhetherIdentityProductTypeIsComplete -= _checkWhetherIdentityProductTypeIsCompleteHandler;
                if (_checkWhetherIdentityProductTypeIsNoneHandler != null) MellaTor.PluginCore.EventDelegates.TokenModel.TokenManager.CheckWhetherIdentityProductTypeIsNone -= _checkWhetherIdentityProductTypeIsNoneHandler;

                FinalizeToken();

                if (m_tokenSimu != null)
                {
                    // A new delegate with the same target and method removes the one added in the
                    // constructor, because delegate equality compares target and method.
                    m_tokenSimu.TokenSimuInserted -= new TokenSimuInsertedHandler(TokenSimu_TokenSimuInserted);
                    m_tokenSimu.Stop();
                }
            }
        }

        #endregion
    }
}
