/*
 * Request and Post shape and send the XML request, while Behind writes pkisupport's private static
 * state directly, so tests can sign without going through certificate selection. The Attributes
 * list drives both, which keeps the request attributes and the pkisupport field names in step.
 */
using System;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using pkiCommand;

namespace CASH.Tests
{
    /// <summary>What a portal sends the signing service, and the certificate GetCertificate has chosen.</summary>
    static class Portal
    {
        static readonly string[] Attributes = { "CN", "O", "OU", "T", "E", "SN", "CA", "TC", "AP" };

        public static string Request(string cmd, string cn, string tc, string ft, string data, string extra = "")
        {
            // Only CN and TC get values, and every other attribute is sent empty. extra goes
            // between file and data, where PdfTests places its pdf element.
            return "<request><command>" + cmd + "</command><ts>1</ts><txn>7</txn><certificate>"
                + string.Concat(Attributes.Select(a => "<attribute name='" + a + "'>" + (a == "CN" ? cn : a == "TC" ? tc : "") + "</attribute>"))
                + "</certificate><file><attribute name='type'>" + ft + "</attribute></file>" + extra + "<data>" + data + "</data></request>";
        }

        public static string Post(int port, string xml, string referer = "https://www.signing-portal.example/")
        {
            using (var wc = new WebClient())
            {
                wc.Headers[HttpRequestHeader.Referer] = referer;
                wc.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                // The XML travels as the single URL-encoded form field response, with the given
                // portal address as Referer.
                return wc.UploadString("http://127.0.0.1:" + port + "/", "response=" + System.Web.HttpUtility.UrlEncode(xml));
            }
        }

        /// <summary>What GetCertificate keeps once a licensed certificate with these attributes was chosen.</summary>
        public static void Behind(X509Certificate2 cert, string cn, string tc)
        {
            foreach (string a in Attributes)
            {
                // Each attribute maps to a private static field named with a leading underscore.
                // GetField returns null when no such field exists, and SetValue then throws.
                typeof(pkisupport).GetField("_" + a, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, a == "CN" ? cn : a == "TC" ? tc : "");
            }
            pkisupport.cert = cert;
        }
    }
}
