/*
 * Keeps one process-wide registry that maps product feature kinds to feature objects, built lazily
 * on first use of Instance with a single entry added in the constructor. The static helpers all go
 * through Instance. FeatureBits combines the flag of each enabled feature, SetDefaults resets each
 * feature, and FeaturesToBlob and BlobToFeatures turn the registry's feature data into a flat byte
 * array and back. Each record in the blob is the feature value as 8 bytes, then a 4-byte length,
 * then that many data bytes, in BitConverter's machine byte order. Both conversions catch and
 * discard exceptions rather than report them.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Linq;
using MellaTor.IdVaultCore.TokenModel;

namespace MellaTor.IdVaultCore.Features
{
    public class FeatureManager
    {
        /// <summary>
        /// Feature objects keyed by their enum kind; filled only in the constructor, so the set of
        /// kinds is fixed for the life of the process.
        /// </summary>
        private readonly Dictionary<IdVaultProductFeature, IdVaultFeature> idvaultFeatures;

        private static FeatureManager instance;

        public static FeatureManager Instance
        {
            get
            {
                // Locking on the type object makes concurrent first calls create only one
                // instance; once created, the reference never changes.
                lock (typeof(FeatureManager))
                {
                    if (instance == null)
                    {
                        instance = new FeatureManager();
                    }
                }
                return instance;
            }
        }

        private FeatureManager()
        {
            idvaultFeatures = new Dictionary<IdVaultProductFeature, IdVaultFeature>();
            idvaultFeatures.Add(IdVaultProductFeature.TrustedNetworkSubscription, new TrustedNetworkSubscription());
        }

        public static ulong FeatureBits
        {
            get
            {
                ulong features = 0;
                foreach (IdVaultProductFeature feature in Instance.idvaultFeatures.Keys)
                {
                    // The enum value is used as a bit mask: for a key whose value were 4, an
                    // enabled feature sets bit 4 and a disabled one clears it, so only enabled
                    // features end up set.
                    features = FeatureManager.GetFeature(feature).Enabled ? features | (ulong)feature : features & ~(ulong)feature;
                }
                return features;
            }
        }

        public static IdVaultFeature GetFeature(IdVaultProductFeature feature)
        {
            // The Dictionary indexer throws KeyNotFoundException for a kind that was never
            // registered.
            return Instance.idvaultFeatures[feature];
        }

        public static void SetDefaults()
        {
            foreach (IdVaultProductFeature feature in Instance.idvaultFeatures.Keys)
            {
                GetFeature(feature).SetDefaults();
            }
        }

        public static byte[] FeaturesToBlob()
        {
            MemoryStream ms = new MemoryStream();
            try
            {
                foreach (IdVaultProductFeature feature in Instance.idvaultFeatures.Keys)
                {
                    byte[] tempBytes;

                    // The feature kind is written as 8 bytes, matching the ToUInt64 read in
                    // BlobToFeatures.
                    tempBytes = BitConverter.GetBytes((ulong)feature);
                    ms.Write(tempBytes, 0, tempBytes.Length);

                    // A feature with 3 bytes of data adds 8 + 4 + 3 = 15 bytes to the blob.
                    byte[] featureData = GetFeature(feature).FeatureData;
                    if (featureData != null)
                    {
                        tempBytes = BitConverter.GetBytes(featureData.Length);
                        ms.Write(tempBytes, 0, tempBytes.Length);
                        if (featureData.Length > 0)
                        {
                            ms.Write(featureData, 0, featureData.Length);
                        }
                    }
                    else
                    {
                        // Null data is written as length zero, the same as an empty array, so on
                        // reading both lead to SetDefaults.
                        int len = 0;
                        tempBytes = BitConverter.GetBytes(len);
                        ms.Write(tempBytes, 0, tempBytes.Length);
                    }
                }
                // ToArray copies the buffer before the finally block closes the stream.
                byte[] results = ms.ToArray();
                return results;
            }
            catch (Exception)
            { }
            finally
            {
                ms.Close();
            }
            // Reached only when an exception was caught above.
            return null;
        }

        public static void BlobToFeatures(byte[] data)
        {
            int index = 0;
            try
            {
                // A header that runs past the end makes BitConverter throw; the outer catch then
                // ends the whole read.
                while (index < data.Length)
                {
                    ulong feature = BitConverter.ToUInt64(data, index);
                    index += sizeof(ulong);

                    int len = BitConverter.ToInt32(data, index);
                    index += sizeof(int);

                    // Exceptions for a single record, such as an unregistered kind or a length
                    // running past the end of the data in Array.Copy, are absorbed here and the
                    // loop goes on from the current index.
                    try
                    {
                        IdVaultProductFeature featureKind = (IdVaultProductFeature)feature;
                        IdVaultFeature idvaultFeature = FeatureManager.GetFeature(featureKind);
                        // Zero length means no stored data, so the feature goes back to its
                        // defaults.
                        if (len != 0)
                        {
                            byte[] featureData = new byte[len];
                            Array.Copy(data, index, featureData, 0, len);
                            index += len;
                            idvaultFeature.FeatureData = featureData;
                        }
                        else
                        {
                            idvaultFeature.SetDefaults();
                        }
                    }
                    catch (Exception)
                    { }
                }
            }
            catch (Exception)
            { }
        }
    }
}
