// Stand-in for the vendor's web services that _Service calls: latest exe version, GetEncryptionCertificate
// (SOAP), postxml (infra, licences, registration), the payment page and the CA's CRL.
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Xml.Linq;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.X509;

namespace VendorServer
{
    /// <summary>Version check, encryption certificate, postxml (infra, licences, registration) and the payment page.</summary>
    public static class Services
    {
        /// <summary>The answer for path, or null for a path it does not serve.</summary>
        public static string Handle(string path, HttpListenerRequest request, string body)
        {
            switch (path)
            {
                case "/op/latest-exe-version":
                    string[] version = Version();
                    return version[0] + "|" + Data.BaseUrl + "/download" + (version.Length > 1 && version[1].Trim() == "stop" ? "|stop" : "");
                case "/ws/webservice.asmx":
                    XNamespace soap = "http://schemas.xmlsoap.org/soap/envelope/";
                    XNamespace tempuri = "http://tempuri.org/";
                    return new XElement(soap + "Envelope", new XElement(soap + "Body", new XElement(tempuri + "GetEncryptionCertificateResponse",
                        new XElement(tempuri + "GetEncryptionCertificateResult", "success:" + Convert.ToBase64String(EncCertificate().GetEncoded()))))).ToString();
                case "/op/api/v1.0/postxml":
                    return PostXml(XElement.Parse(body)).ToString();
                case "/pay":
                    return Page("Payment is required for the certificate licence of " + request.QueryString["name"] + ".");
                case "/download":
                    return Page("CASH Solution " + Version()[0] + " is available.");
                case "/ca.crl":
                    return ""; // Program sends Crl()'s bytes
            }
            return null;
        }

        static XElement PostXml(XElement req)
        {
            switch (req.Name.LocalName)
            {
                case "infra":
                    if (req.Attribute("certificate").Value != new System.Security.Cryptography.X509Certificates.X509Certificate2(EncCertificate().GetEncoded()).Thumbprint)
                    {
                        return Answer("error", "New encryption key available");
                    }
                    string issuers = Issuer(Data.CaCertificate);
                    string infraVersion = BitConverter.ToUInt32(SHA1.Create().ComputeHash(Encoding.UTF8.GetBytes(issuers)), 0).ToString();
                    if (req.Attribute("version").Value == infraVersion)
                    {
                        return Answer("success", new XElement("Message", "Infra is up to date"));
                    }
                    string infra = "<infra version='" + infraVersion + "'>" + issuers + "</infra>";
                    string rowdata = API.Utility._Security.EncryptString(Convert.ToBase64String(Encoding.UTF8.GetBytes(infra)));
                    return Answer("success", new XElement("infra", new XAttribute("version", infraVersion), new XElement("rowdata", rowdata)));
                case "licenses":
                    return Answer("error", "No paid licence for this certificate");
                case "registration":
                    return Answer("success", new XElement("url", Data.BaseUrl + "/pay?name=" + Uri.EscapeDataString(req.Element("CertName").Value)));
            }
            return Answer("error", "Unknown request " + req.Name.LocalName);
        }

        static XElement Answer(string name, object content)
        {
            return new XElement("response", new XElement(name, content));
        }

        /// <summary>The CA's issuer entry, as the program's Registration.GetIssuerDetail writes it for a certificate the CA issued.</summary>
        static string Issuer(X509Certificate ca)
        {
            string xml = "<issuer>";
            xml += "<attribute name='CN'>" + Field(ca, X509Name.CN) + "</attribute>";
            xml += "<attribute name='O'>" + Field(ca, X509Name.O) + "</attribute>";
            xml += "<attribute name='OU'>" + Field(ca, X509Name.OU) + "</attribute>";
            xml += "<attribute name='E'>" + Field(ca, X509Name.EmailAddress) + "</attribute>";
            xml += "<attribute name='C'>" + Field(ca, X509Name.C) + "</attribute>";
            xml += "<attribute name='crl'>" + Data.CrlUrl + "</attribute>";
            return xml + "</issuer>";
        }

        static string Field(X509Certificate ca, DerObjectIdentifier oid)
        {
            IList values = ca.SubjectDN.GetValueList(oid);
            return values.Count > 0 ? (string)values[0] : "";
        }

        /// <summary>version.txt: the latest version, and "stop" on a second line when the old version must stop.</summary>
        static string[] Version()
        {
            string file = Path.Combine(Data.Dir, "version.txt");
            if (!File.Exists(file))
            {
                File.WriteAllText(file, "2.0.5.0" + Environment.NewLine);
            }
            return File.ReadAllLines(file);
        }

        /// <summary>The encryption certificate (enc.pem), issued by the CA on first use and kept.</summary>
        static X509Certificate EncCertificate()
        {
            string pem = Path.Combine(Data.Dir, "enc.pem");
            if (!File.Exists(pem))
            {
                AsymmetricCipherKeyPair keys = Data.NewKeyPair();
                using (StreamWriter w = new StreamWriter(pem))
                {
                    PemWriter pw = new PemWriter(w);
                    pw.WriteObject(Data.Issue(new X509Name("CN=Vendor Encryption,O=Vendor Test,C=IN"), keys.Public, KeyUsage.KeyEncipherment | KeyUsage.DataEncipherment, 5));
                    pw.WriteObject(keys.Private);
                }
            }
            using (StreamReader r = new StreamReader(pem))
            {
                return (X509Certificate)new PemReader(r).ReadObject();
            }
        }

        /// <summary>The CA's current CRL (DER): no certificate revoked.</summary>
        public static byte[] Crl()
        {
            X509V2CrlGenerator gen = new X509V2CrlGenerator();
            gen.SetIssuerDN(Data.CaCertificate.SubjectDN);
            gen.SetThisUpdate(DateTime.UtcNow);
            gen.SetNextUpdate(DateTime.UtcNow.AddDays(1));
            return gen.Generate(new Asn1SignatureFactory("SHA256WithRSA", Data.CaKey)).GetEncoded();
        }

        static string Page(string text)
        {
            return "<html><body><h3>CASH Solution</h3><p>" + HttpUtility.HtmlEncode(text) + "</p></body></html>";
        }
    }
}
