/*
 * Finds, checks and reports on the signing certificate for the signing commands. GetCertificate
 * filters the current user's personal store by the subject, issuer, serial, email and key-usage
 * criteria in pro.CertDetail. It lets the user choose when several certificates match, then runs a
 * CRL check and a license check, caching the chosen certificate in static fields keyed by those
 * criteria. The OCSP and CRL helpers resolve an issuer with nextCert or take it from a PdfPKCS7
 * chain. Every check reports through pro.status, Error_code and Error_Message, which
 * CreateReturnXml turns into the response text; the remaining helpers validate file types per
 * command and probe TCP ports.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Security;
using System.Net;
using System.Net.Sockets;
using System.IO;
using CertLicense;


using iTextSharp.text;
using iTextSharp.text.pdf;
using iTextSharp.text.xml.xmp;
using iTextSharp.text.pdf.security;

using Org.BouncyCastle.Crypto;
using System.Security.Cryptography;
namespace pkiCommand
{
    public class pkisupport
    {
        /// <summary>
        /// The nine underscored fields hold the CertDetail criteria of the last lookup and,
        /// together with cert, form a one-entry cache shared by every caller in the process.
        /// </summary>
        private static string _CN = "";
        private static string _O = "";
        private static string _OU = "";
        private static string _T = "";
        private static string _E = "";
        private static string _SN = "";
        private static string _CA = "";
        private static string _TC = "";
        private static string _AP = "";
        /// <summary>
        /// Most recently selected certificate; returned directly when the next request carries
        /// identical criteria.
        /// </summary>
        public static X509Certificate2 cert = null;
        public static X509Certificate2 GetCertificate(ref SignProperties pro)
        {
            try
            {
                // A cache hit needs all nine criteria to match exactly, case included, and a
                // stored certificate; the hit skips the store search, CertVerify and the license
                // check. Changing any one value, say CN from "abc" to "ABC", forces a full search.
                if (_CN == pro.CertDetail.CN && _O == pro.CertDetail.O && _OU == pro.CertDetail.OU && _T == pro.CertDetail.T &&
                    _E== pro.CertDetail.E && _SN == pro.CertDetail.SN && _CA == pro.CertDetail.CA &&_TC==pro.CertDetail.TC && _AP== pro.CertDetail.AP)
                {
                    if (cert != null) 
                    {                       
                        return cert;
                    }
                }

                // The new criteria are recorded and cert is cleared before searching, so a search
                // that finds nothing returns null instead of the previous certificate.
                _CN = pro.CertDetail.CN;
                _O = pro.CertDetail.O;
                _OU = pro.CertDetail.OU;
                _T = pro.CertDetail.T;
                _E = pro.CertDetail.E;
                _SN = pro.CertDetail.SN;
                _CA = pro.CertDetail.CA;
                _TC = pro.CertDetail.TC;
                _AP = pro.CertDetail.AP;
                cert = null;

                // This constructor opens the CurrentUser personal (My) store; read-only access is
                // enough because certificates are only enumerated.
                X509Store store = new X509Store(StoreLocation.CurrentUser);                
                store.Open(OpenFlags.ReadOnly);
                X509Certificate2Collection Certcollect = new X509Certificate2Collection();
                if (pro.CertDetail != null)
                {
                    foreach (X509Certificate2 mCert in store.Certificates)
                    {

                        bool bCheckStatus = true;
                        // Certificates rejected by the license availability check are dropped
                        // before any criterion is compared.
                        if (!CertLicense.Registration.CheckLicenseAvailable(mCert)) { bCheckStatus = false; }
                        else
                        {


                            Org.BouncyCastle.X509.X509Certificate x509Cert = Org.BouncyCastle.Security.DotNetUtilities.FromX509Certificate(mCert);
                            try
                            {
                                // A criterion that is an empty string imposes no filter; a
                                // non-empty one is compared case-insensitively, and a mismatch
                                // moves on to the next certificate via continue. For example CN
                                // "Test User" matches a subject CN of "TEST USER".
                                if (pro.CertDetail.CN != "")
                                {
                                    #region CN
                                    string CN = CertificateInfo.GetSubjectFields(x509Cert).GetField("CN");
                                    if (CN.ToLower() != pro.CertDetail.CN.ToLower())
                                    {
                                        bCheckStatus = false;
                                        continue;
                                    }
                                    #endregion
                                }
                                if (pro.CertDetail.O != "")
                                {
                                    #region O
                                    string O = CertificateInfo.GetSubjectFields(x509Cert).GetField("O");
                                    if (O.ToLower() != pro.CertDetail.O.ToLower())
                                    {
                                        bCheckStatus = false;
                                        continue;
                                    }
                                    #endregion
                                }
                                if (pro.CertDetail.OU != "")
                                {
                                    #region OU
                                    string OU = CertificateInfo.GetSubjectFields(x509Cert).GetField("OU");
                                    if (OU.ToLower() != pro.CertDetail.OU.ToLower())
                                    {
                                        bCheckStatus = false;
                                        continue;
                                    }
                                    #endregion
                                }
                                if (pro.CertDetail.T != "")
                                {
                                }
                                if (pro.CertDetail.E != "")
                                {
                                    #region E
                                    // The .NET email name is tried first; only when it is empty is
                                    // the subject E field read through iText.
                                    string E = mCert.GetNameInfo(X509NameType.EmailName, false);
                                    if (E == "")
                                        E = CertificateInfo.GetSubjectFields(x509Cert).GetField("E");
                                    if (E.ToLower() != pro.CertDetail.E.ToLower())
                                    {
                                        bCheckStatus = false;
                                        continue;
                                    }
                                    #endregion
                                }
                                // string.Compare against "" is positive for any non-empty string
                                // and negative for null, so a null SN skips this filter, while the
                                // other criteria use plain inequality.
                                if (string.Compare(pro.CertDetail.SN, "", true) > 0)
                                {
                                    #region SN
                                    // Spaces are stripped so a serial typed as "0a 1b 2c" becomes
                                    // "0A1B2C" and matches the hex SerialNumber string
                                    // case-insensitively.
                                    string SN = pro.CertDetail.SN.Replace(" ", "").ToUpper();
                                    if (String.Compare(mCert.SerialNumber, SN, true) != 0)
                                    {
                                        bCheckStatus = false;
                                        continue;
                                    }
                                    #endregion
                                }
                                if (pro.CertDetail.CA != "")
                                {
                                    #region CA
                                    // CA is matched against the issuer's CN, trimmed and
                                    // lower-cased on both sides.
                                    string CA = CertificateInfo.GetIssuerFields(x509Cert).GetField("CN");
                                    if (CA.ToLower().Trim() != pro.CertDetail.CA.ToLower().Trim())
                                    {
                                        bCheckStatus = false;
                                        continue;
                                    }
                                    #endregion
                                }
                                if (pro.CertDetail.TC != "")
                                {
                                    #region TC

                                    // keyusages ends up as the flags text of the Key Usage
                                    // extension, for example "DigitalSignature, NonRepudiation".
                                    // With no such extension it stays empty, so "sg" and "en" both
                                    // reject the certificate; any other TC value accepts every
                                    // certificate.
                                    string keyusages = "";
                                    foreach (X509Extension Ext in mCert.Extensions)
                                    {
                                        if (Ext.Oid.FriendlyName == "Key Usage")
                                        {
                                            X509KeyUsageExtension keyUsage = (X509KeyUsageExtension)Ext;
                                            keyusages = keyUsage.KeyUsages.ToString();
                                            break;
                                        }
                                    }
                                    if (pro.CertDetail.TC.ToLower() == "sg")
                                    {
                                        if (!(keyusages.Trim().Contains("DigitalSignature")))
                                        {
                                            bCheckStatus = false;
                                            continue;
                                        }
                                    }
                                    else if (pro.CertDetail.TC.ToLower() == "en")
                                    {
                                        if (!(keyusages.Trim().Contains("KeyEncipherment")))
                                        {
                                            bCheckStatus = false;
                                            continue;
                                        }
                                    }
                                    #endregion
                                }
                            }
                            catch (Exception ex)
                            {
                                pro.Error_Message = "Certificate not found : " + ex.Message;
                                pro.Error_code = "CR-06";
                                pro.status = "failed";
                            }
                            if (bCheckStatus && pro.status != "failed")
                            {
                                Certcollect.Add(mCert);
                            }
                        }
                    }
                }
                // Two or more matches open the Windows selection dialog with single selection;
                // closing it without a choice leaves cert null, which is reported as a
                // cancellation with code OT-02.
                if (Certcollect.Count > 1)
                {
                    X509Certificate2Collection scollection = X509Certificate2UI.SelectFromCollection(Certcollect, "Select a certificate", "Please select a certificate", X509SelectionFlag.SingleSelection);
                    cert = scollection.Count > 0 ? scollection[0] : null;
                    if (cert == null)
                    {
                        pro.Error_Message = "User cancel the request";
                        pro.Error_code = "OT-02";
                        pro.status = "failed";
                        return cert;
                    }
                }
                else if (Certcollect.Count == 1)
                {
                    // A single match is taken without prompting the user.
                    cert = Certcollect[0];
                }
                else
                {
                    // No match, including when every candidate failed the license check, ends with
                    // CR-06 and a null cert.
                    pro.Error_Message = "Certificate not found !";
                    pro.Error_code = "CR-06";
                    pro.status = "failed";
                    return cert;
                }
                // Revocation is checked before the license, and each step stops on failure. cert
                // is returned either way, so callers must test pro.status before using it.
                CertVerify(cert, ref pro);
                if (pro.status == "failed")
                {
                    return cert;
                }
                //*** Check certificate license
                CertLicense.Registration.CheckLicenseValidatity(cert, pro.CertDetail.AP, ref pro);
                if (pro.status == "failed")
                {
                    return cert;
                }
                return cert;

            }
            catch (Exception ex)
            {
                pro.Error_Message = "Certificate not found : " + ex.Message;
                pro.Error_code = "CR-06";
                pro.status = "failed";
                return cert;
            }
        }
        /// <summary>
        /// Returns the issuer of leafCert as found by building its chain with revocation checking
        /// off, since only the issuer link is wanted. A self-signed certificate, detected by equal
        /// Subject and Issuer text, is its own issuer; when the chain holds only the leaf, the
        /// result is null.
        /// </summary>
        public static X509Certificate2 nextCert(X509Certificate2 leafCert)
        {
            if (leafCert.Subject == leafCert.Issuer)
            {
                return leafCert;
            }

            X509Chain Chain = new X509Chain();
            Chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            Chain.Build(leafCert);
            X509Certificate2 NextCert = null;
            if (Chain.ChainElements.Count > 1)
            {
                NextCert = Chain.ChainElements[1].Certificate;  // index 0 is the actual certificate i.e. leafCert in our case                
            }
            Chain.Reset();

            return NextCert;
        }

        /// <summary>
        /// Same lookup as nextCert, except that a self-signed certificate yields null instead of
        /// itself, letting callers treat it as having no issuer.
        /// </summary>
        public static X509Certificate2 nextCertOrNull(X509Certificate2 leafCert)
        {
            if (leafCert.Subject == leafCert.Issuer)
            {
                return null;
            }

            X509Chain Chain = new X509Chain();
            Chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            Chain.Build(leafCert);
            X509Certificate2 NextCert = null;
            if (Chain.ChainElements.Count > 1)
            {
                NextCert = Chain.ChainElements[1].Certificate;  // index 0 is the actual certificate i.e. leafCert in our case                
            }
            Chain.Reset();

            return NextCert;
        }
        /// <summary>
        /// Runs an online CRL check for x509 at the current time, with nextCert supplying the
        /// issuer, so a self-signed certificate is checked against itself. It does nothing if pro
        /// has already failed, and on success it leaves pro.status untouched rather than setting
        /// "ok".
        /// </summary>
        public static void CertVerify(X509Certificate2 x509, ref SignProperties pro)
        {
            if (pro.status == "failed")
            {
                return;
            }

            Org.BouncyCastle.X509.X509Certificate bouncycert = Org.BouncyCastle.Security.DotNetUtilities.FromX509Certificate(x509);
            Org.BouncyCastle.X509.X509Certificate issuer = Org.BouncyCastle.Security.DotNetUtilities.FromX509Certificate(nextCert(x509));

            string crlURL = CertificateUtil.GetCRLURL(bouncycert);
            string ocspURL = CertificateUtil.GetOCSPURL(bouncycert);

            // Creating an instance of the CRL verifier using an OnlineCrlSource
            
            OnlineCrlSource crlSource = new OnlineCrlSource();
            CRLCertificateVerifier crlVerifier = new CRLCertificateVerifier(crlSource);
            CertificateStatus status = crlVerifier.Check(bouncycert, issuer, DateTime.Now);

            // A null CertificateStatus from the verifier is treated as failure, code CR-04.
            if (status == null)
            {
                pro.Error_Message = "CRL Certificate Verifier failed";
                pro.Error_code = "CR-04";
                pro.status = "failed";
            }


        }
        /// <summary>
        /// Checks the signer of an existing signature through OCSP at the signature's own date, not
        /// now: chain[0] is the signer and chain[1], when present, its issuer. Unlike CertVerify,
        /// success sets pro.status to "ok", overwriting any earlier value.
        /// </summary>
        public static void SignCertOCSPVerify(PdfPKCS7 pk, ref SignProperties pro)
        {
            Org.BouncyCastle.X509.X509Certificate[] chain = pk.SignCertificateChain;
            Org.BouncyCastle.X509.X509Certificate mCert = chain[0];
            Org.BouncyCastle.X509.X509Certificate issuer = (chain.Length > 1) ? chain[1] : null;

            IOcspSource ocspSource = new OnlineOcspSource();
            OCSPCertificateVerifier ocspVerifier = new OCSPCertificateVerifier(ocspSource);
            CertificateStatus ocspstatus = ocspVerifier.Check(mCert, issuer, pk.SignDate);

            if (ocspstatus == null)
            {
                pro.Error_Message = "OCSP Certificate Verifier failed";
                pro.Error_code = "CR-04";
                pro.status = "failed";
            }
            else
            {
                pro.status = "ok";
            }




        }
        /// <summary>
        /// Same OCSP check for a certificate object, done at the current time with the issuer taken
        /// from nextCert.
        /// </summary>
        public static void SignCertOCSPVerify(X509Certificate2 x509, ref SignProperties pro)
        {
            Org.BouncyCastle.X509.X509Certificate bouncycert = Org.BouncyCastle.Security.DotNetUtilities.FromX509Certificate(x509);
            Org.BouncyCastle.X509.X509Certificate issuer = Org.BouncyCastle.Security.DotNetUtilities.FromX509Certificate(nextCert(x509));


            IOcspSource ocspSource = new OnlineOcspSource();
            OCSPCertificateVerifier ocspVerifier = new OCSPCertificateVerifier(ocspSource);
            CertificateStatus ocspstatus = ocspVerifier.Check(bouncycert, issuer, DateTime.Now);

            if (ocspstatus == null)
            {
                pro.Error_Message = "OCSP Certificate Verifier failed";
                pro.Error_code = "CR-04";
                pro.status = "failed";
            }
            else
            {
                pro.status = "ok";
            }

        }
        /// <summary>
        /// CRL counterpart of the PdfPKCS7 OCSP check: signer and issuer come from the embedded
        /// chain, and the check uses the signing date.
        /// </summary>
        public static void SignCertCRLVerify(PdfPKCS7 pk, ref SignProperties pro)
        {

            Org.BouncyCastle.X509.X509Certificate[] chain = pk.SignCertificateChain;
            Org.BouncyCastle.X509.X509Certificate mCert = chain[0];
            Org.BouncyCastle.X509.X509Certificate issuer = (chain.Length > 1) ? chain[1] : null;

            OnlineCrlSource crlSource = new OnlineCrlSource();
            CRLCertificateVerifier crlVerifier = new CRLCertificateVerifier(crlSource);
            CertificateStatus status = crlVerifier.Check(mCert, issuer, pk.SignDate);

            if (status == null)
            {
                pro.Error_Message = "CRL Certificate Verifier failed";
                pro.Error_code = "CR-04";
                pro.status = "failed";
            }
            else
            {
                pro.status = "ok";
            }
        }
        /// <summary>
        /// CRL check of a certificate object at the current time; unlike CertVerify it sets "ok" on
        /// success and does not skip when pro has already failed.
        /// </summary>
        public static void SignCertCRLVerify(X509Certificate2 x509, ref SignProperties pro)
        {
            Org.BouncyCastle.X509.X509Certificate bouncycert = Org.BouncyCastle.Security.DotNetUtilities.FromX509Certificate(x509);
            Org.BouncyCastle.X509.X509Certificate issuer = Org.BouncyCastle.Security.DotNetUtilities.FromX509Certificate(nextCert(x509));

            OnlineCrlSource crlSource = new OnlineCrlSource();
            CRLCertificateVerifier crlVerifier = new CRLCertificateVerifier(crlSource);
            CertificateStatus status = crlVerifier.Check(bouncycert, issuer, DateTime.Now);

            if (status == null)
            {
                pro.Error_Message = "CRL Certificate Verifier failed";
                pro.Error_code = "CR-04";
                pro.status = "failed";
            }
            else
            {
                pro.status = "ok";
            }
        }
        /// <summary>
        /// Builds the response by string concatenation, with the timestamp in the ISO 8601
        /// round-trip "O" format including fractional seconds and offset. Only a status of exactly
        /// "ok" yields the data form with file type and SignedData. Any other status, including an
        /// unset one, yields the error form with code and message.
        /// </summary>
        public static string CreateReturnXml(SignProperties pro)
        {
            string returnxml="";
            if (pro.status == "ok")
            {
                returnxml = "<response><command>" + pro.command + "</command>\r\n" +
               "<ts>" + DateTime.Now.ToString("O") + "</ts>\r\n" +
               "<txn>" + pro.txn + "</txn>\r\n" +
               "<status>" + pro.status + "</status>\r\n" +
               "<file>" + "<attribute name='type'>" + pro.Filetype + "</attribute>" + "</file>\r\n" +
               "<data>" + pro.SignedData + "</data>\r\n" +
               "</response>\r\n";

            }
            else
            {
                returnxml = "<response><command>" + pro.command + "</command>\r\n" +
                "<ts>" + DateTime.Now.ToString("O") + "</ts>\r\n" +
                "<txn>" + pro.txn + "</txn>\r\n" +
                "<status>" + pro.status + "</status>\r\n" +
                "<error code='" + pro.Error_code + "'>" + pro.Error_Message + "</error>\r\n" +
                "</response>\r\n";
            }
            return returnxml;
        }

        /// <summary>
        /// The command is trimmed and lower-cased, the file type only lower-cased. The network sign
        /// commands accept pdf, xml, text and textdata, the hash command accepts only pdf, and any
        /// other command accepts every file type; for example "pkinetworksignhash" with "XML"
        /// returns false.
        /// </summary>
        public static bool CheckFileTypeValid(string fileType, string command)
        {
            bool status = true;
            switch (command.Trim().ToLower())
            {
                case "pkinetworksign":
                case "pkinetworkversign":
                    if (fileType.ToLower() != "pdf" && fileType.ToLower() != "xml" && fileType.ToLower() != "text"
                        && fileType.ToLower() != "textdata")
                    { return false; }
                    break;
                case "pkinetworksignhash":
                    if (fileType.ToLower() != "pdf")
                    { return false; }
                    break;
                default:
                    return true;
            }
            return status;
        }
        /// <summary>
        /// Reports whether a TCP connection succeeds to the first address DNS returns for hostname,
        /// on the port from GetPortNO. Any exception raised inside the try, including a port text
        /// Int32.Parse rejects, yields false, and the socket is closed in every case.
        /// </summary>
        public static bool IsServerListening(string hostname)
        {
            var sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            IPAddress IpAddress = System.Net.Dns.GetHostAddresses(hostname)[0];

            try
            {
                sock.Connect(IpAddress, Int32.Parse(GetPortNO()));

                return true;

            }
            catch (SocketException ex)
            {
                return false;
            }
            catch (Exception e)
            {
                return false;
            }
            finally
            {
                sock.Close();
            }
        }
        /// <summary>
        /// Same probe as IsServerListening, but on the port passed in.
        /// </summary>
        public static bool IsServerListeningThisPort(string hostname, int portno)
        {
            var sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            IPAddress IpAddress = System.Net.Dns.GetHostAddresses(hostname)[0];
            try
            {
                sock.Connect(IpAddress,portno);

                return true;

            }
            catch (SocketException ex)
            {
                return false;
            }
            catch (Exception e)
            {
                return false;
            }
            finally
            {
                sock.Close();
            }
        }
        /// <summary>
        /// The port defaults to "1620". A file named app.inf, resolved against the current working
        /// directory, overrides it with its entire text when _Utility.Int accepts that text, and
        /// any read error also falls back to the default.
        /// </summary>
        public static string GetPortNO()
        {
            string portnno="1620";
            try
            {
                if (File.Exists("app.inf"))
                     portnno = File.ReadAllText("app.inf");
                if (!_Utility.Int(portnno))
                {
                    portnno = "1620";
                }
                return portnno;

            }
            catch
            {
                return "1620";
            }
        }
    }
}
