/*
 * Loads the X509 certificate used for app-only authentication, once, in the constructor. It comes
 * either from a password-protected file or from the current user's personal store, found by
 * thumbprint.
 */
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace BRAREREN.MatchPoint.Common.Context
{
    public class AppOnlyCertificate
    {
        public X509Certificate2 Certificate;

        public AppOnlyCertificate(Certificate cert)
        {
            // A null or empty thumbprint selects the file path and password. Any other thumbprint
            // ignores them and goes to the store.
            Certificate = string.IsNullOrEmpty(cert.ThumbPrint)
                ? GetAppOnlyCert(cert.Path, cert.Password)
                : GetAppOnlyCertFromStore(cert.ThumbPrint);
        }

        private static X509Certificate2 GetAppOnlyCert(string path, string password)
        {
            using (var fs = System.IO.File.OpenRead(path))
            {
                var rawData = new byte[fs.Length];
                fs.Read(rawData, 0, (int) fs.Length);
                fs.Close();

                // The key goes to the machine key set, persists beyond this object and stays
                // exportable.
                return new X509Certificate2(rawData, password,
                    X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable |
                    X509KeyStorageFlags.PersistKeySet);
            }
        }

        private static X509Certificate2 GetAppOnlyCertFromStore(string thumbPrint)
        {
            using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadOnly);
                // validOnly is false, so expired or untrusted certificates still match. When
                // several certificates match, the first is used.
                var collection = store.Certificates.Find(X509FindType.FindByThumbprint, thumbPrint, false);
                store.Close();
                if (collection.Count == 0)
                {
                    throw new System.Exception("Failed to load certificate from store.");
                }

                return collection[0];
            }
        }
    }
}
