/*
 * Keeps a site-information data file in a fixed folder under the application data folder and hands
 * the base DataStore a BinaryReader over it for validation and site listing. CopyDataStore
 * overwrites that file from a source directory and then builds a fresh store through Instance. The
 * constructor fixes the file path and calls Load. Validate and GetAllSites each open the file
 * read-only for the length of one call.
 */
using System;
using System.IO;
using MellaTor.IdVaultCore.Utils;
using MellaTor.CommonDotNET.Encryption;

namespace MellaTor.IdVaultCore.DataStore.SiteDataStore
{
    public class MobileDataStore : DataStore
    {
        /// <summary>
        /// Serialises Instance so two callers never interleave creating a store and assigning
        /// storeInstance.
        /// </summary>
        private static readonly object storeInstanceLock = new object();

        private const string DATASTORE_ROOT_DIR = "Database";
        private readonly string dataFile;
        protected virtual string DATASTORE_ROOT { get { return DATASTORE_ROOT_DIR; } }

        private static MobileDataStore storeInstance;

        /// <summary>
        /// Returns the directory in which the sidebar data store is stored
        /// </summary>
        /// <returns>directory of the sidebar datastore</returns>
        private static string GetDataStoreLocation()
        {
            return Path.Combine(Misc.GetDataFolder(), DATASTORE_ROOT_DIR); 
        }

        public static void CopyDataStore(string sourceDirectory)
        {
            try
            {
                if (!Directory.Exists(GetDataStoreLocation()))
                {
                    // File.Copy does not create missing directories, so the target folder is made
                    // first.
                    Directory.CreateDirectory(GetDataStoreLocation());
                }

                // Overwrite is true, so an existing data file is replaced.
                File.Copy(Path.Combine(sourceDirectory, SITE_INFO_DATA_FILE), Path.Combine(GetDataStoreLocation(), SITE_INFO_DATA_FILE), true);

            }
            catch (Exception ex)
            {
                // Any failure in creating the folder or copying, including a missing source file,
                // surfaces as IsolatedStorageCopyFailedException; errors from the Instance call
                // below are not wrapped.
                throw new IsolatedStorageCopyFailedException("copy failed.", ex);
            }

            //force validation;
            Instance("<RSAKeyValue><Modulus>zG6q49fQM5n2MrNyFA6jg/izTPljh4OlSAkOkQU0lNpiUpq49O9o00pQ5LV9mnLXXNRroiHzsdGZxQttSjmkx+vpQqjzUxJ/XJPZHJ3nKpRPk1Z35rRe00x13Kn+WAL7yMMD4Zr8C5kirvw7241QhQmNwFvAxn4CaMA4Lb9mqgk=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>");
        }

        public MobileDataStore(DecryptionHelper decryptHelper): base(decryptHelper)
        {
            // dataFile is assigned before Load runs, so every member of this class that opens the
            // file already has its path.
            dataFile = Path.Combine(GetDataStoreLocation(), SITE_INFO_DATA_FILE);

            Load();
        }

        /// <summary>
        /// Each call builds a new store from the given key and replaces the shared storeInstance;
        /// no earlier instance is reused.
        /// </summary>
        public static MobileDataStore Instance(string decryptionKey)
        {
            //decrypt encryption key 
            lock (storeInstanceLock)
            {
                var decryptHelper = new RSADecryptionHelper(EncryptionUtil.HashType.SHA2_256, decryptionKey);
                storeInstance = new MobileDataStore(decryptHelper);
                return storeInstance;
            }
        }

        public override void Validate()
        {
            try
            {
                using (FileStream fs = new FileStream(dataFile, FileMode.Open, FileAccess.Read))
                {
                    using (BinaryReader br = new BinaryReader(fs))
                    {
                        Validate(br);
                    }
                }
            }
            catch (CorruptDataStoreException)
            {
                // Rethrown unchanged, so corruption already reported during validation is not
                // wrapped a second time and SetInvalid is not called for it.
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure, such as a missing or unreadable file, marks the store invalid
                // before it is reported as corruption.
                SetInvalid();
                throw new CorruptDataStoreException("Exception validating datastore", ex);
            }
        }

        protected override void ValidateDataStoreStructure()
        {
            if (!File.Exists(dataFile))
            {
                throw new InvalidDataStoreException("Data store data file does not exist.");
            }
        }

        protected override SiteInfo[] GetAllSites(bool refresh)
        {
            SiteInfo[] sites;

            // FileMode.Open throws if the file is missing; the file is opened read-only and
            // released when the call returns.
            using (FileStream fs = new FileStream(dataFile, FileMode.Open, FileAccess.Read))
            {
                using (BinaryReader br = new BinaryReader(fs))
                {
                    sites = GetAllSites(br, refresh);
                }
            }

            return sites;
        }
    }
}
