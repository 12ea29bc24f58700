/*
 * Native entry points: certificate creation and import in CppUtils.dll, and a registration call in
 * NativeBHO.dll.
 */
using System.Runtime.InteropServices;

namespace MellaTor.IdVaultCore.PInvoke
{
    class MellaTorWin32Imports
    {
        #region Certificates
        /// <summary>
        /// SetLastError lets callers read the native error code with Marshal.GetLastWin32Error
        /// after a false return. The inline notes mark the issuer, container, key type and
        /// signature algorithm as optional.
        /// </summary>
        [DllImport("CppUtils.dll", SetLastError = true)]
        public static extern bool CreateCertificate(
            string szX509Subject,
            string /* IN, OPTIONAL */ szX509Issuer,
            string /* IN, OPTIONAL */ szContainer,
            int /* IN, OPTIONAL */ dwKeyType,
            string /* IN, OPTIONAL */ szSigAlg,
            int wMonths,
            bool privateKeyExportable,
            int dwUsage,
            bool bCA,
            string szSubjectStore,
            bool bSubjectUserStoreLocation,
            bool backup,
            string fileName);


         /// <summary>
         /// Each bool argument marshals as a 4-byte Win32 BOOL, the DllImport default.
         /// </summary>
         [DllImport("CppUtils.dll", SetLastError = true)]
         public static extern bool ImportCertificate(
            string filePath,
            bool privateKeyExportable,
            string szSubjectStore,
            bool bSubjectUserStoreLocation);

        [DllImport("NativeBHO.dll", SetLastError = true)]
         public static extern long DllRegister(bool bRegister);

        #endregion
    }
}
