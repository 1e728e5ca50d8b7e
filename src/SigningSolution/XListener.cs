/*
 * Runs a local HTTP endpoint that accepts XML commands posted from web pages and dispatches each
 * command name to a handler. StartListen starts an HttpListener and a long-running loop that
 * serves one request at a time through Listen. Listen obtains the reply bytes from GetResponse and
 * writes them with open CORS headers. GetResponse checks the referrer host against a fixed list,
 * URL-decodes the body, and has GetDataRequest parse and validate it into a SignProperties object
 * whose status field marks failure. Only requests not marked "failed" reach a handler. Every
 * outcome is serialized with pkisupport.CreateReturnXml except the two biometric commands, whose
 * calls return the reply string themselves.
 */
using API.Utility;
using pkiCommand;
using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Linq;
using System.IO;
using System.Xml;
using System.Web;

namespace SigningSolution
{
    public class XListener
    {
        /// <summary>
        /// A single listener is shared by StartListen, StopListen and the accept loop, and its
        /// IsListening flag is what ends that loop.
        /// </summary>
        private readonly HttpListener listener;

        /// <summary>
        /// The prefix must be in HttpListener prefix form, ending in '/'. Nothing listens until
        /// StartListen is called.
        /// </summary>
        public XListener(string prefix)
        {
            listener = new HttpListener();
            listener.Prefixes.Add(prefix);
        }

        /// <summary>
        /// Does nothing if the listener is already running. The loop awaits each Listen before
        /// accepting the next context, so requests are handled one after another, and this method
        /// returns right after starting the loop.
        /// </summary>
        public void StartListen()
        {
            if (!listener.IsListening)
            {
                listener.Start();

                Task.Factory.StartNew(async () =>
                {
                    while (listener.IsListening)
                    {
                        await Listen(listener);
                    }
                }, TaskCreationOptions.LongRunning);

                Console.WriteLine("Listener started");
            }
        }

        /// <summary>
        /// Stopping the listener makes the pending GetContextAsync fail, which Listen swallows.
        /// IsListening then reads false, so the loop exits.
        /// </summary>
        public void StopListen()
        {
            if (listener.IsListening)
            {
                listener.Stop();
                Console.WriteLine("Listener stopped");
            }
        }

