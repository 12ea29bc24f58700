/*
 * Keeps a list of T records in a cache file, loading it when constructed and writing it back on
 * Save, with CSVStream converting between stream and list. Storage is a file under the app data
 * directory or machine-scoped isolated storage, selected by useFileSystemStorage, which starts
 * true and is never changed in this class. Load and Save retry opening the stream once after 200
 * ms. On any failure they delete the cache file, and Load then falls back to an empty list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Security.Cryptography;
using System.Threading;

using MellaTor.IdVaultCore.DataStore;

namespace MellaTor.IdVaultCore.Utils
{
    public class CachedList<T> where T : new()
    {
		private List<T> list;
		private bool useFileSystemStorage = true;
		private string filename;

		public CachedList(string filename) : this(filename, false)
		{
		}

		/// <summary>
		/// With clearCache set, any existing cache file is deleted before Load, so the list starts
		/// empty.
		/// </summary>
		public CachedList(string filename, bool clearCache)
		{
			this.filename = filename;
			if (clearCache)
				ClearCache();
			Load();
		}

		/// <summary>
		/// Any exception is swallowed, so clearing never fails the caller.
		/// </summary>
		private void ClearCache()
		{
			try
			{
				if (useFileSystemStorage)
					File.Delete(CachePathname);
				else
					IsolatedStorageFile.GetMachineStoreForAssembly().DeleteFile(CachePathname);
			}
			catch { }
		}

		/// <summary>
		/// For file storage the name is resolved under the app data directory. Isolated storage
		/// uses the bare name relative to its store.
		/// </summary>
		private string CachePathname
		{
			get
			{
				if (useFileSystemStorage)
					return Path.Combine(Misc.GetAppDataDirectory(), filename);
				else
					return filename;
			}
		}

        public List<T> List
	    {
            get { return list; }
	    }

	    /// <summary>
	    /// Replaces the in-memory list rather than merging into it. A missing file yields an empty
	    /// list.
	    /// </summary>
	    public void Load()
        {
			bool found;
            if (useFileSystemStorage)
            {
                found = File.Exists(CachePathname);
            }
            else
            {
                found = IsolatedStorageFile.GetMachineStoreForAssembly()
                    .GetFileNames(CachePathname).Length > 0;
            }
			if (!found)
				list = new List<T>();
			else
			{
				Stream source = null;
				try
				{
					try
					{
                        source = GetStream(false);
					}
					catch (Exception)
					{
						Thread.Sleep(200);
						source = GetStream(false);
					}
					FromStream(source);
				}
				catch (Exception)
				{
					// A file that cannot be opened or parsed is treated as unusable. It is closed
					// first so the delete in ClearCache can succeed.
					if (source != null)
					{
						source.Close();
						source = null;
					}
					ClearCache();
					list = new List<T>();
				}
				finally
				{
					if (source != null)
						source.Close();
				}
			}
        }


		public void Save()
		{
			Stream destination = null;
			try
			{
				try
				{
					destination = GetStream(true);
				}
				catch (Exception)
				{
					Thread.Sleep(200);
					destination = GetStream(true);
				}
				ToStream(destination);
			}
			catch (Exception)
			{
				// A failed write deletes the partly written file, but the in-memory list is kept.
				if (destination != null)
				{
					destination.Close();
					destination = null;
				}
				ClearCache();
			}
			finally
			{
				if (destination != null)
					destination.Close();
			}
		}

		public void FromStream(Stream source)
		{
			list = CSVStream<T>.Read(source);
		}

		public void ToStream(Stream destination)
		{
			CSVStream<T>.Write(destination, list);		
		}

		protected Stream GetStream(bool forCreate)
		{
			FileMode fileMode;
			FileShare fileShare;
			FileAccess fileAccess;
			if (forCreate)
			{
				// Create truncates any existing file, and FileShare.None blocks other openers
				// until the stream closes.
				fileMode = FileMode.Create;
				fileShare = FileShare.None;
				fileAccess = FileAccess.ReadWrite;
			}
			else
			{
				fileMode = FileMode.Open;
				fileShare = FileShare.Read;
				fileAccess = FileAccess.Read;
			}
			Stream s;
			if (useFileSystemStorage)
            {
				// The app data folder may not exist yet on the first save.
				if (forCreate)
					Directory.CreateDirectory(Path.GetDirectoryName(CachePathname));
				s = new FileStream(CachePathname, fileMode, fileAccess, fileShare);
            }
			else
            {
				s = new IsolatedStorageFileStream(CachePathname, fileMode, fileAccess, fileShare,
                    IsolatedStorageFile.GetMachineStoreForAssembly());
            }
			return s;
		}
    }
}
