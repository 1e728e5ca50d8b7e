/*
 * Runs the signing service on port 18700 and checks PDF signing, hash signing, signature
 * verification and certificate details through its XML requests. The static constructor builds,
 * once, a CA and a leaf certificate with CRL, OCSP and key-usage extensions. It also makes a
 * PFX-backed X509Certificate2 for the leaf, an empty CRL and a one-page PDF. Tests hand the leaf
 * to the service through Portal.Behind and clear pkisupport.cert in finally, so no chosen
 * certificate outlives a test. WithCa installs the CA, and optionally serves the CRL, only around
 * the calls that build chains.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Xunit;
using BcCert = Org.BouncyCastle.X509.X509Certificate;

namespace CASH.Tests
{
    // pdf signing, hash signing, pdf verification and certificate details through the signing service
    [Collection("cwd")]
    public class PdfTests : IDisposable
    {
        const string Url = "http://127.0.0.1:18700/", CN = "Pdf Tester";
        /// <summary>
        /// The ticks in the CA name give each run a distinct issuer, so a CA left in the user store
        /// by an earlier run cannot be matched.
        /// </summary>
        static readonly string CaName = "Pdf Test CA " + DateTime.Now.Ticks, CaDn = "CN=" + CaName + ",O=Test";
        static readonly BcCert Ca, Leaf;
        static readonly X509Certificate2 Cert, CaCert;
        static readonly byte[] Crl, Pdf;
        /// <summary>
        /// A new listener is made for each test object and is started and stopped around each test.
        /// </summary>
        readonly SigningSolution.XListener l = new SigningSolution.XListener(Url);

        static PdfTests()
        {
            var caKey = Key();
            var leafKey = Key();
            Ca = Issue(CaDn, caKey.Public, caKey, CaDn, null);
            Leaf = Issue("CN=" + CN + ",O=Tests,OU=Signing,E=pdf@test.example", leafKey.Public, caKey, CaDn, g =>
            {
                g.AddExtension(X509Extensions.CrlDistributionPoints, false, new CrlDistPoint(new[] { new DistributionPoint(new DistributionPointName(
                    new GeneralNames(new GeneralName(GeneralName.UniformResourceIdentifier, "http://127.0.0.1:18701/ca.crl"))), null, null) }));
                g.AddExtension(X509Extensions.AuthorityInfoAccess, false, new AuthorityInformationAccess(new AccessDescription(
                    AccessDescription.IdADOcsp, new GeneralName(GeneralName.UniformResourceIdentifier, "http://127.0.0.1:18702/"))));
                g.AddExtension(X509Extensions.KeyUsage, true, new KeyUsage(KeyUsage.DigitalSignature));
            });
            var store = new Pkcs12StoreBuilder().Build();
            store.SetKeyEntry("k", new AsymmetricKeyEntry(leafKey.Private), new[] { new X509CertificateEntry(Leaf) });
            var pfx = new MemoryStream();
            store.Save(pfx, "pw".ToCharArray(), new SecureRandom());
            // Going through a PKCS#12 blob gives an X509Certificate2 that carries the private key,
            // and Exportable lets that key be exported again later.
            Cert = new X509Certificate2(pfx.ToArray(), "pw", X509KeyStorageFlags.Exportable);
            CaCert = new X509Certificate2(Ca.GetEncoded());
            var crl = new X509V2CrlGenerator();
            crl.SetIssuerDN(Ca.SubjectDN);
            // The CRL lists no revoked serials and is valid from five minutes ago for one day, so
            // the leaf checks as not revoked.
            crl.SetThisUpdate(DateTime.UtcNow.AddMinutes(-5));
            crl.SetNextUpdate(DateTime.UtcNow.AddDays(1));
            Crl = crl.Generate(new Asn1SignatureFactory("SHA256WithRSA", caKey.Private)).GetEncoded();
            var doc = new PdfSharp.Pdf.PdfDocument();
            doc.AddPage();
            var ms = new MemoryStream();
            doc.Save(ms);
            // The saved bytes contain the text (PDFsharp, which the tamper step later searches
            // for.
            Pdf = ms.ToArray();
        }

        static AsymmetricCipherKeyPair Key()
        {
            var g = new RsaKeyPairGenerator();
            // Each call yields a fresh 2048-bit RSA pair.
            g.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
            return g.GenerateKeyPair();
        }

        static BcCert Issue(string subject, AsymmetricKeyParameter pub, AsymmetricCipherKeyPair by, string issuer, Action<X509V3CertificateGenerator> ext)
        {
            var g = new X509V3CertificateGenerator();
            // Serials come from clock ticks, so certificates issued at different moments get
            // different serials.
            g.SetSerialNumber(BigInteger.ValueOf(DateTime.Now.Ticks));
            g.SetSubjectDN(new X509Name(subject));
            g.SetIssuerDN(new X509Name(issuer));
            g.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            g.SetNotAfter(DateTime.UtcNow.AddYears(1));
            g.SetPublicKey(pub);
            // ext is null for the CA, and then no extensions are added.
            ext?.Invoke(g);
            return g.Generate(new Asn1SignatureFactory("SHA256WithRSA", by.Private));
        }

        public PdfTests()
        {
            l.StartListen();
        }

        public void Dispose()
        {
            l.StopListen();
        }

        static string Req(string cmd, string cn, string ft, string data, string page = "1", string cood = "100,100", string size = "200,60")
        {
            // page, cood and size become the pdf element. With the defaults the box sits at
            // 100,100 and measures 200 by 60.
            return Portal.Request(cmd, cn, "SG", ft, data, "<pdf><page>" + page + "</page><cood>" + cood + "</cood><size>" + size + "</size></pdf>");
        }

        static XElement Post(string xml)
        {
            return XElement.Parse(Portal.Post(18700, xml));
        }

        static string Data(XElement resp)
        {
            // Fails the test with the whole response as the message when status is not ok, before
            // data is read.
            Assert.True(resp.Element("status").Value == "ok", resp.ToString());
            return resp.Element("data").Value;
        }

        static string Verify(byte[] pdf)
        {
            // The service answers in base64, and Encoding.Default turns the decoded bytes into the
            // report text.
            return Encoding.Default.GetString(Convert.FromBase64String(Data(Post(Req("pkiNetworkVerSign", CN, "pdf", Convert.ToBase64String(pdf))))));
        }

        // the CA where X509Chain finds the issuer and, if served, its CRL on 127.0.0.1:18701, for the time of the call
        static void WithCa(bool served, Action a)
        {
            var store = new X509Store(StoreName.CertificateAuthority, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            // The CA goes into the current user's intermediate store so chain building finds the
            // issuer. The finally below removes it even when a() throws.
            store.Add(CaCert);
            var crl = new HttpListener();
            crl.Prefixes.Add("http://127.0.0.1:18701/");
            if (served)
            {
                crl.Start();
                // Serves the CRL bytes to every request until Stop. Closing each response without
                // keep-alive ends the connection after one answer. Exceptions, such as
                // GetContextAsync failing once the listener stops, are swallowed so the loop ends
                // quietly.
                Task.Run(async () =>
                {
                    while (crl.IsListening)
                    {
                        try
                        {
                            var c = await crl.GetContextAsync();
                            c.Response.KeepAlive = false;
                            c.Response.OutputStream.Write(Crl, 0, Crl.Length);
                            c.Response.Close();
                        }
                        catch (Exception) { }
                    }
                });
            }
            try
            {
                a();
            }
            finally
            {
                // Stop also ends the serving loop by making IsListening false. When served is
                // false the listener was never started.
                crl.Stop();
                store.Remove(CaCert);
                store.Close();
            }
        }

        [Theory]
        [InlineData("pkiNetworkSign", "pdf", "1", "100,100", "200,60", "CR-06")]
        [InlineData("pkiNetworkSignHash", "pdf", "1", "100,100", "200,60", "CR-06")]
        [InlineData("pkiNetworkSign", "pdf", "0", "100,100", "200,60", "PE-05")]
        [InlineData("pkiNetworkSign", "pdf", "1", "a,100", "200,60", "PE-06")]
        [InlineData("pkiNetworkSign", "pdf", "1", "100,100", "200", "PE-07")]
        [InlineData("pkiNetworkSignHash", "xml", "1", "100,100", "200,60", "PE-03")]
        [InlineData("pkiNetworkVerSign", "pdf", "1", "100,100", "200,60", "OT-13")]
        public void ServiceAnswersErrors(string cmd, string ft, string page, string cood, string size, string code)
        {
            // The CN No Licence Holder has no licensed certificate, so both signing commands
            // answer CR-06. The other rows get their own codes for page 0, a non-numeric
            // coordinate, a one-value size, an xml file type for hash signing, and verifying an
            // unsigned PDF.
            XElement resp = Post(Req(cmd, "No Licence Holder", ft, Convert.ToBase64String(Pdf), page, cood, size));
            Assert.Equal("failed", resp.Element("status").Value);
            // The code is read from the code attribute of the error element.
            Assert.True(code == resp.Element("error").Attribute("code").Value, resp.ToString());
        }

        [Fact]
        public void SignedPdfVerifiesAndChangedBytesDoNot()
        {
            // Behind presets the state of a licensed certificate already chosen. The finally
            // clears it so later tests start without one.
            Portal.Behind(Cert, CN, "SG");
            byte[] signed;
            try
            {
                signed = Convert.FromBase64String(Data(Post(Req("pkiNetworkSign", CN, "pdf", Convert.ToBase64String(Pdf)))));
            }
            finally
            {
                pkiCommand.pkisupport.cert = null;
            }
            Assert.Contains("/SubFilter/adbe.pkcs7.detached", Encoding.ASCII.GetString(signed));
            // The widget rectangle is cood plus size: 100,100 with 200,60 gives the corners 100
            // 100 and 300 160.
            Assert.Contains("/Rect[100 100 300 160]", Encoding.ASCII.GetString(signed));
            WithCa(true, () =>
            {
                string v = Verify(signed);
                Assert.Contains("<attribute name='CN' >" + CN + "</attribute><attribute name='O'>Tests</attribute><attribute name='OU' >Signing</attribute>", v);
                Assert.Contains("<attribute name='CA' >" + CaName + "</attribute>", v);
                Assert.Contains("<attribute name='CertVerify' >True</attribute><attribute name='CRLVerify' >CRl Verify is valid</attribute>", v);
            });
            // With the CA installed but no CRL listener, the report marks OCSP as invalid.
            WithCa(false, () => Assert.Contains("<attribute name='OCSPVerify' >OCSP Verify is invalid</attribute>", Verify(signed)));
            int i = Encoding.ASCII.GetString(signed).IndexOf("(PDFsharp");
            // Overwrites the letter after the parenthesis, a byte inside the signed ranges, so the
            // signature must no longer verify.
            signed[i + 1] = (byte)'Q';
            Assert.Contains("<attribute name='CertVerify' >False</attribute>", Verify(signed));
        }

        [Fact]
        public void VerifyAndCertExtKeepMarkupInNames()
        {
            var key = Key();
            var store = new Pkcs12StoreBuilder().Build();
            // The certificate is signed by its own key under an issuer name that contains an
            // ampersand, so both its O and CA attributes carry a markup character.
            store.SetKeyEntry("k", new AsymmetricKeyEntry(key.Private), new[] { new X509CertificateEntry(Issue("CN=" + CN + ",O=Smith & Sons", key.Public, key, "CN=Smith & Sons CA", null)) });
            var pfx = new MemoryStream();
            store.Save(pfx, "pw".ToCharArray(), new SecureRandom());
            Portal.Behind(new X509Certificate2(pfx.ToArray(), "pw"), CN, "SG");
            try
            {
                byte[] signed = Convert.FromBase64String(Data(Post(Req("pkiNetworkSign", CN, "pdf", Convert.ToBase64String(Pdf)))));
                // Both the verification report and the CertExt answer must escape the ampersand,
                // because XElement.Parse throws on a raw one. Value then turns the escape back
                // into &.
                foreach (string v in new[] { Verify(signed), Encoding.Default.GetString(Convert.FromBase64String(Data(Post(Req("pkiNetworkCertExt", CN, "pdf", ""))))) })
                {
                    // Text that does not start with <Signature> is wrapped in one, so both answer
                    // shapes parse to the same tree.
                    XElement cert = XElement.Parse(v.StartsWith("<Signature>") ? v : "<Signature>" + v + "</Signature>").Element("certificate");
                    Assert.Equal("Smith & Sons", cert.Elements().First(a => a.Attribute("name").Value == "O").Value);
                    Assert.Equal("Smith & Sons CA", cert.Elements().First(a => a.Attribute("name").Value == "CA").Value);
                }
            }
            finally
            {
                pkiCommand.pkisupport.cert = null;
            }
        }

        [Fact]
        public void SignHashGivesCmsOverTheHash()
        {
            byte[] content = Encoding.ASCII.GetBytes("byte ranges of the portal's pdf");
            Portal.Behind(Cert, CN, "SG");
            try
            {
                // Only the SHA-256 digest of content is sent. The returned CMS must verify against
                // content, which is supplied here as detached data.
                byte[] cms = Convert.FromBase64String(Data(Post(Req("pkiNetworkSignHash", CN, "pdf", Convert.ToBase64String(DigestUtilities.CalculateDigest("SHA-256", content))))));
                SignerInformationStore signers = new CmsSignedData(new CmsProcessableByteArray(content), cms).GetSignerInfos();
                Assert.Equal(1, signers.Count);
                foreach (SignerInformation s in signers.GetSigners())
                {
                    // Each signer must verify with the leaf's public key, which ties the CMS to
                    // the chosen certificate.
                    Assert.True(s.Verify(Leaf));
                }
            }
            finally
            {
                pkiCommand.pkisupport.cert = null;
            }
        }

        [Fact]
        public void CertExtGivesTheChosenCertificate()
        {
            Portal.Behind(Cert, CN, "SG");
            try
            {
                WithCa(true, () =>
                {
                    string v = Encoding.Default.GetString(Convert.FromBase64String(Data(Post(Req("pkiNetworkCertExt", CN, "pdf", "")))));
                    // SN is compared with the decimal text of the leaf's serial, the number Issue
                    // took from clock ticks.
                    Assert.Contains("<attribute name='E' >pdf@test.example</attribute><attribute name='CA' >" + CaName + "</attribute><attribute name='SN' >" + Leaf.SerialNumber + "</attribute>", v);
                    Assert.Contains("<attribute name='CRLVerify' >CRl Verify is valid</attribute>", v);
                });
            }
            finally
            {
                pkiCommand.pkisupport.cert = null;
            }
        }
    }
}
