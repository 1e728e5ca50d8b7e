using System;
using System.IO;

namespace VendorServer
{
    /// <summary>The server's data folder and its certificate authority (the CA it lists in infra and that issues DSCs).</summary>
    public static class Data
    {
        public static string Dir;
        public static Org.BouncyCastle.X509.X509Certificate CaCertificate;
        public static Org.BouncyCastle.Crypto.AsymmetricKeyParameter CaKey;

        public static void Open(string dir)
        {
            Dir = Path.GetFullPath(dir);
            Directory.CreateDirectory(Dir);
            // Vendor server issue: make the CA once and keep it in Dir (CaCertificate, CaKey).
        }
    }
}
