/*
 * Exercises the certificate download dialog against a local vendor server on port 18730 whose
 * order file lists three orders. It checks what lands in the current user's certificate store, the
 * personal folder and the server's status log. Each test object gets its own data folder and a
 * random subject name, so Installed finds only certificates made by this run. Dispose stops the
 * server and removes those certificates with their persisted RSA key containers, then deletes the
 * saved PFX and the folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using CASH.Views;
using iTextSharp.text.pdf.security;
using Org.BouncyCastle.Security;
using Prilarex;
using Xunit;

namespace CASH.Tests
{
    public class DscTests : IDisposable
    {
        const string Token = "WatchData CSP v3.0";
        const string NoToken = "failed:FIPS Crypto Token not connected to your PC. Connect a device and install token driver";
        readonly string dir = Path.Combine(Path.GetTempPath(), "dsc-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The random suffix separates this run's certificates from any others in the shared user
        /// store.
        /// </summary>
        readonly string cn = "DSC Test " + Guid.NewGuid().ToString("N").Substring(0, 8);
        readonly HttpListener server;

        public DscTests()
        {
            Directory.CreateDirectory(dir);
            // ORB1 takes the browser path, ORT1 the token path, and ORF1's source makes the
            // download refuse and point elsewhere. Each download key is K followed by the order
            // id.
            File.WriteAllText(Path.Combine(dir, "orders.xml"), "<orders>" + Order("ORB1", "CASH", "browser") + Order("ORT1", "CASH", "token") + Order("ORF1", "FreeDSC", "browser") + "</orders>");
            server = VendorServer.Program.Start(18730, dir);
            // Cash.WebUrl is static, so every download made in this process goes to the local
            // server.
            Cash.WebUrl = "http://127.0.0.1:18730/dsc/";
        }

        string Order(string id, string source, string destination)
        {
            return "<order><orderid>" + id + "</orderid><downloadkey>K" + id + "</downloadkey><pincode>110001</pincode><casource>Vendor Test CA</casource><source>" + source +
                "</source><procedure><id>1</id><destination>" + destination + "</destination><subject>CN=" + cn + ",O=Test Org,C=IN</subject></procedure></order>";
        }

        /// <summary>What the dialog's Download button does for these fields and the first CSP its token list offers.</summary>
        static string Download(string destination, string orderid, string downloadkey, string installed)
        {
            // The variable is set before the form is built so its token list reflects it.
            // FirstOrDefault passes null when that list is empty.
            Environment.SetEnvironmentVariable("CASH_INSTALLED_CSPS", installed);
            frmDscDownload frm = new frmDscDownload();
            frm._usb.downloadtype = destination;
            object[] args = { orderid, downloadkey, "110001", frm.listAttechedToken().FirstOrDefault() };
            // Download is private, so it is called by reflection with the order id, download key,
            // the fixed pincode and the token name, in that order.
            return (string)typeof(frmDscDownload).GetMethod("Download", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(frm, args);
        }

        static string PfxPath(string orderid)
        {
            // The browser path saves the PFX here under the order id, protected by the download
            // key, as the ORB1 test shows.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), orderid + ".pfx");
        }

        X509Certificate2[] Installed()
        {
            X509Store store = new X509Store(StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            // validOnly false keeps certificates whose chain does not build, which these
            // vendor-issued test certificates need.
            X509Certificate2[] found = store.Certificates.Find(X509FindType.FindBySubjectName, cn, false).Cast<X509Certificate2>().ToArray();
            store.Close();
            return found;
        }

        [Fact]
        public void BrowserDownloadInstallsTheCertificateWithItsKeyAndSavesItsPfx()
        {
            Assert.Equal("success:User certificate is downloaded in browser, Microsoft Enhanced RSA and AES Cryptographic Provider", Download("browser", "ORB1", "KORB1", ""));
            X509Certificate2 cert = Installed().Single();
            Assert.True(cert.HasPrivateKey);
            // Reopening the saved PFX with the download key as password proves the file holds the
            // private key as well as the certificate.
            Assert.True(new X509Certificate2(PfxPath("ORB1"), "KORB1").HasPrivateKey);
            // The server appends to status.log in its data folder, and the order id there shows
            // the download was reported back.
            Assert.Contains("ORB1", File.ReadAllText(Path.Combine(dir, "status.log")));

            // GetCertificate's fields match it, but without a licence it is refused.
            Org.BouncyCastle.X509.X509Certificate bc = DotNetUtilities.FromX509Certificate(cert);
            Assert.Equal(cn, CertificateInfo.GetSubjectFields(bc).GetField("CN"));
            Assert.Equal("Vendor Test CA", CertificateInfo.GetIssuerFields(bc).GetField("CN"));
            Assert.Contains("DigitalSignature", cert.Extensions.OfType<X509KeyUsageExtension>().Single().KeyUsages.ToString());
            pkiCommand.SignProperties pro = new pkiCommand.SignProperties();
            pro.CertDetail = new pkiCommand.certificate_attribute { CN = cn, O = "Test Org", OU = "", T = "", E = "", SN = "", CA = "Vendor Test CA", TC = "sg", AP = "" };
            pkiCommand.pkisupport.GetCertificate(ref pro);
            Assert.Equal("CR-06", pro.Error_code);
        }

        [Fact]
        public void TokenDownloadKeepsTheKeyInTheInstalledTokenCsp()
        {
            Assert.Equal("success:User certificate is downloaded in token, " + Token, Download("token", "ORT1", "KORT1", "Other CSP;" + Token));
            X509Certificate2 cert = Installed().Single();
            Assert.True(cert.HasPrivateKey);
            // Mono keeps the key pair, with the CSP it was made in, under ~/.config/.mono/keypairs
            string modulus = Convert.ToBase64String(((RSA)cert.PublicKey.Key).ExportParameters(false).Modulus);
            string keypairs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono", "keypairs");
            // Only a key-pair file that names the token CSP and also holds this certificate's
            // modulus counts, so a key stored under another CSP fails the test.
            Assert.Contains(Directory.GetFiles(keypairs).Select(File.ReadAllText), k => k.Contains("Provider Name=\"" + Token + "\"") && k.Contains(modulus));
        }

        [Theory]
        [InlineData("browser", "OR404", "K", "", "failed:Order OR404 not found")]
        [InlineData("browser", "ORB1", "wrong", "", "failed:Invalid download key or pincode")]
        [InlineData("browser", "ORF1", "KORF1", "", "failed:Please Use FreeDSC Application to download this DSC")]
        [InlineData("browser", "", "K", "", "failed:Missing order Id")]
        [InlineData("token", "ORT1", "KORT1", "Other CSP", NoToken)]
        public void DownloadErrors(string destination, string orderid, string downloadkey, string installed, string expected)
        {
            Assert.Equal(expected, Download(destination, orderid, downloadkey, installed));
            // Each failing case must leave no certificate of this run in the store, including the
            // token case where the requested CSP is not installed.
            Assert.Empty(Installed());
        }

        public void Dispose()
        {
            server.Stop();
            X509Store store = new X509Store(StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            foreach (X509Certificate2 cert in Installed())
            {
                byte[] tbs = DotNetUtilities.FromX509Certificate(cert).GetTbsCertificate();
                // The key container is named by the uppercase hex SHA-256 of the certificate's
                // to-be-signed bytes. Opening it with PersistKeyInCsp false and calling Clear
                // deletes the stored key before the certificate itself is removed.
                RSACryptoServiceProvider key = new RSACryptoServiceProvider(new CspParameters { KeyContainerName = BitConverter.ToString(SHA256.Create().ComputeHash(tbs)).Replace("-", "") });
                key.PersistKeyInCsp = false;
                key.Clear();
                store.Remove(cert);
            }
            store.Close();
            // File.Delete does not throw when the file is absent, so tests that saved no PFX pass
            // through here too.
            File.Delete(PfxPath("ORB1"));
            Directory.Delete(dir, true);
        }
    }
}
