/*
 * These are integration tests for the signing listener. A static constructor builds a three-level
 * RSA chain with BouncyCastle: a self-signed root, an intermediate, and a leaf whose private key
 * travels through PKCS#12. Each test instance starts a SigningSolution.XListener on a local port
 * and stops it on Dispose, also clearing pkisupport.cert. Tests build request XML with
 * Portal.Request, post it with a referer through Portal.Post, then pull out the data element and
 * base64-decode it. The "cwd" collection keeps these tests from running in parallel with others in
 * that collection.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using pkiCommand;
using Xunit;

namespace CASH.Tests
{
    // Past GetCertificate: its cache (private static _CN.._AP and public cert) is set to the request's attributes and a test certificate.
    [Collection("cwd")]
    public class XmlTextTests : IDisposable
    {
        /// <summary>
        /// The port here must match the 18710 that Post passes to Portal.Post.
        /// </summary>
        const string Url = "http://127.0.0.1:18710/";
        /// <summary>
        /// Root and Sub hold only public certificates, while Leaf also carries its private key.
        /// </summary>
        static readonly X509Certificate2 Root, Sub, Leaf;
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets a fresh listener on the
        /// same URL.
        /// </summary>
        readonly SigningSolution.XListener l = new SigningSolution.XListener(Url);

        static XmlTextTests()
        {
            var r = new SecureRandom();
            Func<AsymmetricCipherKeyPair> key = () => { var g = new RsaKeyPairGenerator(); g.Init(new KeyGenerationParameters(r, 1024)); return g.GenerateKeyPair(); };
            // The arguments are subject DN, issuer DN, subject key pair, signing private key and
            // key-usage flags. BasicConstraints marks a CA only when the flags equal exactly
            // KeyCertSign, so the leaf gets cA false.
            Func<string, string, AsymmetricCipherKeyPair, AsymmetricKeyParameter, int, Org.BouncyCastle.X509.X509Certificate> issue = (dn, iss, k, by, ku) =>
            {
                var g = new X509V3CertificateGenerator();
                g.SetSerialNumber(BigInteger.ProbablePrime(64, r));
                g.SetSubjectDN(new X509Name(dn));
                g.SetIssuerDN(new X509Name(iss));
                // Certificates are valid from one day ago to thirty days ahead.
                g.SetNotBefore(DateTime.UtcNow.AddDays(-1));
                g.SetNotAfter(DateTime.UtcNow.AddDays(30));
                g.SetPublicKey(k.Public);
                g.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(ku == KeyUsage.KeyCertSign));
                g.AddExtension(X509Extensions.KeyUsage, true, new KeyUsage(ku));
                return g.Generate(new Asn1SignatureFactory("SHA256WithRSA", by, r));
            };
            AsymmetricCipherKeyPair rk = key(), sk = key(), lk = key();
            // The root signs itself, the root's key signs Sub, and Sub's key signs the leaf,
            // giving leaf → Sub → root.
            var root = issue("CN=XmlText Root", "CN=XmlText Root", rk, rk.Private, KeyUsage.KeyCertSign);
            var sub = issue("CN=XmlText Sub", "CN=XmlText Root", sk, rk.Private, KeyUsage.KeyCertSign);
            var leaf = issue("CN=xmltext", "CN=XmlText Sub", lk, sk.Private, KeyUsage.DigitalSignature | KeyUsage.KeyEncipherment);
            var p12 = new Pkcs12StoreBuilder().Build();
            p12.SetKeyEntry("k", new AsymmetricKeyEntry(lk.Private), new[] { new X509CertificateEntry(leaf) });
            var ms = new MemoryStream();
            // The password "x" must match the one used to reopen the bytes on the next line.
            p12.Save(ms, "x".ToCharArray(), r);
            // Loading from PKCS#12 gives a certificate with its private key; Root and Sub come
            // from DER and have none.
            Leaf = new X509Certificate2(ms.ToArray(), "x");
            Root = new X509Certificate2(root.GetEncoded());
            Sub = new X509Certificate2(sub.GetEncoded());
        }

        public XmlTextTests() { l.StartListen(); }

        /// <summary>
        /// Clearing the cached certificate keeps one test's Behind call from carrying into the next
        /// test.
        /// </summary>
        public void Dispose()
        {
            l.StopListen();
            pkisupport.cert = null;
        }

        static void Behind(X509Certificate2 c, string tc) { Portal.Behind(c, "xmltext", tc); }

        static string Req(string cmd, string tc, string ft, string data, string extra = "") { return Portal.Request(cmd, "xmltext", tc, ft, data, extra); }

        static string Post(string xml, string referer = "https://www.signing-portal.example/") { return Portal.Post(18710, xml, referer); }

        /// <summary>
        /// The greedy match runs from the first data tag to the last closing tag on one line, and
        /// returns an empty string when nothing matches.
        /// </summary>
        static string Data(string resp) { return Regex.Match(resp, "<data>(.*)</data>").Groups[1].Value; }
        static string B64(string s) { return Convert.ToBase64String(Encoding.UTF8.GetBytes(s)); }
        /// <summary>
        /// Throws FormatException when the extracted data is not valid base64.
        /// </summary>
        static string Text(string b64) { return Encoding.UTF8.GetString(Convert.FromBase64String(b64)); }

        [Theory]
        [InlineData("pkiNetworkSign", "EN", "xml", "PD94", "", "code='PE-08'")]
        [InlineData("pkiNetworkEnc", "SG", "", "cGF5", "", "code='PE-08'")]
        [InlineData("pkiNetworkEnc", "EN", "", "BIG", "", "Invalid File Size")]
        [InlineData("pkiNetworkSign", "SG", "xml", "", "", "code='OT-11'")]
        [InlineData("pkiNetworkSign", "SG", "text", "cGF5", "<X509IncludeOption>AllCerts</X509IncludeOption>", "code='PE-09'")]
        [InlineData("pkiNetworkNone", "SG", "xml", "cGF5", "", "code='ER-05'")]
        [InlineData("pkiNetworkEnc", "EN", "", "cGF5", "", "code='CR-06'")]
        [InlineData("pkiNetworkCertAuth", "SG", "", "", "", "code='CR-06'")]
        public void RequestRulesAndNoLicence(string cmd, string tc, string ft, string data, string extra, string expected)
        {
            // The "BIG" row becomes 7 << 20 = 7,340,032 'A' characters, which the listener rejects
            // with "Invalid File Size".
            Assert.Contains(expected, Post(Req(cmd, tc, ft, data == "BIG" ? new string('A', 7 << 20) : data, extra)));
        }

        [Theory]
        [InlineData("https://www.signing-portal.example/", "Request Xml can't be Blank")]
        [InlineData("https://www.other-portal.example/", "code='ER-99'")]
        public void BlankRequestAndWrongReferer(string referer, string expected)
        {
            // An empty body from the expected referer gets the blank-request message, while
            // another referer gets ER-99.
            Assert.Contains(expected, Post("", referer));
        }

        [Theory]
        [InlineData("https://www.portal.example", "Service is running")]
        [InlineData("https://www.other-portal.example", "failed:Invalid source")]
        public void DownloadListenerTakesOnlyItsPortals(string origin, string expected)
        {
            // This is a separate listener class on port 18711; the Origin header decides whether
            // it answers or refuses.
            var g = new global::XListener("http://127.0.0.1:18711/");
            g.StartListen();
            try
            {
                using (var wc = new WebClient())
                {
                    wc.Headers["Origin"] = origin;
                    Assert.Contains(expected, wc.DownloadString("http://127.0.0.1:18711/test"));
                }
            }
            finally
            {
                // Stopping in finally frees port 18711 even when the assertion fails.
                g.StopListen();
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void StoppedListenerWaitsForNoMoreRequests(bool signing)
        {
            var s = new SigningSolution.XListener("http://127.0.0.1:18711/");
            var g = new global::XListener("http://127.0.0.1:18711/");
            (signing ? (Action)s.StartListen : g.StartListen)();
            (signing ? (Action)s.StopListen : g.StopListen)();
            // After a 200 ms settle, process CPU time is measured over one second. Staying under
            // 300 ms means nothing keeps spinning after the stop, though any other work in the
            // process also counts.
            System.Threading.Thread.Sleep(200);
            TimeSpan cpu = System.Diagnostics.Process.GetCurrentProcess().TotalProcessorTime;
            System.Threading.Thread.Sleep(1000);
            cpu = System.Diagnostics.Process.GetCurrentProcess().TotalProcessorTime - cpu;
            Assert.True(cpu.TotalMilliseconds < 300, cpu + " of processor time in a second");
        }

        [Theory]
        [InlineData("xml", "<?xml version=\"1.0\" encoding=\"utf-8\"?><pay><to>A</to><sum>100</sum></pay>", "<sum>100</sum>", "<sum>900</sum>")]
        [InlineData("text", "pay A 100", "A 100", "A 900")]
        public void SignedThenVerified(string ft, string content, string from, string to)
        {
            Behind(Leaf, "SG");
            // The signed output is re-encoded to base64 and sent back for verification.
            string signed = Text(Data(Post(Req("pkiNetworkSign", "SG", ft, B64(content)))));
            Assert.Contains("'SignatureVerify' >true", Text(Data(Post(Req("pkiNetworkVerSign", "SG", ft, B64(signed))))), StringComparison.OrdinalIgnoreCase);
            // Tampering swaps, for example, "<sum>100</sum>" for "<sum>900</sum>", and
            // verification must then report false.
            Assert.Contains("'SignatureVerify' >false", Text(Data(Post(Req("pkiNetworkVerSign", "SG", ft, B64(signed.Replace(from, to)))))), StringComparison.OrdinalIgnoreCase);
        }

        [Theory]
        [InlineData("text", "", 1)]
        [InlineData("textdata", "endcertonly", 1)]
        [InlineData("text", "ExcludeRoot", 2)]
        [InlineData("textdata", "WHOLECHAIN", 3)]
        public void IncludeOptionGivesItsChain(string ft, string opt, int count)
        {
            // Root and Sub go into the current user's intermediate store so a chain can be built.
            // The expected counts are 1 with no option or endcertonly, 2 for ExcludeRoot (leaf and
            // Sub), and 3 for the whole chain. The rows mix letter case.
            var ca = new X509Store(StoreName.CertificateAuthority, StoreLocation.CurrentUser);
            ca.Open(OpenFlags.ReadWrite);
            ca.Add(Root);
            ca.Add(Sub);
            try
            {
                Behind(Leaf, "SG");
                string data = Data(Post(Req("pkiNetworkSign", "SG", ft, B64("pay A 100"), opt == "" ? "" : "<X509IncludeOption>" + opt + "</X509IncludeOption>")));
                SignedCms cms = new SignedCms();
                if (ft == "text")
                {
                    string t = Text(data);
                    // Text output is the original text, a CRLF, and then the PKCS7 block between
                    // markers.
                    Assert.StartsWith("pay A 100\r\n--BEGIN PKCS7--", t);
                    // For text the signature is detached and covers the UTF-16 bytes of the text;
                    // textdata embeds UTF-8 content instead.
                    cms = new SignedCms(new ContentInfo(Encoding.Unicode.GetBytes("pay A 100")), true);
                    // 15 is the length of "--BEGIN PKCS7--".
                    data = t.Substring(t.IndexOf("--BEGIN PKCS7--") + 15).Replace("--END PKCS7--", "");
                }
                cms.Decode(Convert.FromBase64String(data));
                // Passing true checks only the signature, not trust in the chain.
                cms.CheckSignature(true);
                Assert.Equal((ft == "text" ? Encoding.Unicode : Encoding.UTF8).GetBytes("pay A 100"), cms.ContentInfo.Content);
                Assert.Equal(count, cms.Certificates.Count);
            }
            finally
            {
                // Removing the certificates in finally leaves the user's store as it was.
                ca.Remove(Root);
                ca.Remove(Sub);
                ca.Close();
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void CertAuthProvesThePrivateKey(bool withKey)
        {
            // Rebuilding from RawData gives the same certificate without its private key, so
            // CertAuth must fail with OT-03.
            Behind(withKey ? Leaf : new X509Certificate2(Leaf.RawData), "SG");
            string resp = Post(Req("pkiNetworkCertAuth", "SG", "", ""));
            Assert.Contains(withKey ? "<data>" + Convert.ToBase64String(Leaf.RawData) + "</data>" : "code='OT-03'", resp);
        }

        [Fact]
        public void FailedLookupForAnotherCnForgetsTheChosenCertificate()
        {
            Behind(Leaf, "SG");
            // "Nobody Here" is passed where the other requests pass "xmltext", so no certificate
            // matches.
            string req = Portal.Request("pkiNetworkCertExt", "Nobody Here", "SG", "", "");
            Assert.Contains("code='CR-06'", Post(req));
            // The second post fails the same way, after the first failed lookup.
            Assert.Contains("code='CR-06'", Post(req));
        }

        [Fact]
        public void EncryptThenDecryptGivesTheDataBack()
        {
            Behind(Leaf, "EN");
            // Encryption uses the certificate set by Behind with "EN", and the ciphertext must
            // differ from the plaintext's base64.
            string enc = Data(Post(Req("pkiNetworkEnc", "EN", "", B64("secret 100"))));
            Assert.NotEqual(B64("secret 100"), enc);
            Assert.Equal(B64("secret 100"), Data(Post(Req("pkiNetworkDeEnc", "EN", "", enc))));
        }
    }
}