        /// <summary>
        /// Waits for one request, builds its body, adds headers and closes the response. An OPTIONS
        /// preflight gets the same body as other requests plus an allow-headers header. Exceptions
        /// are swallowed so the accept loop keeps running.
        /// </summary>
        private async Task Listen(HttpListener l)
        {
            try
            {
                HttpListenerContext context = await l.GetContextAsync();

                byte[] _responseArray = null;
                // GetResponse assigns _responseArray on each of its paths, including its catch, so
                // the write below has a body to send.
                GetResponse(context, ref _responseArray);

                HttpListenerRequest request = context.Request;
                HttpListenerResponse response = context.Response;
                if (request.HttpMethod == "OPTIONS")
                {
                    response.AddHeader("Access-Control-Allow-Headers", "*");
                }
                response.AppendHeader("Access-Control-Allow-Origin", "*");
                // With KeepAlive off, the connection closes after each reply.
                context.Response.KeepAlive = false;
                context.Response.OutputStream.Write(_responseArray, 0, _responseArray.Length);


                context.Response.Close();
            }
            catch (Exception ex)
            {
            }
        }
        /// <summary>
        /// Produces the reply bytes for one request. A request for "/isrunning" gets a plain-text
        /// banner before any other check, so it answers regardless of referrer.
        /// </summary>
        void GetResponse(HttpListenerContext context, ref byte[] _responseArray)
        {
            SignProperties pro = new SignProperties();
            try
            {
                string rawurlstring = context.Request.RawUrl;

                if (rawurlstring == "/isrunning")
                {
                    _responseArray = Encoding.UTF8.GetBytes("CASH Solution : Service is running");
                    return;
                }
                // Only an absolute Referer contributes a host, lowercased for the switch. A
                // missing or relative referrer leaves url_host empty and falls to ER-99.
                Uri url = context.Request.UrlReferrer;
                string url_host = "";
                if (url != null && url.IsAbsoluteUri)
                {
                    url_host = url.Host.ToLower();
                }
                switch (url_host)
                {
                    case "beta.signing-portal.example":
                    case "demo.signing-portal.example":
                    case "www.signing-portal.example":
                    case "www.sign-store.example":
                        break;
                    default:
                        pro.Error_Message = "Invalid source";
                        pro.Error_code = "ER-99";
                        pro.status = "failed";
                        _responseArray = Encoding.UTF8.GetBytes(pkisupport.CreateReturnXml(pro));
                        return;
                }

                StreamReader reader = new StreamReader(context.Request.InputStream);
                string postdata = reader.ReadToEnd();

                // The body is form-encoded. After URL decoding, every "response=" occurrence is
                // removed, so "response=%3Crequest%3E" becomes "<request>".
                string xReq = System.Web.HttpUtility.UrlDecode(postdata).Replace("response=", "");
                if (xReq != "" && xReq != null)
                {
                    string resp = "";
                    GetDataRequest(xReq, ref pro);

                    // GetDataRequest reports problems through pro.status rather than by throwing,
                    // so this field decides whether a command runs.
                    if (pro.status == "failed")
                    {
                        resp = pkisupport.CreateReturnXml(pro);
                    }
                    else
                    {
                        // Command names match after trimming and lowercasing. Most handlers
                        // receive pro by reference and the reply is then built from pro. The two
                        // biometric cases pass only pro.data and use the string they get back as
                        // the reply.
                        switch (pro.command.Trim().ToLower())
                        {
                            case "pkinetworksign":
                                DocSigner.Signing(ref pro);
                                resp = pkisupport.CreateReturnXml(pro);
                                break;
                            case "pkinetworksignhash":
                                SignHash.GetHash(ref pro);
                                resp = pkisupport.CreateReturnXml(pro);
                                break;
                            case "pkinetworkversign":
                                SignVerify.Verify(ref pro);
                                resp = pkisupport.CreateReturnXml(pro);
                                break;
                            case "pkinetworkenc":
                                EncryptDecrypt.EncryptFile(ref pro);
                                resp = pkisupport.CreateReturnXml(pro);
                                break;
                            case "pkinetworkdeenc":
                                EncryptDecrypt.DecryptFile(ref pro);
                                resp = pkisupport.CreateReturnXml(pro);
                                break;
                            case "pkinetworkcertauth":
                                DocSigner.pkiNetworkCertAuth(ref pro);
                                resp = pkisupport.CreateReturnXml(pro);
                                break;

                            case "pkinetworkcertext":
                                SignVerify.pkinetworkcertext(ref pro);
                                resp = pkisupport.CreateReturnXml(pro);
                                break;

                            case "getbiodevices":
                                PKISigning.BioDevices bio = new PKISigning.BioDevices();
                                resp = bio.GetList(pro.data);
                                break;
                            case "bioscan":
                                PKISigning.BioDevices biomtic = new PKISigning.BioDevices();
                                resp = biomtic.CaptureBio(pro.data);
                                break;
                            default:
                                // Create Response for invalid request
                                pro.Error_Message = "Invalid command name";
                                pro.Error_code = "ER-05";
                                pro.status = "failed";
                                resp = pkisupport.CreateReturnXml(pro);
                                break;
                        }
                    }
                    _responseArray = Encoding.UTF8.GetBytes(resp);

                }
                else
                {
                    // Create Response for invalid request
                    pro.Error_Message = "Request Xml can't be Blank";
                    // An empty body gives a failed reply with an empty error code.
                    pro.Error_code = "";
                    pro.status = "failed";
                    _responseArray = Encoding.UTF8.GetBytes(pkisupport.CreateReturnXml(pro));
                }
            }
            catch (Exception ex)
            {
                // Create failed Response
                pro.Error_Message = ex.Message;
                // Any exception, such as an unreadable body, becomes a failed reply that carries
                // the exception message.
                pro.Error_code = "";
                pro.status = "failed";
                _responseArray = Encoding.UTF8.GetBytes(pkisupport.CreateReturnXml(pro));
            }
        }
        /// <summary>
        /// Reads command, ts and txn from the root request element, then sends the biometric
        /// commands to GetDataRequest_For_Bio. Other commands are validated in order, each failure
        /// setting status "failed" with a code. The checks up to the PDF block return at the first
        /// failure; the later ones do not, so when several fail, the last message and code are
        /// kept. Any exception, such as a missing element, is reported as PE-02.
        /// </summary>
        void GetDataRequest(string xmlRequest, ref SignProperties pro)
        {
            try
            {
                XDocument p = XDocument.Parse(xmlRequest);
                string cmd = (from nod in p.Elements("request")
                              select nod.Element("command").Value).FirstOrDefault();
                pro.command = cmd;
                string t = (from nod in p.Elements("request")
                            select nod.Element("ts").Value).FirstOrDefault();
                pro.ts = t;
                string txn = (from nod in p.Elements("request")
                              select nod.Element("txn").Value).FirstOrDefault();
                pro.txn = txn;

                if (cmd.Trim().ToLower() == "getbiodevices" || cmd.Trim().ToLower() == "bioscan")
                {
                    GetDataRequest_For_Bio(p, ref pro);
                    return;
                }

                // The certificate element needs an attribute entry for each of the nine names CN,
                // O, OU, T, E, SN, CA, TC and AP. Any one missing makes First throw, which gives
                // PE-02. Present entries may still be empty.
                certificate_attribute r = (from nod in p.Element("request").Elements("certificate")
                                           select new certificate_attribute
                                           {
                                               CN = (from element in nod.Elements("attribute")
                                                     where element.Attribute("name").Value == "CN"
                                                     select element.Value).First(),
                                               O = (from element in nod.Elements("attribute")
                                                    where element.Attribute("name").Value == "O"
                                                    select element.Value).First(),
                                               OU = (from element in nod.Elements("attribute")
                                                     where element.Attribute("name").Value == "OU"
                                                     select element.Value).First(),
                                               T = (from element in nod.Elements("attribute")
                                                    where element.Attribute("name").Value == "T"
                                                    select element.Value).First(),
                                               E = (from element in nod.Elements("attribute")
                                                    where element.Attribute("name").Value == "E"
                                                    select element.Value).First(),
                                               SN = (from element in nod.Elements("attribute")
                                                     where element.Attribute("name").Value == "SN"
                                                     select element.Value).First(),
                                               CA = (from element in nod.Elements("attribute")
                                                     where element.Attribute("name").Value == "CA"
                                                     select element.Value).First(),
                                               TC = (from element in nod.Elements("attribute")
                                                     where element.Attribute("name").Value == "TC"
                                                     select element.Value).First(),
                                               AP = (from element in nod.Elements("attribute")
                                                     where element.Attribute("name").Value == "AP"
                                                     select element.Value).First(),
                                           }).First();

                // An empty TC is rejected here. Its value is matched against the command further
                // down.
                if (r.TC == "")
                {
                    pro.Error_Message = "Missing or invalid data element value";
                    pro.Error_code = "PE-02";
                    pro.status = "failed";
                    return;
                }

                pro.CertDetail = r;

                // ft is the value of the first attribute child of the first file element.
                // CheckFileTypeValid decides whether that type suits the command.
                string ft = (from nod in p.Element("request").Elements("file")
                             select nod.Element("attribute").Value).FirstOrDefault();

                if (!pkisupport.CheckFileTypeValid(ft, cmd))
                {
                    pro.Error_Message = "Invalid file type value";
                    pro.Error_code = "PE-03";
                    pro.status = "failed";
                    return;
                }

                pro.Filetype = ft;

                // An X509IncludeOption element is honoured only for the text and textdata types.
                // It must be excluderoot, endcertonly or wholechain in any letter case, and it is
                // stored as sent. Without the element, or for any other type, the option becomes
                // EndCertOnly.
                if (p.Descendants("X509IncludeOption").Count() > 0 && (ft == "text" || ft == "textdata"))
                {
                    pro.X509IncludeOption = p.Descendants("X509IncludeOption").First().Value;
                    if (pro.X509IncludeOption.ToLower() == "excluderoot")
                    {
                    }
                    else if (pro.X509IncludeOption.ToLower() == "endcertonly")
                    {
                    }
                    else if (pro.X509IncludeOption.ToLower() == "wholechain")
                    {
                    }
                    else
                    {
                        pro.Error_Message = "Invalid X509 Include Option for pkcs7";
                        pro.Error_code = "PE-09";
                        pro.status = "failed";
                        return;
                    }
                }
                else
                {
                    pro.X509IncludeOption = "EndCertOnly";
                }

                // PDF requests also need a pdf element with page, cood and size children. A
                // missing child throws and gives PE-02.
                if (ft != null && ft.ToLower() == "pdf")
                {
                    pdfSignDetail PD = new pdfSignDetail();
                    string pg = (from nod in p.Elements("request").Elements("pdf")
                                 select nod.Element("page").Value).FirstOrDefault();
                    // The page must parse as an integer greater than zero. For example, "0", "-3"
                    // or "a" give PE-05.
                    if (pg == "" || !int.TryParse(pg, out int n) || !(int.Parse(pg) > 0))
                    {
                        pro.Error_Message = "Invalid page number";
                        pro.Error_code = "PE-05";
                        pro.status = "failed";
                        return;
                    }

                    PD.page = int.Parse(pg);

                    string c = (from nod in p.Elements("request").Elements("pdf")
                                select nod.Element("cood").Value).FirstOrDefault();
                    bool va = true;
                    coordinate cord = new coordinate();
                    // An empty cood leaves cord as newly constructed. Otherwise it must be exactly
                    // two comma-separated integers: "100,250" sets x 100 and y 250, while "100" or
                    // "100,a" gives PE-06.
                    if (c != "")
                    {
                        string[] crd = c.Split(',');
                        if (crd.Length != 2)
                        {
                            va = false;
                        }
                        else if (crd[0] == "" || !int.TryParse(crd[0], out n))
                        {
                            va = false;
                        }
                        else if (crd[1] == "" || !int.TryParse(crd[1], out n))
                        {
                            va = false;
                        }
                        else
                        {
                            cord.x = int.Parse(crd[0]);
                            cord.y = int.Parse(crd[1]);
                        }
                    }

                    if (!va)
                    {
                        pro.Error_Message = "Invalid coordinate";
                        pro.Error_code = "PE-06";
                        pro.status = "failed";
                        return;
                    }

                    PD.cood = cord;

                    string si = (from nod in p.Elements("request").Elements("pdf")
                                 select nod.Element("size").Value).FirstOrDefault();
                    va = true;
                    coordinate szi = new coordinate();
                    // Size follows the same rules as cood, and a bad value is reported as PE-07.
                    if (si != "")
                    {
                        string[] siz = si.Split(',');
                        if (siz.Length != 2)
                        {
                            va = false;
                        }
                        else if (siz[0] == "" || !int.TryParse(siz[0], out n))
                        {
                            va = false;
                        }
                        else if (siz[1] == "" || !int.TryParse(siz[1], out n))
                        {
                            va = false;
                        }
                        else
                        {
                            szi.x = int.Parse(siz[0]);
                            szi.y = int.Parse(siz[1]);
                        }
                    }

                    if (!va)
                    {
                        pro.Error_Message = "Invalid box size";
                        pro.Error_code = "PE-07";
                        pro.status = "failed";
                        return;
                    }
                    PD.size = szi;
                    pro.pdfdetail = PD;

                }
                // The cert-auth and cert-extension commands need no data. Every other command
                // needs non-empty data, or it is marked OT-11, and a missing data element throws
                // and gives PE-02.
                if (cmd.Trim().ToLower() == "pkinetworkcertauth" || cmd.Trim().ToLower() == "pkinetworkcertext")
                {
                }
                else
                {
                    string data = (from nod in p.Elements("request")
                                   select nod.Element("data").Value).FirstOrDefault();
                    if (data != null && data != "")
                    {
                        pro.data = data;
                    }
                    else
                    {
                        pro.Error_Message = "Base64 data and element mismatch";
                        pro.Error_code = "OT-11";
                        pro.status = "failed";
                    }
                }
                cmd = cmd.Trim().ToLower();
                // Signing commands need TC "sg" and encryption commands need TC "en", compared
                // case-insensitively. Other commands skip the type check.
                if (cmd == "pkinetworksign" || cmd == "pkinetworksignhash")
                {
                    if (r.TC.ToLower() != "sg")
                    {
                        pro.Error_Message = "Invalid Type of certificate, allowed variables SG (Signing) EN (Encryption or Decryption)";
                        pro.Error_code = "PE-08";
                        pro.status = "failed";
                    }
                }else if (cmd == "pkinetworkenc" || cmd == "pkinetworkdeenc")
                {
                    if (r.TC.ToLower() != "en")
                    {
                        pro.Error_Message = "Invalid Type of certificate, allowed variables SG (Signing) EN (Encryption or Decryption)";
                        pro.Error_code = "PE-08";
                        pro.status = "failed";
                    }

                    // Decoding measures the real payload size: more than 5 × 1024 × 1024 =
                    // 5,242,880 bytes fails. Invalid Base64 throws and gives PE-02.
                    var _arr = Convert.FromBase64String(pro.data);
                    if (_arr.Length > (1024 * 1024 * 5))
                    {
                        pro.Error_Message = "Invalid File Size, File size not more then 5MB";
                        pro.Error_code = "";
                        pro.status = "failed";
                    }
                }

            }
            catch (Exception ex)
            {
                pro.Error_Message = "Missing or invalid data element value";
                pro.Error_code = "PE-02";
                pro.status = "failed";
            }
        }

