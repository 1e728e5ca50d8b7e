/*
 * Bootstraps local configuration against a remote service and provides helpers for an expiry
 * check, a version check and a connectivity probe. StartUpConfiguration makes sure an encryption
 * certificate file, enc.cer, exists, and downloads it through GetEncCertificate when it is absent.
 * It then calls GetInfra, which sends the version of infra.xml read by GetInfraVersion and lets
 * GetResponce interpret the reply and replace infra.xml when new data arrives. Each step reports
 * its outcome as a string prefixed "success:" or "failed:" instead of throwing, and callers branch
 * on that prefix. Files are named by relative path, so they resolve against the process working
 * directory.
 */
using API.Utility;
using SigningSolution;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml.Linq;

namespace SigningSolution
{
    public class startup
    {
        /// <summary>
        /// Returns false once the current local time has passed midnight at the start of the given
        /// year, month and day, and true before then. If the three numbers do not form a valid
        /// date, the constructor throws, the exception is swallowed and the result is true.
        /// </summary>
        public static bool LockApp(int yy, int mm, int dd)
        {
            try
            {
                DateTime dt = new DateTime(yy, mm, dd);
                if (System.DateTime.Now > Convert.ToDateTime(dt))
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
            }
            return true;
        }

        /// <summary>
        /// Returns "failed:" with a reason if the certificate cannot be obtained or anything
        /// throws, and otherwise whatever GetInfra returned. The certificate must be loaded first
        /// because GetInfra builds its request with it.
        /// </summary>
        public static string StartUpConfiguration()
        {
            string rtn = "";
            try
            {
                System.Security.Cryptography.X509Certificates.X509Certificate2 certE = null;
                // A cached certificate file is reused. Only when it is missing is a new one
                // fetched, and the file GetEncCertificate writes is then loaded from the same
                // path.
                if (System.IO.File.Exists("enc.cer"))
                {
                    certE = new System.Security.Cryptography.X509Certificates.X509Certificate2(@"enc.cer");
                }
                else
                {
                    rtn = GetEncCertificate();
                    if (rtn.StartsWith("success:"))
                    {
                        certE = new System.Security.Cryptography.X509Certificates.X509Certificate2(@"enc.cer");
                    }
                    else
                    {
                        return "failed:Encryption certificate not found" + rtn;
                    }
                }

                rtn = GetInfra(certE);
                if (rtn.StartsWith("failed:New encryption key available"))
                {
                    if (System.IO.File.Exists("enc.cer"))
                    {
                        // Deleting the cached certificate sends the recursive call below into the
                        // download branch, so the retry uses a freshly fetched key.
                        System.IO.File.Delete("enc.cer");
                    }
                    rtn = StartUpConfiguration();
                }
            }
            catch (Exception ex)
            {
                return "failed:" + ex.Message;
            }
            return rtn;
        }

        /// <summary>
        /// Sends an infra request that carries the locally known version and the certificate, then
        /// hands the raw reply to GetResponce. Without an infra.xml file the version sent is an
        /// empty string.
        /// </summary>
        static string GetInfra(X509Certificate2 cert)
        {
            try
            {
                string infra_ver = "";
                if (File.Exists("infra.xml"))
                {
                    infra_ver = GetInfraVersion();
                }

                string xreq = RequestXml.GetXml_infra(infra_ver, cert);
                string resp = _a._LoginApi._Service.PostXml(xreq);

                return GetResponce(resp);
            }
            catch (Exception e)
            {
                return "failed:" + e.Message;
            }
        }

        /// <summary>
        /// Expects an XML reply whose root has a success or an error child. Under success, a
        /// Message descendant yields "success:" plus its text; otherwise an infra descendant yields
        /// "success:update infra". An error child yields "failed:" plus its text. A reply that
        /// parses but matches no branch is returned unchanged, and a parse failure becomes
        /// "failed:" plus the exception message.
        /// </summary>
        static string GetResponce(string resp)
        {
            try
            {
                XElement xResp = XElement.Parse(resp);

                if (xResp.Element("success") != null)
                {
                    if (xResp.Descendants("Message").Count() > 0)
                    {
                        return @"success:" + xResp.Descendants("Message").First().Value;
                    }
                    else if (xResp.Descendants("infra").Count() > 0)
                    {
                        // First throws when no infra element has a version attribute or no rowdata
                        // exists, and the catch then returns "failed:" before infra.xml is
                        // touched.
                        var ver = xResp.Descendants("infra").Attributes("version").First().Value;
                        var rdata = xResp.Descendants("rowdata").First().Value;
                        // The old file is deleted before AppendAllText so that rowdata replaces
                        // the contents rather than extending them.
                        if (File.Exists(@"infra.xml"))
                            File.Delete(@"infra.xml");
                        File.AppendAllText(@"infra.xml", rdata);
                        return @"success:update infra";
                    }
                }
                else if (xResp.Element("error") != null)
                {
                    return "failed:" + xResp.Descendants("error").First().Value;
                }
            }
            catch (Exception ex)
            {
                return "failed:" + ex.Message;
            }
            return resp;
        }

