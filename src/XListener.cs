/*
 * Runs a local HTTP endpoint that browser pages call to look up orders, list connected crypto
 * tokens and generate certificates for an order onto a token or browser destination. StartListen
 * launches a long-running loop that awaits one request at a time; Listen hands each request to
 * ProcessRq, writes the returned text with a wildcard CORS header, and closes the response.
 * ProcessRq first rejects requests whose Origin is missing, unknown or at odds with the configured
 * environment, then dispatches on the first path segment. Results are plain strings prefixed with
 * a status word, and those starting with "success:" are encrypted before they are returned.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using API.Utility;
using CASH.Views;
using System.Xml.Linq;
using Prilarex;

public class XListener
{
    private HttpListener listener;

    /// <summary>
    /// The prefix must meet HttpListener rules, e.g. ending in a slash; Start later fails if the
    /// prefix is already taken or not permitted.
    /// </summary>
    public XListener(string prefix)
    {
        listener = new HttpListener();
        listener.Prefixes.Add(prefix);
    }

    public void StartListen()
    {
        if (!listener.IsListening)
        {
            listener.Start();
            // Requests are handled one at a time, since the next GetContextAsync is not started
            // until the previous reply is written; the loop ends once StopListen makes IsListening
            // false, and the pending GetContextAsync then throws inside Listen's catch.
            Task.Factory.StartNew(async () => { while (listener.IsListening) { await Listen(listener); } }, TaskCreationOptions.LongRunning);
            Console.WriteLine("Listener started");
        }
    }

    public void StopListen()
    {
        if (listener.IsListening)
        {
            listener.Stop();
            Console.WriteLine("Listener stopped");
        }
    }

    async Task Listen(HttpListener l)
    {
        try
        {
            // Any exception in this block, including one from a stopped listener, ends the request
            // without writing a reply.
            HttpListenerContext context = await l.GetContextAsync();
            var resp = ProcessRq(context);

            byte[] _responseArray = Encoding.UTF8.GetBytes(resp);
            HttpListenerRequest request = context.Request;
            HttpListenerResponse response = context.Response;
            // Preflight OPTIONS requests still go through ProcessRq and get its body; the extra
            // header lets any request header pass the preflight check.
            if (request.HttpMethod == "OPTIONS")
            {
                response.AddHeader("Access-Control-Allow-Headers", "*");
            }
            response.AppendHeader("Access-Control-Allow-Origin", "*");
            // With KeepAlive off and Close called, each connection carries exactly one reply.
            context.Response.KeepAlive = false;
            context.Response.OutputStream.Write(_responseArray, 0, _responseArray.Length);
            context.Response.Close();
        }
        catch (Exception)
        {
        }
    }

    private string ProcessRq(HttpListenerContext context)
    {
        string resp = "";
        try
        {
            // Each recognized origin host is tied to one isBeta value in the stored configuration,
            // so a known host paired with the wrong setting fails with an incompatibility message,
            // and an unrecognized host fails only after those pairings have been checked.
            if (context.Request.Headers["origin"] != null)
            {
                var origin = new Uri(context.Request.Headers["origin"]).Host.ToLower();
                var apiInfo = _a._LoginApi._API.Get();
                if (origin == "beta.vendor.example" && apiInfo.isBeta != "true")
                {
                    return "failed:Incompatible CASH Solution Configuration";
                }
                if (origin == "demo.portal.example" && apiInfo.isBeta != "test")
                {
                    return "failed:Incompatible CASH Solution Configuration";
                }
                if (origin == "www.portal.example" && apiInfo.isBeta != "false")
                {
                    return "failed:Incompatible CASH Solution Configuration";
                }
                if (origin == "secure.certsite.example" && apiInfo.isBeta != "false")
                {
                    return "failed:Incompatible CASH Solution Configuration";
                }
                if (origin != "beta.vendor.example" && origin != "demo.portal.example" && origin != "www.portal.example" && origin != "secure.certsite.example")
                {
                    return "failed:Invalid source";
                }
            }
            else
            {
                return "failed:Invalid source";
            }



            // RawUrl begins with '/', so element 1 is the first segment; e.g. "/test" yields
            // "test", and an unmatched segment leaves resp empty.
            string pageName = context.Request.RawUrl.Split('/')[1];

            if (pageName == "test")
            {
                return "CASH Solution. : Service is running";
            }

            else if (pageName == "init")
            {
                string orderid = context.Request.QueryString["orderid"];
                string downloadkey = context.Request.QueryString["downloadkey"];
                string pincode = context.Request.QueryString["pincode"];

                resp = Cash.GetOrderXml(orderid, downloadkey, pincode);

                // If the lookup's result contains an XML root-level parse error text, it is
                // replaced with a message about invalid order details.
                if (resp.Contains("Data at the root level is invalid"))
                {
                    resp = "failed:Invalid details provided. OrderId start with ORxxxx";
                }

            }
            else if (pageName == "fipstoken")
            {
                if (context.Request.QueryString["fips"] == null) return "failed:Please enter order details";
                // The destination arrives encrypted; after decryption only "token" or "browser"
                // are accepted.
                string fips = _Security.DecryptString(context.Request.QueryString["fips"]);
                if (fips != "token" && fips != "browser")
                {
                    return "failed:Invalid DSC destination selected";
                }

                frmDscDownload frm = new frmDscDownload();
                frm._usb.downloadtype = fips;
                List<AttachedCSP> lstToken = frm.listAttechedToken();

                if (lstToken != null && lstToken.Count() > 0)
                {
                    // Builds HTML option elements for a select list with re-encrypted token
                    // values; only the first option is marked selected because sel is cleared
                    // after one pass.
                    string sel = " selected='selected' ";
                    foreach (var item in lstToken)
                    {
                        resp = resp + "<option value=\"" + _Security.EncryptString(item.Value) + "\" " + sel + " >" + item.Text + "</option>";
                        sel = "";
                    }
                }
                else
                {
                    resp = "failed:FIPS Crypto Token not connected to your PC. Connect a device and install token driver";
                }
            }

            else if (pageName == "download")
            {
                // The body is form-encoded as rqdata=<value>: the prefix is stripped, the rest
                // URL-decoded and then decrypted into XML holding the order fields, and a missing
                // element throws into the outer catch.
                StreamReader reader = new StreamReader(context.Request.InputStream);
                string received = reader.ReadToEnd();
                received = received.Replace("rqdata=", "");
                received = System.Web.HttpUtility.UrlDecode(received);
                received = _Security.DecryptString(received);

                XElement root = XElement.Parse(received);
                string orderid = root.Element("orderid").Value;
                string tokenVal = _Security.DecryptString(context.Request.QueryString["tokenVal"]);
                string tokenText = context.Request.QueryString["tokenText"];
                // prcXml is base64-encoded UTF-8 XML listing the procedures that DownloadDSC will
                // run.
                string prcXml = Encoding.UTF8.GetString(Convert.FromBase64String(root.Element("prcXml").Value));
                string downloadkey = root.Element("downloadkey").Value;
                string casource = root.Element("casource").Value;
                string actualsource = root.Element("source").Value;

                if (actualsource.ToUpper() == "FREEDSC")
                {
                    return "failed:Please Use FreeDSC Application to download this DSC";
                }

                if (orderid == "")
                {
                    return "failed:Missing order Id";
                }

                if (tokenVal == "")
                {
                    return "failed:Missing FIPS token";
                }
                resp = DownloadDSC(orderid, tokenVal, tokenText, prcXml, downloadkey, casource);
            }
        }
        catch (Exception exp)
        {
            resp = "failed:" + exp.Message;
        }

        // Only success results are encrypted, while failure texts are returned readable.
        if (resp.StartsWith("success:"))
        {
            resp = API.Utility._Security.EncryptString(resp);
        }
        return resp;
    }


    /// <summary>
    /// Generates one certificate per procedure in prcXml and, if a browser-destination certificate
    /// was produced, exports it as PFX. tokenVal has the form "&lt;encrypted
    /// token&gt;:&lt;info&gt;"; the first part is decrypted here and re-encrypted with the USB
    /// instance's key once init has run.
    /// </summary>
    public string DownloadDSC(string orderid, string tokenVal, string tokenText, string prcXml, string downloadkey, string casource)
    {
        string resp = "";
        try
        {
            string token = tokenVal.Split(':')[0];
            token = USB._Security.DecryptString(token);
            string tokenInfo = tokenVal.Split(':')[1] + ", " + tokenText;
            // x counts the procedures already run; from the second one on, the token is replaced
            // by the encrypted Microsoft CSP name.
            int x = 0;

            List<XElement> lstEle = XElement.Parse(prcXml).Element("item").Elements("procedure").ToList();
            // Sorting destinations in descending order puts "token" before "browser", so a token
            // procedure runs first while the selected token is still in use.
            lstEle = lstEle.OrderByDescending(nod => nod.Element("destination").Value).ToList();


            string publicKeySerial = "";
            USB usb = new USB();
            if (lstEle != null && lstEle.Count() > 0)
            {
                // With two procedures, any token destination makes the download type "token"; e.g.
                // token plus browser gives "token".
                if (lstEle.Count() == 1)
                {
                    string downloadtype = lstEle.Elements("destination").Select(des => des.Value).First();
                    usb.downloadtype = downloadtype;
                }
                else if (lstEle.Count() == 2)
                {
                    int cntToken = lstEle.Elements("destination").Where(des => des.Value == "token").Select(des => des.Value).Count();
                    if (cntToken > 0)
                    {
                        usb.downloadtype = "token";
                    }
                    else
                    {
                        usb.downloadtype = "browser";
                    }
                }

                // init must run before initval is used to encrypt the token name.
                usb.init(usb.downloadtype, orderid);
                usb.orderid = orderid;
                usb.casource = casource;
                token = USB._Security.EncryptString(token, usb.initval);
            }

            foreach (XElement node in lstEle)
            {
                string ids = node.Element("id").Value + ":" + node.Element("destination").Value + ":" + usb.casource;
                string subject = node.Element("subject").Value;

                // Once a procedure returns an "error:" result, later procedures are skipped and
                // that error stays as resp.
                if (!resp.StartsWith("error:"))
                {
                    if (x > 0)
                    {
                        token = USB._Security.EncryptString(usb.microsoft_csp_name, usb.initval);
                    }
                    resp = usb.generateCertificate(token, usb.orderid, subject, downloadkey, tokenInfo, ids);

                    // On a provider error, one retry is made with the older CSP name matching the
                    // selected token; any other token is retried under the same name.
                    if (resp.Contains("Invalid provider specified"))
                    {
                        string selectedToken = USB._Security.DecryptString(token, usb.initval);
                        if (selectedToken == usb.watchdata_csp_name)
                        {
                            token = USB._Security.EncryptString(usb.watchdata_csp_name_old, usb.initval);
                        }
                        if (selectedToken == usb.epass_csp_name)
                        {
                            token = USB._Security.EncryptString(usb.epass_csp_name_old, usb.initval);
                        }
                        resp = usb.generateCertificate(token, usb.orderid, subject, downloadkey, tokenInfo, ids);
                    }
                    x++;

                    // The serial of a browser-destination certificate is kept so the PFX export
                    // can find it after the loop.
                    if (node.Element("destination").Value.Trim().ToLower() == "browser" && usb.usercert != "")
                    {
                        X509Certificate cert = new X509Certificate(Convert.FromBase64String(usb.usercert));
                        publicKeySerial = cert.GetSerialNumberString();
                    }
                }
            }

            if (resp.StartsWith("error:"))
            {
                // Three known provider messages become a driver-compatibility message; any other
                // error is returned unchanged with its "error:" prefix.
                if (resp.Contains("Value does not fall within") || resp.Contains("The parameter is incorrect") || resp.Contains("An internal error occured"))
                {
                    resp = "failed:The token driver not compatible to token. Please use compatible token driver";
                }
            }
            else
            {
                // Export runs only when no error occurred and a browser certificate was produced,
                // and it receives the final resp.
                if (publicKeySerial != "")
                {
                    frmDscDownload frm = new frmDscDownload();
                    frm.mobileAuthCode = downloadkey;
                    frm.ExportPfx(publicKeySerial, resp, orderid);
                }
            }
        }
        catch (Exception exp)
        {
            resp = "failed:" + exp.Message;
        }

        return resp;
    }


}
