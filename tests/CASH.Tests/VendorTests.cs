/*
 * Checks start-up configuration, the version check, the tray's Sync item and certificate
 * registration against a local vendor server on port 18720. The ServerData fixture gives all tests
 * one data folder, so what the server creates there is kept across tests. Each test gets its own
 * client folder as working directory, where enc.cer, infra.xml and any license folder land. The
 * constructor points the three static _Service URLs at the local server before any call, and
 * Dispose stops the server and restores the directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using _a._LoginApi;
using CertLicense;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using SigningSolution;
using Xunit;

namespace CASH.Tests
{
    /// <summary>Start-up configuration, version check, Sync and Registration against the VendorServer stand-in.</summary>
    [Collection("cwd")]
    public class VendorTests : IDisposable, IClassFixture<VendorTests.ServerData>
    {
        /// <summary>The server's data folder, shared by the tests (its CA and keys are made once).</summary>
        public class ServerData : IDisposable
        {
            public readonly string Dir = Path.Combine(Path.GetTempPath(), "vendor-data-" + Guid.NewGuid().ToString("N"));

            public void Dispose()
            {
                // Deleted with its contents after the last test of the class.
                Directory.Delete(Dir, true);
            }
        }

        readonly string dir = Path.Combine(Path.GetTempPath(), "vendor-client-" + Guid.NewGuid().ToString("N"));
        readonly string cwd = Environment.CurrentDirectory;
        readonly string data;
        readonly HttpListener server;

        public VendorTests(ServerData serverData)
        {
            data = serverData.Dir;
            Directory.CreateDirectory(dir);
            Environment.CurrentDirectory = dir;
            server = VendorServer.Program.Start(18720, data);
            // What the ServiceUrl setting does, for this test process only.
            _Service.PostXmlUrl = "http://127.0.0.1:18720" + new Uri(_Service.PostXmlUrl).PathAndQuery;
            // Only scheme, host and port are replaced while path and query are kept, so running
            // this again for each test yields the same URLs.
            _Service.EncCertificateUrl = "http://127.0.0.1:18720" + new Uri(_Service.EncCertificateUrl).PathAndQuery;
            _Service.PostUrlCheckVersion = "http://127.0.0.1:18720" + new Uri(_Service.PostUrlCheckVersion).PathAndQuery;
        }

        public void Dispose()
        {
            server.Stop();
            Environment.CurrentDirectory = cwd;
            Directory.Delete(dir, true);
        }

        /// <summary>Clicks the tray's Sync item; true when the tick icon's timer runs. shown: the messages it shows.</summary>
        static bool Sync(out List<string> shown)
        {
            using (frmStart f = new frmStart())
            {
                shown = Ui.Messages(() => Ui.Call(f, "syncToolStripMenuItem_Click"));
                // The timer is read from the still-open form, before using disposes it.
                return ((System.Windows.Forms.Timer)typeof(frmStart).GetField("tmrSycn", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f)).Enabled;
            }
        }

        [Fact]
        public void SyncSavesEncCerAndInfraThenInfraIsCurrent()
        {
            List<string> shown;
            Assert.True(Sync(out shown));
            Assert.Empty(shown);
            // Both files are written to the per-test working directory.
            Assert.True(File.Exists("enc.cer") && File.Exists("infra.xml"));
            // Right after Sync, start-up finds nothing left to update.
            Assert.Equal("success:Infra is up to date", startup.StartUpConfiguration());
        }

        [Fact]
        public void StaleEncCerIsReplaced()
        {
            // Signed with its own fresh key, so its thumbprint differs from the certificate the
            // server hands out.
            X509Certificate2 stale = Issue(new X509Name("CN=Old Key"), null, false);
            File.WriteAllBytes("enc.cer", stale.RawData);
            Assert.Equal("success:update infra", startup.StartUpConfiguration());
            Assert.NotEqual(stale.Thumbprint, new X509Certificate2("enc.cer").Thumbprint);
        }

        [Fact]
        public void ServerDown()
        {
            // Stopping the server first makes every call below fail to connect. Even so,
            // GetExeVersion answers NoChange: rather than an error.
            server.Stop();
            Assert.StartsWith("failed:", startup.StartUpConfiguration());
            List<string> shown;
            Assert.False(Sync(out shown));
            Assert.StartsWith("Encryption certificate not found", Assert.Single(shown));
            Assert.Equal("NoChange:", startup.GetExeVersion("2.0.5.0"));
        }

        [Theory]
        [InlineData("2.0.5.0", "NoChange:")]
        [InlineData("2.0.6.0", "VersionChange|http://127.0.0.1:18720/download")]
        [InlineData("2.0.6.0\nstop", "StopVersionChange|http://127.0.0.1:18720/download")]
        public void ExeVersionFollowsServerData(string version, string expected)
        {
            // version.txt in the server's data folder sets the advertised version. A second line
            // reading stop turns VersionChange into StopVersionChange with the same download URL.
            File.WriteAllText(Path.Combine(data, "version.txt"), version);
            Assert.Equal(expected, startup.GetExeVersion(typeof(startup).Assembly.GetName().Version.ToString()));
        }

        [Fact]
        public void RegisteredIssuerIsRefusedLicenceAndSentToPay()
        {
            // StartUpConfiguration runs first so enc.cer and infra.xml exist before registration
            // is tried.
            startup.StartUpConfiguration();
            // Issued under the server's CA name, signed with the CA key and carrying its private
            // key, so the only refusal left is the missing payment.
            X509Certificate2 cert = Issue(VendorServer.Data.CaCertificate.SubjectDN, VendorServer.Data.CaKey, true);
            Assert.Equal("failed:No paid licence for this certificate", Registration.sysn(cert));
            // The unpaid answer's payment URL goes to Process.Start, which Mono 6.8 cannot open (no shell URL handler).
            Assert.Equal("failed:Cannot find the specified file", Registration.CertBuyNow(cert));
            // No license folder may appear in the working directory after either refusal.
            Assert.False(Directory.Exists("license"));
        }

        [Fact]
        public void OtherIssuerAndMissingKeyAreRefused()
        {
            startup.StartUpConfiguration();
            // A self-signed certificate under another issuer name fails the issuer check in both
            // sysn and CertBuyNow.
            X509Certificate2 other = Issue(new X509Name("CN=Other CA,O=Other,C=IN"), null, true);
            Assert.Equal("failed:This Certificate Issuer Not Registrar", Registration.sysn(other));
            Assert.Equal("failed:This Certificate Issuer Not Registrar", Registration.CertBuyNow(other));
            X509Certificate2 noKey = Issue(VendorServer.Data.CaCertificate.SubjectDN, VendorServer.Data.CaKey, false);
            // A certificate from the registered issuer but without its private key fails
            // CertBuyNow on the missing key.
            Assert.Equal("failed:PrivateKey not found!", Registration.CertBuyNow(noKey));
        }

        /// <summary>A user certificate from issuer (signed by signer, or by its own key) naming the server's CRL.</summary>
        static X509Certificate2 Issue(X509Name issuer, AsymmetricKeyParameter signer, bool withKey)
        {
            // Each certificate gets its own new key pair. When signer is null the certificate is
            // signed with that same key, so it is self-signed in key though not in name.
            AsymmetricCipherKeyPair keys = VendorServer.Data.NewKeyPair();
            X509V3CertificateGenerator gen = new X509V3CertificateGenerator();
            gen.SetSerialNumber(BigInteger.ValueOf(DateTime.UtcNow.Ticks));
            gen.SetIssuerDN(issuer);
            gen.SetSubjectDN(new X509Name("CN=Test User"));
            gen.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            gen.SetNotAfter(DateTime.UtcNow.AddYears(1));
            gen.SetPublicKey(keys.Public);
            GeneralNames crl = new GeneralNames(new GeneralName(GeneralName.UniformResourceIdentifier, VendorServer.Data.CrlUrl));
            gen.AddExtension(X509Extensions.CrlDistributionPoints, false, new CrlDistPoint(new[] { new DistributionPoint(new DistributionPointName(crl), null, null) }));
            Org.BouncyCastle.X509.X509Certificate cert = gen.Generate(new Asn1SignatureFactory("SHA256WithRSA", signer ?? keys.Private));
            if (!withKey)
            {
                // Without a key only the DER certificate is wrapped, so HasPrivateKey is false.
                return new X509Certificate2(cert.GetEncoded());
            }
            Pkcs12Store p12 = new Pkcs12Store();
            p12.SetKeyEntry("key", new AsymmetricKeyEntry(keys.Private), new[] { new X509CertificateEntry(cert) });
            MemoryStream pfx = new MemoryStream();
            p12.Save(pfx, "p".ToCharArray(), new SecureRandom());
            // With a key, the pair goes through a PKCS#12 blob with password p, which gives an
            // X509Certificate2 carrying the private key.
            return new X509Certificate2(pfx.ToArray(), "p");
        }
    }
}
