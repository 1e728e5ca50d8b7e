/*
 * Sends HTTP POST requests to the signing service and to the vendor's version endpoint, returning
 * each response body as a string, or "failed:" plus the exception message on any error. The static
 * constructor first rewrites the three default URLs through ServiceUrl, so a single ServiceUrl app
 * setting moves them all to another server while keeping their paths. Every call replaces the
 * process-wide ServicePointManager certificate callback with one that accepts a server certificate
 * only when there are no SSL policy errors.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Xml;

namespace _a._LoginApi
{
    public static class _Service
    {
        public static string Token = "YOUR_SERVICE_TOKEN";

        /// <summary>
        /// Static field initializers run before this body in declaration order, so the three URLs
        /// already hold their defaults when they are rewritten; this runs once, at first use of the
        /// class.
        /// </summary>
        static _Service()
        {
            PostXmlUrl = ServiceUrl(PostXmlUrl);
            EncCertificateUrl = ServiceUrl(EncCertificateUrl);
            PostUrlCheckVersion = ServiceUrl(PostUrlCheckVersion);
        }

        /// <summary>
        /// The vendor's url, or, when the ServiceUrl setting is set, the same path on that server.
        /// </summary>
        public static string ServiceUrl(string url)
        {
            string service = System.Configuration.ConfigurationManager.AppSettings["ServiceUrl"];
            if (string.IsNullOrEmpty(service))
            {
                return url;
            }
            // Trailing slashes are trimmed from the setting, then the default URL's path and query
            // are appended, so for example "/op/latest-exe-version" follows the configured host.
            return service.TrimEnd('/') + new Uri(url).PathAndQuery;
        }

        public static string PostXmlUrl = "https://www.signing-service.example/op/api/v1.0/postxml";

        public static string PostXml(string xmlData)
        {
            try
            {
                // The callback is process-wide, so it also governs every later HTTPS request in
                // the application.
                ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None;
                var url = PostXmlUrl;
                var request = (HttpWebRequest)WebRequest.Create(url);
                request.Headers.Add("SOAPAction", url);

                var soapEnvelopeXml = new XmlDocument();
                // With XmlResolver set to null, the parse resolves no external resources.
                soapEnvelopeXml.XmlResolver = null;
                // The parse only checks the input: malformed XML throws here and returns
                // "failed:..." before anything is sent, and the raw string, not the parsed
                // document, is what gets written.
                soapEnvelopeXml.LoadXml(xmlData);

                request.Accept = "text/xml";
                request.Method = "POST";

                using (Stream stream = request.GetRequestStream())
                {
                    using (StreamWriter writer = new StreamWriter(stream))
                    {
                        // StreamWriter writes UTF-8 without a byte order mark, and disposing it
                        // closes the request stream, which completes the body before GetResponse.
                        writer.Write(xmlData);
                    }
                }

                // An HTTP error status throws a WebException here, which the catch turns into a
                // "failed:" result.
                Stream responseStream = request.GetResponse().GetResponseStream();
                StreamReader stread = new StreamReader(responseStream);
                //Result
                string resultXMLT = stread.ReadToEnd();
                stread.Close();
                return resultXMLT;
            }
            catch (Exception ex)
            {
                return "failed:" + ex.Message;
            }
        }

        public static string EncCertificateUrl = "https://www.signing-service.example/ws/WebService.asmx?op=GetEncryptionCertificate";

        public static string GetEncCertificateUrl(string soap)
        {
            try
            {
                var url = EncCertificateUrl;
                ServicePointManager.ServerCertificateValidationCallback = (sender1, certificate, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None;
                var request = (HttpWebRequest)WebRequest.Create(url);
                // The soap argument is written as is, so the caller supplies the whole envelope
                // that this SOAPAction names.
                request.Headers.Add("SOAPAction", "http://tempuri.org/GetEncryptionCertificate");
                request.ContentType = "text/xml;charset=\"utf-8\"";
                request.Accept = "text/xml";
                request.Method = "POST";

                using (Stream stream = request.GetRequestStream())
                {
                    using (StreamWriter writer = new StreamWriter(stream))
                    {
                        writer.Write(soap);
                    }
                }

                Stream responseStream = request.GetResponse().GetResponseStream();
                StreamReader stread = new StreamReader(responseStream);
                //Result
                string resultXMLT = stread.ReadToEnd();
                stread.Close();
                return resultXMLT;

            }catch(Exception ex)
            {
                return "failed:" + ex.Message;
            }
        }

        public static string PostUrlCheckVersion = "https://www.vendor-app.example/op/latest-exe-version";

        public static string PostCheckVersion()
        {
            try
            {
                var url = PostUrlCheckVersion;
                ServicePointManager.ServerCertificateValidationCallback = (sender1, certificate, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None;
                var request = (HttpWebRequest)WebRequest.Create(url);
                request.Headers.Add("SOAPAction", "http://tempuri.org/GetEncryptionCertificate");
                request.ContentType = "text/xml;charset=\"utf-8\"";
                request.Accept = "text/xml";
                request.Method = "POST";

                // Opens the request stream without writing to it, so the POST goes out with an
                // empty body.
                request.GetRequestStream();

                Stream responseStream = request.GetResponse().GetResponseStream();
                StreamReader stread = new StreamReader(responseStream);
                //Result
                string resultXMLT = stread.ReadToEnd();
                stread.Close();
                return resultXMLT;

            }
            catch (Exception ex)
            {
                return "failed:" + ex.Message;
            }
        }

        /// <summary>
        /// Posts straight to serviceUrl, which does not go through ServiceUrl, and sets no Accept
        /// or ContentType header.
        /// </summary>
        public static string PostXml(string xmlData,string serviceUrl)
        {
            try
            {
                ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None;
                var url = serviceUrl;
                var request = (HttpWebRequest)WebRequest.Create(url);
                request.Headers.Add("SOAPAction", url);
                request.Method = "POST";

                using (Stream stream = request.GetRequestStream())
                {
                    using (StreamWriter writer = new StreamWriter(stream))
                    {
                        writer.Write(xmlData);
                    }
                }

                Stream responseStream = request.GetResponse().GetResponseStream();
                StreamReader stread = new StreamReader(responseStream);
                //Result
                string resultXMLT = stread.ReadToEnd();
                stread.Close();
                
                return resultXMLT;
            }
            catch (Exception ex)
            {
                return "failed:" + ex.Message;
            }
        }
    }
}
