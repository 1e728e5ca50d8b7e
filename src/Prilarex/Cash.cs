/*
 * Wraps the vendor's DSC web actions as static calls, each posting form-encoded data through
 * USB.postToWeb. GetOrderXml turns the reply into a "success:" or "failed:" string. UpdateStatus
 * and PostError discard their replies and ignore any failure.
 */
using System;
using System.Web;
using System.Xml.Linq;

namespace Prilarex
{
    public class Cash
    {
        /// <summary>
        /// Copied from USB._Security.key when the class initialises; generateCertificate uses it to
        /// encrypt the order id into its passkey.
        /// </summary>
        public static string key = USB._Security.key;
        /// <summary>The vendor's DSC services (the ServiceUrl setting points them at another server).</summary>
        public static string WebUrl = _a._LoginApi._Service.ServiceUrl("https://" + _a._LoginApi._API.Get().Domain + "/dsc/");

        /// <summary>"success:" and the order (orderid, prcXml in base64, downloadkey, casource, source), or "failed:" and why.</summary>
        public static string GetOrderXml(string orderid, string downloadkey, string pincode)
        {
            try
            {
                // Each value is URL-encoded so that characters such as & or = in user input cannot
                // split or add form fields.
                string resp = Post("order", "orderid=" + HttpUtility.UrlEncode(orderid) + "&downloadkey=" + HttpUtility.UrlEncode(downloadkey) + "&pincode=" + HttpUtility.UrlEncode(pincode));
                if (resp.StartsWith("failed:"))
                {
                    return resp;
                }
                // Parsing checks that the reply is XML, and re-serializing it puts it on one line;
                // a parse error lands in the catch as "failed:" with the parser's message.
                return "success:" + XElement.Parse(resp).ToString(SaveOptions.DisableFormatting);
            }
            catch (Exception ex)
            {
                return "failed:" + ex.Message;
            }
        }

        public static void UpdateStatus(string orderid)
        {
            try
            {
                // Only the side effect on the server matters, so the reply is not read.
                Post("updatestatus", "orderid=" + HttpUtility.UrlEncode(orderid));
            }
            catch (Exception) { }
        }

        public static void PostError(string text)
        {
            try
            {
                Post("posterror", "error=" + HttpUtility.UrlEncode(text));
            }
            catch (Exception) { }
        }

        private static string Post(string action, string postData)
        {
            // A new USB is created for each post, so no order state is shared with other USB
            // instances.
            return new USB().postToWeb(postData, _a._LoginApi._API.Get().Domain, action);
        }
    }
}
