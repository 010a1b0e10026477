/*
 * Supplies X509 certificates either from files beside the application or from the current user's
 * personal store. The file lookups ignore region and asl, so every scope resolves to the same file
 * named by keyName. add and remove report success without storing anything.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using Millennium.Millewin.Contract;
using System.IO;
using log4net;

namespace DAO_BASE
{
    class FileCertificateManager : ICertificateManager
    {
        public X509Certificate2 getResourceForRegion(string keyName, string region)
        {
            return getResourceForAsl(keyName, region, null);
        }

        public X509Certificate2 getResourceForNation(string keyName)
        {
            return getResourceForAsl(keyName, null, null);
        }

        public X509Certificate2 getResourceForAsl(string keyName, string region, string asl)
        {
            // keyName is a path relative to the application base directory; a missing file is
            // logged as a warning and gives null.
            string certPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, keyName);
            if (!File.Exists(certPath))
            {
                logger.Warn("File not found " + certPath);
                return null;
            }

            return new X509Certificate2(certPath);
        }

        public bool remove(string keyName, string region, string asl)
        {
            return true;
        }

        public bool add(string keyName, string region, string asl, X509Certificate2 value, bool replace = false)
        {
            return true;
        }

        public X509Certificate2 getResourceFromStore(string SerialNumber)
        {
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            // validOnly is false, so expired or untrusted certificates also match; when several
            // match, the first one found is returned.
            X509Certificate2Collection certs = store.Certificates.Find(X509FindType.FindBySerialNumber, SerialNumber, false);
            X509Certificate2 cert = null;
            if (certs.Count > 0)
            {
                X509Certificate2Enumerator en = certs.GetEnumerator();
                en.MoveNext();
                cert = en.Current;
                logger.Info("Found " + cert.SerialNumber + " " + cert.FriendlyName);
            }
            else
            {
                logger.Warn("Not Found " + SerialNumber);
            }
            store.Close();
            return cert;
        }

        private static ILog logger = LogManager.GetLogger(typeof(FileCertificateManager));
    }
}
