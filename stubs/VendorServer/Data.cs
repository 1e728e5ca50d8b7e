using System;
using System.IO;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace VendorServer
{
    /// <summary>The server's data folder and its certificate authority (the CA it lists in infra and that issues DSCs).</summary>
    public static class Data
    {
        public static string Dir;
        /// <summary>http://127.0.0.1:port, this server's own address.</summary>
        public static string BaseUrl;
        public static X509Certificate CaCertificate;
        public static AsymmetricKeyParameter CaKey;

        /// <summary>Where the CA's CRL is published; the certificates it issues name it.</summary>
        public static string CrlUrl { get { return BaseUrl + "/ca.crl"; } }

        public static void Open(string dir, int port)
        {
            Dir = Path.GetFullPath(dir);
            BaseUrl = "http://127.0.0.1:" + port;
            Directory.CreateDirectory(Dir);
            string pem = Path.Combine(Dir, "ca.pem");
            if (!File.Exists(pem))
            {
                AsymmetricCipherKeyPair keys = NewKeyPair();
                X509Name name = new X509Name("CN=Vendor Test CA,O=Vendor Test,OU=Certifying Authority,C=IN");
                X509V3CertificateGenerator gen = new X509V3CertificateGenerator();
                gen.SetSerialNumber(BigInteger.ValueOf(DateTime.UtcNow.Ticks));
                gen.SetIssuerDN(name);
                gen.SetSubjectDN(name);
                gen.SetNotBefore(DateTime.UtcNow.AddDays(-1));
                gen.SetNotAfter(DateTime.UtcNow.AddYears(10));
                gen.SetPublicKey(keys.Public);
                gen.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(true));
                gen.AddExtension(X509Extensions.KeyUsage, true, new KeyUsage(KeyUsage.KeyCertSign | KeyUsage.CrlSign | KeyUsage.DigitalSignature));
                X509Certificate cert = gen.Generate(new Asn1SignatureFactory("SHA256WithRSA", keys.Private));
                using (StreamWriter w = new StreamWriter(pem))
                {
                    PemWriter pw = new PemWriter(w);
                    pw.WriteObject(cert);
                    pw.WriteObject(keys.Private);
                }
            }
            using (StreamReader r = new StreamReader(pem))
            {
                PemReader pr = new PemReader(r);
                CaCertificate = (X509Certificate)pr.ReadObject();
                CaKey = ((AsymmetricCipherKeyPair)pr.ReadObject()).Private;
            }
        }

        /// <summary>A certificate from the CA for publicKey, naming the CA's CRL.</summary>
        public static X509Certificate Issue(X509Name subject, AsymmetricKeyParameter publicKey, int keyUsage, int years)
        {
            X509V3CertificateGenerator gen = new X509V3CertificateGenerator();
            gen.SetSerialNumber(BigInteger.ValueOf(DateTime.UtcNow.Ticks));
            gen.SetIssuerDN(CaCertificate.SubjectDN);
            gen.SetSubjectDN(subject);
            gen.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            gen.SetNotAfter(DateTime.UtcNow.AddYears(years));
            gen.SetPublicKey(publicKey);
            gen.AddExtension(X509Extensions.KeyUsage, true, new KeyUsage(keyUsage));
            gen.AddExtension(X509Extensions.CrlDistributionPoints, false, new CrlDistPoint(new[] { new DistributionPoint(new DistributionPointName(
                new GeneralNames(new GeneralName(GeneralName.UniformResourceIdentifier, CrlUrl))), null, null) }));
            return gen.Generate(new Asn1SignatureFactory("SHA256WithRSA", CaKey));
        }

        public static AsymmetricCipherKeyPair NewKeyPair()
        {
            RsaKeyPairGenerator g = new RsaKeyPairGenerator();
            g.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
            return g.GenerateKeyPair();
        }
    }
}