        /// <summary>
        /// Expects dt shaped as "d-m-yyyy h". Returns true only when the date equals today's local
        /// date and the hour is within one of the current hour; for example, hour 14 passes when
        /// the local hour is 13, 14 or 15. Too few parts or an unparsable number give false.
        /// </summary>
        bool CheckValidDateTime(string dt)
        {
            try
            {
                DateTime serverDate = DateTime.Now;
                string[] x = dt.Split(' ');
                string[] dtarry = x[0].Split('-');
                if (serverDate.Year != int.Parse(dtarry[2])) return false;
                if (serverDate.Month != int.Parse(dtarry[1])) return false;
                if (serverDate.Day != int.Parse(dtarry[0])) return false;

                int crnt_hr = int.Parse(x[1]);
                if (serverDate.Hour == crnt_hr || serverDate.Hour == (crnt_hr + 1) || serverDate.Hour == (crnt_hr - 1))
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

        /// <summary>
        /// Serves the two biometric commands. The key element is decrypted with
        /// _Security.DecryptString and must hold a value CheckValidDateTime accepts; otherwise the
        /// request fails with "Invalid key value" and no error code. Exceptions here, such as a
        /// missing key or data element, reach the catch in GetDataRequest and give PE-02.
        /// </summary>
        void GetDataRequest_For_Bio(XDocument XEle, ref SignProperties pro)
        {
            string key = (from nod in XEle.Elements("request")
                          select nod.Element("key").Value).FirstOrDefault();

            key = API.Utility._Security.DecryptString(key);

            bool isValidDate = CheckValidDateTime(key.Trim());
            if (!isValidDate)
            {
                pro.Error_Message = "Invalid key value";
                pro.status = "failed";
                return;
            }
            else
            {
                // The Base64 data is decoded as ASCII text into pro.data, which GetResponse passes
                // to the BioDevices call.
                var data = System.Convert.FromBase64String(XEle.Element("request").Element("data").Value);
                pro.data = Encoding.ASCII.GetString(data);
            }
        }
    }
}
