using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using System.Xml.Linq;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.X509;
using Prilarex;

namespace VendorServer
{
    /// <summary>DSC orders: order lookup, makecert, status and error posts (paths under /dsc/).</summary>
    public static class Orders
    {
        /// <summary>The answer for the action (the path after /dsc/), or null for one it does not serve.</summary>
        public static string Handle(string action, HttpListenerRequest request, string body)
        {
            var q = HttpUtility.ParseQueryString(body);
            if (action == "order")
            {
                XElement order = Find(q["orderid"]);
                if (order == null)
                {
                    return "failed:Order " + q["orderid"] + " not found";
                }
                if (order.Element("downloadkey").Value != q["downloadkey"] || order.Element("pincode").Value != q["pincode"])
                {
                    return "failed:Invalid download key or pincode";
                }
                string prc = new XElement("prc", new XElement("item", order.Elements("procedure"))).ToString();
                return new XElement("order", order.Element("orderid"), new XElement("prcXml", Convert.ToBase64String(Encoding.UTF8.GetBytes(prc))),
                    order.Element("downloadkey"), order.Element("casource"), order.Element("source")).ToString();
            }
            if (action == "makecert")
            {
                string passkey = q["pong"];
                XElement order = Find(USB._Security.DecryptString(passkey));
                if (order == null || USB._Security.DecryptString(q["pung"], passkey) != order.Element("downloadkey").Value)
                {
                    return "error:Invalid order or download key";
                }
                string csr = USB._Security.DecryptString(HttpUtility.UrlDecode(body.Split('&')[0]), passkey).Split(new[] { "[^^^^^^^^]" }, StringSplitOptions.None)[0];
                return Issue(new Pkcs10CertificationRequest(Convert.FromBase64String(csr)));
            }
            if (action == "updatestatus" || action == "posterror")
            {
                File.AppendAllText(Path.Combine(Data.Dir, action == "posterror" ? "errors.log" : "status.log"), DateTime.Now + " " + (q["orderid"] ?? q["error"]) + Environment.NewLine);
                return "success";
            }
            return null;
        }

        /// <summary>The order from Data.Dir/orders.xml (written with two sample orders when missing), or null.</summary>
        static XElement Find(string orderid)
        {
            string file = Path.Combine(Data.Dir, "orders.xml");
            if (!File.Exists(file))
            {
                Func<string, string, XElement> sample = (id, destination) => new XElement("order", new XElement("orderid", id), new XElement("downloadkey", "DK" + id.Substring(2)),
                    new XElement("pincode", "110001"), new XElement("casource", "Vendor Test CA"), new XElement("source", "CASH"), new XElement("procedure", new XElement("id", "1"),
                    new XElement("destination", destination), new XElement("subject", "CN=Sample User " + id + ",O=Sample Org,OU=Signing,C=IN")));
                new XElement("orders", sample("OR1001", "browser"), sample("OR1002", "token")).Save(file);
            }
            return XElement.Load(file).Elements("order").FirstOrDefault(o => o.Element("orderid").Value == orderid);
        }

        /// <summary>The certificate for the CSR from the server's CA, as "cert^chain^root" (base64 DER).</summary>
        static string Issue(Pkcs10CertificationRequest csr)
        {
            if (!csr.Verify())
            {
                return "error:Invalid certificate request";
            }
            string ca = Convert.ToBase64String(Data.CaCertificate.GetEncoded());
            X509Certificate cert = Data.Issue(csr.GetCertificationRequestInfo().Subject, csr.GetPublicKey(), KeyUsage.DigitalSignature | KeyUsage.NonRepudiation | KeyUsage.KeyEncipherment, 2);
            return Convert.ToBase64String(cert.GetEncoded()) + "^" + ca + "^" + ca;
        }
    }
}