        /// <summary>
        /// The text of infra.xml is decrypted with _Security.DecryptString, Base64-decoded to UTF-8
        /// XML, and the version attribute of its root is returned. Any failure, including a missing
        /// attribute, leaves the empty string, so GetInfra then asks as if no version were known.
        /// </summary>
        static string GetInfraVersion()
        {
            string infra_ver = "";
            try
            {

                string data = File.ReadAllText(@"infra.xml");
                data = API.Utility._Security.DecryptString(data);

                byte[] data_byte = System.Convert.FromBase64String(data);
                string decodedString = System.Text.Encoding.UTF8.GetString(data_byte);
                XElement XResp = XElement.Parse(decodedString);

                infra_ver = XResp.Attributes("version").First().Value;
            }
            catch (Exception ex)
            {
            }
            return infra_ver;
        }

        /// <summary>
        /// Requests the encryption certificate with a fixed SOAP envelope. The root text of the
        /// reply must be "success:" followed by Base64 certificate bytes, and those bytes are
        /// written to enc.cer, replacing any existing file.
        /// </summary>
        static string GetEncCertificate()
        {
            string rtn = "";
            try
            {
                string xreq = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<soap:Envelope xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" \r\n   xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" \r\n   xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\">\r\n  <soap:Body>\r\n     <GetEncryptionCertificate xmlns=\"http://tempuri.org/\">\r\n           \r\n     </GetEncryptionCertificate>\r\n      </soap:Body>\r\n</soap:Envelope>";
                string x = _a._LoginApi._Service.GetEncCertificateUrl(xreq);


                XDocument xResp = XDocument.Parse(x);
                x = xResp.Root.Value;
                if (x.StartsWith("success:"))
                {
                    // Base64 never contains ':', so dsts[1] is the whole payload. If that part is
                    // empty, rtn stays the empty string, which StartUpConfiguration treats as not
                    // "success:".
                    string[] dsts = x.Split(new char[] { ':' });
                    if (dsts.Length > 1)
                    {
                        if (dsts[1] != "")
                        {
                            byte[] bt_cer = Convert.FromBase64String(dsts[1]);
                            if (File.Exists("enc.cer"))
                            {
                                File.Delete("enc.cer");
                            }
                            File.WriteAllBytes("enc.cer", bt_cer);
                            rtn = "success:Save enc certificate";
                        }
                    }
                }
                else
                {
                    rtn = "failed:" + x;
                }
            }
            catch (Exception ex)
            {
                rtn = "failed:" + ex.Message;
            }
            return rtn;
        }

        /// <summary>
        /// The server answer is split on '|' into the current version, a second field and an
        /// optional flag. Differing versions give "VersionChange|" plus the second field, or
        /// "StopVersionChange|" when the third field is "stop" in any letter case. For example,
        /// "2.1|x|STOP" against "2.0" gives "StopVersionChange|x". Equal versions, a one-field
        /// answer or any exception give "NoChange:".
        /// </summary>
        public static string GetExeVersion(string exe_version)
        {
            try
            {
                string[] rtn = _a._LoginApi._Service.PostCheckVersion().Split(new char[] { '|' });
                if (rtn.Length > 1)
                {
                    if (exe_version.Trim() != rtn[0].Trim())
                    {
                        if (rtn.Length > 2)
                        {
                            if (rtn[2].ToLower() == "stop")
                            {
                                return "StopVersionChange" + "|" + rtn[1].Trim();
                            }
                        }
                        return "VersionChange" + "|" + rtn[1].Trim();
                    }
                }
                return "NoChange:";
            }
            catch (Exception ex)
            {
                return "NoChange:";
            }
        }

        /// <summary>
        /// Returns true only when a single ping with a 32-byte buffer to a fixed host succeeds
        /// within 1000 ms. A timeout, any other status, or an exception such as a failed name
        /// lookup gives false.
        /// </summary>
        public static bool CheckForInternetConnection()
        {
            try
            {
                System.Net.NetworkInformation.Ping ping = new System.Net.NetworkInformation.Ping();
                string host = "google.com";
                byte[] buffer = new byte[32];
                int timeout = 1000;

                System.Net.NetworkInformation.PingOptions options = new System.Net.NetworkInformation.PingOptions();
                System.Net.NetworkInformation.PingReply reply = ping.Send(host, timeout, buffer, options);
                if (reply.Status == System.Net.NetworkInformation.IPStatus.Success)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }
        }
    }
}
