/*
 * Manages certificate-bound license files: it checks whether a certificate's issuer is listed in
 * an encrypted local issuer list, asks a remote service for a license or registration, and stores
 * or validates license files under the "license" folder. A certificate's local license name comes
 * from hashing and encrypting a text summary of its fields, so the same certificate always points
 * to the same file. Public methods report results as "success:..." or "failed:..." strings, as a
 * bool, or by setting error fields on a passed-in SignProperties. Stored license files hold
 * encrypted XML whose "licensesvalidatity" date is compared with today's date.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Linq;
using System.Diagnostics;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Security;
using iTextSharp.text.pdf.security;
using pkiCommand;

namespace CertLicense
{
   /// <summary>
   /// Static helpers do the work; an instance only carries the certificate fields that CertBuyNow
   /// sends to the registration request.
   /// </summary>
   public class Registration
    {
        /// <summary>
        /// Subject CN of the certificate, taken through BouncyCastle and iText.
        /// </summary>
        public string CertName { get; set; }
        public string Certissuername { get; set; }
        /// <summary>
        /// NotBefore and NotAfter are stored as ToLongDateString text, so their wording follows the
        /// current culture.
        /// </summary>
        public string Certissuedate { get; set; }
        public string Certexpirydate { get; set; }
        /// <summary>
        /// Base64 of the certificate's raw DER bytes.
        /// </summary>
        public string data { get; set; }

        /// <summary>
        /// Returns "ok" only when the issuer XML deep-equals one child element of the decrypted
        /// infra.xml; otherwise it returns "false", including when the file is missing or the
        /// argument is empty.
        /// </summary>
        public static string CheckInfraIssuerXml(string CertIssuerDetail)
        {
            string filepath = "infra.xml";
            if (File.Exists(filepath))
            {
                string datastr = File.ReadAllText(filepath);
                // The file is decrypted first, and the result is then Base64-decoded to UTF-8 XML;
                // the two steps must stay in this order.
                datastr = API.Utility._Security.DecryptString(datastr);
                byte[] databyte = Convert.FromBase64String(datastr);
                string xmsg = System.Text.Encoding.UTF8.GetString(databyte);

                if (CertIssuerDetail != "")
                {
                    XElement xeCertissuer = XElement.Parse(CertIssuerDetail);
                    XElement xeInfraIssuer = XElement.Parse(xmsg);
                    foreach (XElement xe in xeInfraIssuer.Elements())
                    {
                        // DeepEquals compares element names, attributes and child content, so the
                        // issuer XML must match a registered entry in every field, including the
                        // crl URL.
                        if (XNode.DeepEquals(xeCertissuer, xe))
                        {
                            return "ok";
                        }
                    }
                }
            }
            return "false";
        }


        /// <summary>
        /// Returns "success:Available" when the certificate's license file already exists, and
        /// otherwise the result of the server lookup; an exception leaves the empty string.
        /// </summary>
        public static string sysn(X509Certificate2 cert)
        {
            string status = "";
            try
            {
                bool flag = CheckLicenseAvailable(cert);
                if (flag)
                {
                    status = "success:Available";
                }
                else
                {
                    status = LicenseAvailableOnServer(cert);
                }
            }
            catch (Exception ex)
            {
            }
            return status;
        }

        /// <summary>
        /// Runs only for registered issuers: it requests the licenses for the certificate's key,
        /// saves any returned license file, and checks that file's validity date.
        /// </summary>
        public static string LicenseAvailableOnServer(X509Certificate2 cert)
        {
            string status = "";
            try
            {
                string CertIssuerDetails = CertLicense.Registration.GetIssuerDetail(cert);
                string checkflag = Registration.CheckInfraIssuerXml(CertIssuerDetails);
                if (checkflag == "ok")
                {
                    string licensekey = Licensekey(cert);
                    string requestxml = RequestXml.GetXml_GetLicenses(licensekey, "");
                    // The raw response is kept in status, so a success reply that carries no
                    // license element, or a failed save, returns the response text itself.
                    status = _a._LoginApi._Service.PostXml(requestxml);

                    XElement root = XElement.Parse(status);
                    if (root.Element("success") != null)
                    {
                        if (root.Descendants("license").Count() > 0)
                        {
                            // Only the first license element and the first rowdata element are
                            // used when the reply holds several.
                            string lickey = root.Descendants("license").Attributes("key").First().Value;
                            string rowdata = root.Descendants("rowdata").First().Value;
                            bool insertstatus = Savelicense(lickey, rowdata);
                            if (insertstatus)
                            {
                                // The saved file is named from the server's key plus ".lic", not
                                // from Licensekey, so this check reads the file that was just
                                // written.
                                bool checkstatus = CheckValidity_of_licence(lickey + ".lic");
                                if (checkstatus)
                                {
                                    status = "success:License file saved";
                                }
                                else
                                {
                                    status = "failed:license validity expired";
                                }
                            }
                        }
                    }
                    else if (root.Element("error") != null)
                    {
                        status = "failed:" + root.Descendants("error").First().Value;
                    }
                }
                else
                {
                    status= "failed:This Certificate Issuer Not Registrar";
                }
            }
            catch (Exception ex)
            {
                return "failed:" + ex.Message;
            }
            return status;
        }

        /// <summary>
        /// A trial signature comes first to prove that the private key can be used; registration is
        /// sent only if that succeeds and the issuer is registered.
        /// </summary>
        public static string CertBuyNow(X509Certificate2 cert)
        {
            string status = "";
            try
            {
                status = Signtextdata(cert);
                if (status.StartsWith("failed:"))
                {
                    return status;
                }
                string CertIssuerDetails = CertLicense.Registration.GetIssuerDetail(cert);
                string checkflag = Registration.CheckInfraIssuerXml(CertIssuerDetails);
                if (checkflag == "ok")
                {
                    Org.BouncyCastle.X509.X509Certificate bCert = Org.BouncyCastle.Security.DotNetUtilities.FromX509Certificate(cert);
                    Registration refobj = new Registration();
                    // CN is taken from the subject and issuer names of the BouncyCastle copy of
                    // the certificate; a missing CN gives whatever GetField returns.
                    refobj.CertName = CertificateInfo.GetSubjectFields(bCert).GetField("CN");
                    refobj.Certissuername = CertificateInfo.GetIssuerFields(bCert).GetField("CN");
                    refobj.Certissuedate = cert.NotBefore.ToLongDateString();
                    refobj.Certexpirydate = cert.NotAfter.ToLongDateString();
                    refobj.data = Convert.ToBase64String(cert.RawData);
                    string requestxml = RequestXml.GetXml_Registration(refobj);
                    status = _a._LoginApi._Service.PostXml(requestxml);
                    // The reply is turned into a status string, which may open a URL or save a
                    // license file.
                    status = GetResponce_CertBuyNow(status);
                    return status;
                }
                else
                {
                    return "failed:This Certificate Issuer Not Registrar";
                }
            }
            catch (Exception ex)
            {
                return "failed:" + ex.Message;
            }
          
        }


        /// <summary>
        /// Writes the Base64-decoded rowdata to license/&lt;key&gt;.lic and returns false on any
        /// exception, such as bad Base64.
        /// </summary>
        private static bool Savelicense(string key, string rowdata)
        {
            try
            {
                // baseDir ends in a separator, so the prefix test below also rejects sibling
                // folders like "license2".
                string baseDir = Path.GetFullPath("license").TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string filepath = Path.GetFullPath(Path.Combine("license", key + ".lic"));
                // A key such as "../x" resolves outside the license folder and returns false
                // before anything is written.
                if (!filepath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
                    return false;
                if (!Directory.Exists("license"))
                    Directory.CreateDirectory("license");
                File.WriteAllBytes(filepath, Convert.FromBase64String(rowdata));
                return true;
            }
            catch (Exception EX)
            {
            }
            return false;
        }

        /// <summary>
        /// Interprets the registration reply: a url element is opened, a license element is saved,
        /// and an error element becomes "failed:&lt;text&gt;".
        /// </summary>
        private static string GetResponce_CertBuyNow(string resp)
        {
            string status = "";
            try
            {
                XElement root = XElement.Parse(resp);
                if (root.Element("success") != null)
                {
                    if (root.Descendants("url").Count() > 0)
                    {
                        // Process.Start is handed the URL text and the status stays empty.
                        Process.Start(root.Descendants("url").First().Value);
                    }
                    else if (root.Descendants("license").Count() > 0)
                    {
                        string lickey = root.Descendants("license").Attributes("key").First().Value;
                        string rowdata = root.Descendants("rowdata").First().Value;
                        bool insertstatus = Savelicense(lickey, rowdata);
                        if (insertstatus)
                        {
                            status = "failed:license validity expired";
                        }
                    }
                }
                else if (root.Element("error") != null)
                {
                    // Only the first error element's text is reported.
                    return "failed:" + root.Descendants("error").First().Value;
                }
            }
            catch (Exception ex)
            {
                return "failed:" + ex.Message;
            }
            return status;
        }

        /// <summary>
        /// Licensekey already ends in ".lic", so this tests the path
        /// license/&lt;encrypted-hash&gt;.lic relative to the working directory.
        /// </summary>
        public static bool CheckLicenseAvailable(X509Certificate2 cert)
        {
            string filelickey = Licensekey(cert);
            if (File.Exists("license/" + filelickey))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// The key is built in three steps: the certificate field summary is hashed, the hash is
        /// encrypted, and special characters are removed before ".lic" is added. Any change to
        /// GetlicXml or these steps gives every certificate a new name, and existing license files
        /// are no longer found.
        /// </summary>
        public static string Licensekey(X509Certificate2 cert)
        {
            string xtr = GetlicXml(cert);
            string mhash = _Utility.ComputeHash(xtr);
            string finalkey = _Utility.RemoveSpecialCharacters(API.Utility._Security.EncryptString(mhash)) + ".lic";
            return finalkey;
        }

        /// <summary>
        /// Fills pro with ER-02 only when the file is missing; if the file exists, the overload
        /// below decides, and pro is left alone when that overload finds no problem.
        /// </summary>
        public static void CheckLicenseValidatity(X509Certificate2 cert, string appid, ref pkiCommand.SignProperties pro)
        {
            string licensekey = Licensekey(cert);
            if (File.Exists("license/" + licensekey))
            {
                CheckValidity_of_licence(licensekey, appid, ref pro);
            }
            else
            {
                pro.Error_Message = "Certificate licence file not found";
                pro.Error_code = "ER-02";
                pro.status = "failed";
            }
        }

        /// <summary>
        /// Returns true only when the decrypted license XML holds a licensesvalidatity date that is
        /// not before today; a missing file, failed decryption or missing element all give false.
        /// </summary>
        public static bool CheckValidity_of_licence(string lickey)
        {
            try
            {

                string filepath = "license/" + lickey;
                if (File.Exists(filepath))
                {
                    string xmlstr = File.ReadAllText(filepath);
                    // Unlike rowdata, the stored file holds the encrypted text directly, because
                    // Savelicense already decoded the Base64.
                    xmlstr = API.Utility._Security.DecryptString(xmlstr);
                    XElement root = XElement.Parse(xmlstr);
                    string data = root.Element("licensesvalidatity").Value;

                    if (CompareDate(data))
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }

            }
            catch (Exception ex)
            {

            }
            return false;
        }

        /// <summary>
        /// Marks pro as failed with ER-02 when the license has expired, or when an appid element
        /// exists and differs from appid after trimming and lower-casing. A license without appid
        /// passes for any application. Exceptions are swallowed and leave pro unchanged.
        /// </summary>
        public static void CheckValidity_of_licence(string lickey, string appid, ref pkiCommand.SignProperties pro)
        {
            try
            {

                string filepath = "license/" + lickey;
                if (File.Exists(filepath))
                {
                    string xmlstr = File.ReadAllText(filepath);
                    xmlstr = API.Utility._Security.DecryptString(xmlstr);
                    XElement root = XElement.Parse(xmlstr);
                    string data = root.Element("licensesvalidatity").Value;

                    if (CompareDate(data) == false)
                    {
                        pro.Error_Message = "Certificate licence expired";
                        pro.Error_code = "ER-02";
                        pro.status = "failed";
                    }
                    else
                    {
                        if (root.Descendants("appid").Count() > 0)
                        {
                            string Aid = root.Element("appid").Value;
                            if (Aid.Trim().ToLower() != appid.Trim().ToLower())
                            {
                                pro.Error_Message = " Application Id not found in certificate licence";
                                pro.Error_code = "ER-02";
                                pro.status = "failed";
                            }
                        }
                    }



                }

            }
            catch (Exception ex)
            {

            }
        }

        /// <summary>
        /// Checks a license that is still in transport form: the Base64 is decoded to UTF-8 text,
        /// which is then decrypted and parsed. An empty string or any failure gives false.
        /// </summary>
        public static bool CheckValidity_of_licenceRowdata(string Rowdata)
        {
            try
            {
                if (Rowdata != "")
                {
                    byte[] abc = Convert.FromBase64String(Rowdata);
                    string xmlstr = System.Text.Encoding.UTF8.GetString(abc);
                    xmlstr = API.Utility._Security.DecryptString(xmlstr);
                    XElement root = XElement.Parse(xmlstr);
                    string data = root.Element("licensesvalidatity").Value;

                    if (CompareDate(data))
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {

            }
            return false;
        }

        /// <summary>
        /// True when the date is today or later, compared by year, then month, then day, so the
        /// time of day is ignored. For example, on the 10th of a month, a date of the 10th of that
        /// month passes and the 9th does not.
        /// </summary>
        static bool CompareDate(string strDateTime)
        {
            try
            {
                string[] DateFormats =
            {
            "dd/MM/yyyy",
            "dd-MMM-yyyy",
            "yyyy-MM-dd",
            "dd-MM-yyyy",
            "M/d/yyyy",
            "dd MMM yyyy"
        };


                // ParseExact accepts only the listed patterns, and with the invariant culture "/"
                // is a literal slash. The result is written back as MM/dd/yyyy and read again with
                // Convert.ToDateTime under the current culture.
                string x1 = DateTime.ParseExact(strDateTime, DateFormats, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None).ToString("MM/dd/yyyy");
                DateTime targetDate = Convert.ToDateTime(x1);

                if (targetDate.Year > DateTime.Now.Year)
                {
                    return true;
                }
                else if (targetDate.Year == DateTime.Now.Year)
                {
                    if (targetDate.Month > DateTime.Now.Month)
                    {
                        return true;
                    }
                    else if (targetDate.Month == DateTime.Now.Month)
                    {
                        if (targetDate.Day >= DateTime.Now.Day)
                        {
                            return true;
                        }
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                // The fallback swaps the first two slash-separated parts and parses again with the
                // current culture. A string with fewer than two slashes throws from here, and the
                // callers' catch blocks turn that into false or an unchanged pro.
                var dd = strDateTime.Split('/');
                string newstr = dd[1] + "/" + dd[0] + "/" + dd[2];
                DateTime targetDate = Convert.ToDateTime(newstr);

                if (targetDate.Year > DateTime.Now.Year)
                {
                    return true;
                }
                else if (targetDate.Year == DateTime.Now.Year)
                {
                    if (targetDate.Month > DateTime.Now.Month)
                    {
                        return true;
                    }
                    else if (targetDate.Month == DateTime.Now.Month)
                    {
                        if (targetDate.Day >= DateTime.Now.Day)
                        {
                            return true;
                        }
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Builds the text that identifies a certificate:
        /// "Subject:...,Issuer:...,NotBefore:...,NotAfter:...,SerialNumber:...,Thumbprint:..." with
        /// comma separators. Licensekey hashes this exact string, so the field order and formatting
        /// must stay stable.
        /// </summary>
        public static string GetlicXml(X509Certificate2 cert)
        {
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            builder.Append("Subject:" + cert.Subject + ",");
            builder.Append("Issuer:" + cert.Issuer + ",");
            builder.Append("NotBefore:" + _Utility.GetDateFormat(cert.NotBefore) + ",");
            builder.Append("NotAfter:" + _Utility.GetDateFormat(cert.NotAfter) + ",");
            builder.Append("SerialNumber:" + cert.SerialNumber + ",");
            builder.Append("Thumbprint:" + cert.Thumbprint);
            return builder.ToString();
        }

        /// <summary>
        /// Builds the issuer XML that CheckInfraIssuerXml compares: issuer CN, O, OU, E and C, plus
        /// the certificate's CRL URL, in that fixed order. A null certificate yields "".
        /// </summary>
        public static string GetIssuerDetail(X509Certificate2 cert)
        {
            string xml = "";
            if (cert != null)
            {
                    Org.BouncyCastle.X509.X509Certificate bCert = Org.BouncyCastle.Security.DotNetUtilities.FromX509Certificate(cert);
                    string crlurl = iTextSharp.text.pdf.security.CertificateUtil.GetCRLURL(bCert);
                    string issuer_cnname = CertificateInfo.GetIssuerFields(bCert).GetField("CN");
                    string issuer_oname = CertificateInfo.GetIssuerFields(bCert).GetField("O");
                    string issuer_ouname = CertificateInfo.GetIssuerFields(bCert).GetField("OU");
                    string issuer_ename = CertificateInfo.GetIssuerFields(bCert).GetField("E");
                    string issuer_cname = CertificateInfo.GetIssuerFields(bCert).GetField("C");
                    xml = "<issuer>";
                    // Values are concatenated without XML escaping. A field containing "&" or "<"
                    // produces text that XElement.Parse rejects, and the exception is caught by
                    // the caller.
                    xml += "<attribute name='CN'>" + issuer_cnname + "</attribute>";
                    xml += "<attribute name='O'>" + issuer_oname + "</attribute>";
                    xml += "<attribute name='OU'>" + issuer_ouname + "</attribute>";
                    xml += "<attribute name='E'>" + issuer_ename + "</attribute>";
                    xml += "<attribute name='C'>" + issuer_cname + "</attribute>";
                    xml += "<attribute name='crl'>" + crlurl + "</attribute>";
                    xml += "</issuer>";
            }
            return xml;
        }

        /// <summary>
        /// Appends one issuer block for each certificate in the chain that has a next certificate,
        /// then recurses on that next certificate; recursion ends when nextCertOrNull returns null.
        /// The caller owns xml and must seed it.
        /// </summary>
        public static void GetIssuerChainDetail(X509Certificate2 cert,ref  string xml)
        {
            if (cert != null)
            {
                X509Certificate2 certroot = pkiCommand.pkisupport.nextCertOrNull(cert);
                if (certroot == null)
                    return;

                Org.BouncyCastle.X509.X509Certificate bCert = Org.BouncyCastle.Security.DotNetUtilities.FromX509Certificate(cert);
                // The crl value comes from the current certificate, while the name fields below
                // come from the subject of the next certificate.
                string crlurl = iTextSharp.text.pdf.security.CertificateUtil.GetCRLURL(bCert);

                Org.BouncyCastle.X509.X509Certificate bCert1 = Org.BouncyCastle.Security.DotNetUtilities.FromX509Certificate(certroot);
                string CN = iTextSharp.text.pdf.security.CertificateInfo.GetSubjectFields(bCert1).GetField("CN");
                string O = iTextSharp.text.pdf.security.CertificateInfo.GetSubjectFields(bCert1).GetField("O");
                string OU = iTextSharp.text.pdf.security.CertificateInfo.GetSubjectFields(bCert1).GetField("OU");
                string E = iTextSharp.text.pdf.security.CertificateInfo.GetSubjectFields(bCert1).GetField("E");
                string C = iTextSharp.text.pdf.security.CertificateInfo.GetSubjectFields(bCert1).GetField("C");
                

                xml = xml + "<issuer>";
                xml = xml + "<attribute name='CN'>" + CN + "</attribute>";
                xml = xml + "<attribute name='O'>" + O + "</attribute>";
                xml = xml + "<attribute name='OU'>" + OU + "</attribute>";
                xml = xml + "<attribute name='E'>" + E + "</attribute>";
                xml = xml + "<attribute name='C'>" + C + "</attribute>";
                xml = xml + "<attribute name='crl'>" + crlurl + "</attribute>";
                xml = xml + "</issuer>";


                GetIssuerChainDetail(certroot, ref xml);
            }
        }


        /// <summary>
        /// Signs the SHA-1 hash of the current file time as UTF-16 text and discards the signature;
        /// success only shows that the private key can sign.
        /// </summary>
        static string Signtextdata(X509Certificate2 x509)
        {
            try
            {
                String sData = DateTime.Now.ToFileTime().ToString();

                // A null key casts to null and is reported below; a key that is not
                // RSACryptoServiceProvider throws InvalidCastException, which becomes
                // "failed:<message>".
                RSACryptoServiceProvider rsaKey = (RSACryptoServiceProvider)x509.PrivateKey;
                if (rsaKey == null)
                {
                    return "failed:PrivateKey not found!";
                }

                SHA1Managed sha1 = new SHA1Managed();
                System.Text.UnicodeEncoding ByteConverter = new System.Text.UnicodeEncoding();
                byte[] dataa = ByteConverter.GetBytes(sData);

                byte[] hashValue = sha1.ComputeHash(dataa);

                byte[] signedHashValue = rsaKey.SignHash(hashValue, CryptoConfig.MapNameToOID("SHA1"));

                return "success:ok"; ;
            }
            catch (Exception ex)
            {
                // An exception whose message contains "An internal error occurred." is reported as
                // a cancellation instead of its raw text.
                if (ex.Message.Contains("An internal error occurred."))
                {
                    return "failed:Operation Cancelled";
                }
                return "failed:" + ex.Message;
            }
        }

    }
}
