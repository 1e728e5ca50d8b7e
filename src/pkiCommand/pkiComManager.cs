/*
 * Checks digital signatures in base64-encoded PDF, XML or plain-text payloads, and describes a
 * single certificate, reporting every outcome through one shared SignProperties object. Verify
 * picks a private verifier from Filetype. Each verifier decodes pro.data, builds an XML-like
 * string of signer attributes, base64-encodes it into SignedData, and sets status to "ok"; on
 * failure it fills Error_Message, Error_code and status "failed" instead. pkinetworkcertext does
 * the same for one certificate obtained through pkisupport. verifyCRL_OCSP runs revocation checks
 * through pkisupport and reads their outcome from pro.status, so callers assign their own final
 * status only after it returns.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Xml;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography.Pkcs;
using iTextSharp.text;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.security;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Security;

namespace pkiCommand
{
    /// <summary>
    /// Request/response bag passed by ref through every verifier: Filetype and data (base64
    /// payload) are the inputs read here, while SignedData, status, Error_Message and Error_code
    /// carry the result back.
    /// </summary>
    public class SignProperties
    {
        private string _Error_Message;
        public string Error_Message
        {
            get { return _Error_Message; }
            set { _Error_Message = value; }
        }

        private string _Error_code;
        public string Error_code
        {
            get { return _Error_code; }
            set { _Error_code = value; }
        }

        private string _command;
        public string command
        {
            get { return _command; }
            set { _command = value; }
        }

        private string _ts;
        public string ts
        {
            get { return _ts; }
            set { _ts = value; }
        }
        private string _txn;
        public string txn
        {
            get { return _txn; }
            set { _txn = value; }
        }
        private string _data;
        public string data
        {
            get { return _data; }
            set { _data = value; }
        }
        private string _status;
        public string status
        {
            get { return _status; }
            set { _status = value; }
        }

        private certificate_attribute _CertDetail;

        public certificate_attribute CertDetail
        {
            get { return _CertDetail; }
            set { _CertDetail = value; }
        }

        private string _Filetype;
        public string Filetype
        {
            get { return _Filetype; }
            set { _Filetype = value; }
        }
        private pdfSignDetail _pdfdetail;

        public pdfSignDetail pdfdetail
        {
            get { return _pdfdetail; }
            set { _pdfdetail = value; }
        }
        private string _SignedData;

        public string SignedData
        {
            get { return _SignedData; }
            set { _SignedData = value; }
        }

        private string _CertName;

        public string CertName
        {
            get { return _CertName; }
            set { _CertName = value; }
        }

        private string _Certissuername;

        public string Certissuername
        {
            get { return _Certissuername; }
            set { _Certissuername = value; }
        }

        private string _Certexpirydate;

        public string Certexpirydate
        {
            get { return _Certexpirydate; }
            set { _Certexpirydate = value; }
        }

        private string _Certissuedate;

        public string Certissuedate
        {
            get { return _Certissuedate; }
            set { _Certissuedate = value; }
        }
        private string _X509IncludeOption;
        public string X509IncludeOption
        {
            get { return _X509IncludeOption; }
            set { _X509IncludeOption = value; }
        }
        private X509Certificate2 _Cert;
        public X509Certificate2 Cert
        {
            get { return _Cert; }
            set { _Cert = value; }
        }
        private string _devicemodel;

        public string devicemodel
        {
            get { return _devicemodel; }
            set { _devicemodel = value; }
        }
        private string _devicesn;

        public string devicesn
        {
            get { return _devicesn; }
            set { _devicesn = value; }
        }
    }
    /// <summary>
    /// Plain string holder; none of its properties is assigned by the verification methods below.
    /// </summary>
    public class certificate_attribute
    {
        private string _CN;

        public string CN
        {
            get { return _CN; }
            set { _CN = value; }
        }
        private string _O;

        public string O
        {
            get { return _O; }
            set { _O = value; }
        }
        private string _OU;

        public string OU
        {
            get { return _OU; }
            set { _OU = value; }
        }
        private string _T;

        public string T
        {
            get { return _T; }
            set { _T = value; }
        }
        private string _E;

        public string E
        {
            get { return _E; }
            set { _E = value; }
        }
        private string _SN;

        public string SN
        {
            get { return _SN; }
            set { _SN = value; }
        }
        private string _CA;

        public string CA
        {
            get { return _CA; }
            set { _CA = value; }
        }
        private string _TC;

        public string TC
        {
            get { return _TC; }
            set { _TC = value; }
        }
        private string _AP;

        public string AP
        {
            get { return _AP; }
            set { _AP = value; }
        }
    }
    /// <summary>
    /// Page number plus two coordinate pairs, one for position and one for size; the verifiers
    /// below do not read it.
    /// </summary>
    public class pdfSignDetail
    {
        private int _page;

        public int page
        {
            get { return _page; }
            set { _page = value; }
        }

        private coordinate _cood;

        public coordinate cood
        {
            get { return _cood; }
            set { _cood = value; }
        }
        private coordinate _size;

        public coordinate size
        {
            get { return _size; }
            set { _size = value; }
        }
    }
    /// <summary>
    /// Integer x/y pair, reused by pdfSignDetail for both position and size.
    /// </summary>
    public class coordinate
    {
        private int _x;

        public int x
        {
            get { return _x; }
            set { _x = value; }
        }
        private int _y;

        public int y
        {
            get { return _y; }
            set { _y = value; }
        }
    }
    public class SignVerify
    {

        /// <summary>
        /// Filetype is lowered before matching, so "PDF" and "Pdf" both reach VerifyPdf. The return
        /// value comes from status after dispatch: 0 unless the chosen branch left status "failed".
        /// A null Filetype throws on ToLower and ends in the catch below.
        /// </summary>
        public static int Verify(ref SignProperties pro)
        {
            try
            {
                switch (pro.Filetype.ToLower())
                {
                    case "pdf":
                        VerifyPdf(ref pro);
                        break;
                    case "xml":
                        VerifyXml(ref pro);
                        break;
                    case "text":
                        VerifyText(ref pro);
                        break;                 
                    // An unknown type is reported as PE-03, and the status check at the end then
                    // returns -1.
                    default:
                        pro.Error_Message = "Invalid file type value";
                        pro.Error_code = "PE-03";
                        pro.status = "failed";
                        break;
                }
            }
            catch (Exception ex)
            {
                // Each verifier catches its own exceptions, so this path mainly covers a null
                // Filetype; Error_code is left empty here.
                pro.Error_Message = ex.Message;
                pro.Error_code = "";
                pro.status = "failed";
                return -1;
            }
            return pro.status == "failed" ? -1 : 0;
        }
        /// <summary>
        /// Verifies every signature field found in the decoded PDF with iText's PdfPKCS7 and lists
        /// the signer certificate of each one. Success here means the check ran, not that the
        /// signature is valid: status becomes "ok" even when CertVerify is False.
        /// </summary>
        private static void VerifyPdf(ref SignProperties pro)
        {
            try
            {
                // Invalid base64 or an unreadable PDF throws here and ends in this method's catch.
                PdfReader reader = new PdfReader(Convert.FromBase64String(pro.data));
                AcroFields fields = reader.AcroFields;
                List<string> names = fields.GetSignatureNames();
                string value = "";
                if (names.Count > 0)
                {
                    value = "<Signature>";
                    for (int i = 0; i < names.Count; i++)
                    {
                        String name = names[i];
                        PdfPKCS7 pkcs7 = fields.VerifySignature(name);
                        // GetField yields null when the subject has no such field;
                        // SecurityElement.Escape(null) returns null, and concatenating null adds
                        // nothing, so the attribute is written empty.
                        string subject = CertificateInfo.GetSubjectFields(pkcs7.SigningCertificate).GetField("CN");
                        string subjectou = CertificateInfo.GetSubjectFields(pkcs7.SigningCertificate).GetField("OU");
                        string subjecto = CertificateInfo.GetSubjectFields(pkcs7.SigningCertificate).GetField("O");
                        string subjecte = CertificateInfo.GetSubjectFields(pkcs7.SigningCertificate).GetField("E");
                        string issuer = CertificateInfo.GetIssuerFields(pkcs7.SigningCertificate).GetField("CN");
                        string serialnumber = pkcs7.SigningCertificate.SerialNumber.ToString();
                        // DateTime.ToString uses the current culture, so the date format in the
                        // output depends on the machine's settings.
                        string validfrom = pkcs7.SigningCertificate.NotBefore.ToString();
                        string validto = pkcs7.SigningCertificate.NotAfter.ToString();
                        // The BouncyCastle certificate is re-created from its DER encoding because
                        // the revocation helper takes an X509Certificate2.
                        X509Certificate2 cert = new X509Certificate2(pkcs7.SigningCertificate.GetEncoded());
                        // This call can change pro.status; the "ok" assigned after the loop
                        // overwrites whatever it leaves.
                        string CRLOCSPverify = verifyCRL_OCSP(cert, pro);
                        value += "<certificate>";
                        // pkcs7.Verify() checks the signed digest against the signer's public key;
                        // its bool is written as True or False.
                        value += "<attribute name='CN' >" + SecurityElement.Escape(subject) + "</attribute>"
                                + "<attribute name='O'>" + SecurityElement.Escape(subjecto) + "</attribute>"
                                + "<attribute name='OU' >" + SecurityElement.Escape(subjectou) + "</attribute>"
                                + "<attribute name='E' >" + SecurityElement.Escape(subjecte) + "</attribute>"
                                + "<attribute name='CA' >" + SecurityElement.Escape(issuer) + "</attribute>"
                                + "<attribute name='SN' >" + serialnumber + "</attribute>"
                                + "<attribute name='Valid Date' >" + validfrom + "</attribute>"
                                + "<attribute name='Expiry Date' >" + validto + "</attribute>"
                                + "<attribute name='CertVerify' >" + pkcs7.Verify() + "</attribute>";


                        // The helper returns "Name:text", e.g. "CRLVerify:CRl Verify is valid",
                        // which splits into exactly two parts and becomes an attribute named
                        // CRLVerify. An empty result, or text with an extra colon, adds nothing.
                        if (CRLOCSPverify != "" && CRLOCSPverify.Split(':').Length == 2)
                            value += "<attribute name='" + CRLOCSPverify.Split(':')[0] + "' >" + CRLOCSPverify.Split(':')[1] + "</attribute>";

                        value += "</certificate>";
                    }
                    value += "</Signature>";
                    // Encoding.Default depends on the platform (the ANSI code page on .NET
                    // Framework, UTF-8 on .NET Core), so non-ASCII names may encode differently
                    // between runtimes.
                    pro.SignedData = Convert.ToBase64String(System.Text.Encoding.Default.GetBytes(value));
                    pro.status = "ok";
                }
                else
                {
                    // A PDF with zero signature fields is treated as a failure, so Verify returns
                    // -1.
                    pro.Error_Message = "Signature not found";
                    pro.Error_code = "OT-13";
                    pro.status = "failed";
                }
            }
            catch (Exception ex)
            {
                // Any decoding or verification exception lands here; the status "failed" makes
                // Verify return -1.
                pro.Error_Message = ex.Message;
                pro.Error_code = "Error in pdf Signing Verify";
                pro.status = "failed";
            }
        }
        /// <summary>
        /// Verifies each XML signature against each certificate embedded in the document and lists
        /// the certificate fields with the results.
        /// </summary>
        private static void VerifyXml(ref SignProperties pro)
        {
            try
            {
                System.Xml.XmlDocument dom = new System.Xml.XmlDocument();
                // With no resolver, external DTDs and entities are not fetched while loading.
                dom.XmlResolver = null;
                // Whitespace must survive loading exactly as signed; otherwise canonicalized
                // digests change and CheckSignature reports false.
                dom.PreserveWhitespace = true;
                System.IO.MemoryStream memoryStream = new MemoryStream(Convert.FromBase64String(pro.data));
                dom.Load(memoryStream);
                SignedXml signedXml1 = new SignedXml(dom);
                // GetElementsByTagName matches the qualified name, so prefixed elements such as
                // ds:Signature or ds:X509Certificate are not found by these two lookups.
                XmlNodeList nodeList1 = dom.GetElementsByTagName("Signature");
                XmlNodeList nodeList = dom.GetElementsByTagName("X509Certificate");
                string value = "";
                // Whether the document counts as signed is decided by the number of embedded
                // certificates, not by the number of Signature elements.
                if (nodeList.Count > 0)
                {
                    value = "<Signature>";
                    // Each certificate is tried against every Signature element, so 2 certificates
                    // and 2 signatures give 2 certificate blocks with 2 SignatureVerify attributes
                    // each.
                    for (int k = 0; k < nodeList.Count; k++)
                    {
                        // InnerText must be base64 DER; anything else throws and is reported
                        // through the catch.
                        X509Certificate2 signerCertificate = new X509Certificate2(Convert.FromBase64String(nodeList[k].InnerText));
                        Org.BouncyCastle.X509.X509Certificate cert = Org.BouncyCastle.Security.DotNetUtilities.FromX509Certificate(signerCertificate);
                        string subject = CertificateInfo.GetSubjectFields(cert).GetField("CN");
                        string subjectou = CertificateInfo.GetSubjectFields(cert).GetField("OU");
                        string subjecto = CertificateInfo.GetSubjectFields(cert).GetField("O");
                        string subjecte = CertificateInfo.GetSubjectFields(cert).GetField("E");
                        string issuer = CertificateInfo.GetIssuerFields(cert).GetField("CN");
                        string serialnumber = cert.SerialNumber.ToString();
                        string validfrom = signerCertificate.NotBefore.ToString();
                        string validto = signerCertificate.NotAfter.ToString();
                        string CRLOCSPverify = verifyCRL_OCSP(signerCertificate, pro);
                        value += "<certificate>";
                        value += "<attribute name='CN' >" + SecurityElement.Escape(subject) + "</attribute>"
                                + "<attribute name='O'>" + SecurityElement.Escape(subjecto) + "</attribute>"
                                + "<attribute name='OU' >" + SecurityElement.Escape(subjectou) + "</attribute>"
                                + "<attribute name='E' >" + SecurityElement.Escape(subjecte) + "</attribute>"
                                + "<attribute name='CA' >" + SecurityElement.Escape(issuer) + "</attribute>"
                                + "<attribute name='SN' >" + serialnumber + "</attribute>"
                                + "<attribute name='Valid Date' >" + validfrom + "</attribute>"
                                + "<attribute name='Expiry Date' >" + validto + "</attribute>";
                        if (CRLOCSPverify != "" && CRLOCSPverify.Split(':').Length == 2)
                            value += "<attribute name='" + CRLOCSPverify.Split(':')[0] + "' >" + CRLOCSPverify.Split(':')[1] + "</attribute>";
                        foreach (XmlElement nodeSignature in nodeList1)
                        {
                            // The same SignedXml instance is reused; each LoadXml replaces the
                            // signature loaded in the previous pass.
                            signedXml1.LoadXml(nodeSignature);
                            // With verifySignatureOnly set to true, only the signature math
                            // against this certificate's key is checked; the certificate chain and
                            // validity period are not.
                            value += "<attribute name='SignatureVerify' >" + signedXml1.CheckSignature(signerCertificate, true) + "</attribute>";
                        }
                        value += "</certificate>";
                    }
                    value += "</Signature>";
                    pro.SignedData = Convert.ToBase64String(System.Text.Encoding.Default.GetBytes(value));
                    pro.status = "ok";
                }
                else
                {
                    pro.Error_Message = "Signature not found";
                    pro.Error_code = "OT-13";
                    pro.status = "failed";
                }
            }
            catch (Exception ex)
            {
                pro.Error_Message = ex.Message;
                pro.Error_code = "Error in xml Signing Verify";
                pro.status = "failed";
            }
        }
        /// <summary>
        /// Expects UTF-8 text holding the signed content, then a "--BEGIN PKCS7--" line, a base64
        /// detached PKCS#7 signature, and a "--END PKCS7--" line.
        /// </summary>
        private static void VerifyText(ref SignProperties pro)
        {
            try
            {
                string VT = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(pro.data));
                // 15 is the length of "--BEGIN PKCS7--", so StartIndex points just past the
                // marker. If the marker is missing, IndexOf gives -1 and StartIndex becomes 14;
                // the testdata Substring then gets length -1 and throws, unless an earlier call
                // already has, and the catch reports it.
                int StartIndex = VT.IndexOf("--BEGIN PKCS7--") + 15;
                int EndIndex = VT.IndexOf("--END PKCS7--", StartIndex);
                string pkcslsig = VT.Substring(StartIndex, EndIndex - StartIndex).Replace("\r\n", "");
                // The content is everything before the begin marker, trimmed, so leading and
                // trailing whitespace is not part of what gets verified.
                string testdata = VT.Substring(0, StartIndex - 15).Trim();
                if (string.IsNullOrEmpty(testdata))
                {
                    pro.Error_Message = "test data not found";
                    pro.Error_code = "Error in Verify pkcs7";
                    pro.status = "failed";
                    return;
                }
                Byte[] sigbyte = Convert.FromBase64String(pkcslsig);
                if (sigbyte == null)
                {
                    pro.Error_Message = "pkcs7 signature not found";
                    pro.Error_code = "Error in Verify pkcs7";
                    pro.status = "failed";
                    return;
                }
                // The content is turned into UTF-16LE bytes, so the signature verifies only if it
                // was made over the UTF-16 bytes of the same trimmed text; a signature over UTF-8
                // bytes reports false.
                UnicodeEncoding u = new UnicodeEncoding();
                Byte[] byDetachedMessage = u.GetBytes(testdata);
                // The PKCS#7 signedData content type identifier, used to wrap the content.
                Oid oid = new Oid("1.2.840.113549.1.7.2");
                ContentInfo conInfo = new ContentInfo(oid, byDetachedMessage);
                // detached is true because the signature does not carry the content; Decode pairs
                // the supplied content with the decoded signature.
                SignedCms cms = new SignedCms(conInfo, true);

                cms.Decode(sigbyte);

                string res = "";
                try
                {
                    // Verifies the signature only, not the certificate chain; a mismatch raises
                    // CryptographicException, which becomes "false" while status still ends "ok".
                    cms.CheckSignature(true);
                    res = "true";
                }
                catch (System.Security.Cryptography.CryptographicException)
                {
                    res = "false";
                }

                // Unlike the PDF and XML paths, no certificate details or revocation result are
                // added here.
                string value = "<Signature>";
                value += "<attribute name='SignatureVerify' >" + res + "</attribute>";
                value += "</Signature>";
                pro.SignedData = Convert.ToBase64String(System.Text.Encoding.Default.GetBytes(value));
                pro.status = "ok";
            }
            catch (Exception ex)
            {
                pro.Error_Message = ex.Message;
                pro.Error_code = "Error in Verify pkcs7";
                pro.status = "failed";
            }
        }

        /// <summary>
        /// Describes one certificate fetched by pkisupport.GetCertificate, which reports its own
        /// failure through pro.status. The output is a single certificate element with no Signature
        /// wrapper.
        /// </summary>
        public static int pkinetworkcertext(ref SignProperties pro)
        {
            try
            {
                X509Certificate2 signerCertificate = pkisupport.GetCertificate(ref pro);
                if (pro.status == "failed")
                {
                    return -1;
                }
                string value = "";
                Org.BouncyCastle.X509.X509Certificate cert = Org.BouncyCastle.Security.DotNetUtilities.FromX509Certificate(signerCertificate);
                string subject = CertificateInfo.GetSubjectFields(cert).GetField("CN");
                string subjectou = CertificateInfo.GetSubjectFields(cert).GetField("OU");
                string subjecto = CertificateInfo.GetSubjectFields(cert).GetField("O");
                string subjecte = CertificateInfo.GetSubjectFields(cert).GetField("E");
                string issuer = CertificateInfo.GetIssuerFields(cert).GetField("CN");
                string serialnumber = cert.SerialNumber.ToString();
                string validfrom = signerCertificate.NotBefore.ToString();
                string validto = signerCertificate.NotAfter.ToString();
                // Revocation checking may change pro.status; the "ok" set below overwrites it.
                string CRLOCSPverify = verifyCRL_OCSP(signerCertificate, pro);
                value += "<certificate>";
                value += "<attribute name='CN' >" + SecurityElement.Escape(subject) + "</attribute>"
                        + "<attribute name='O'>" + SecurityElement.Escape(subjecto) + "</attribute>"
                        + "<attribute name='OU' >" + SecurityElement.Escape(subjectou) + "</attribute>"
                        + "<attribute name='E' >" + SecurityElement.Escape(subjecte) + "</attribute>"
                        + "<attribute name='CA' >" + SecurityElement.Escape(issuer) + "</attribute>"
                        + "<attribute name='SN' >" + serialnumber + "</attribute>"
                        + "<attribute name='Valid Date' >" + validfrom + "</attribute>"
                        + "<attribute name='Expiry Date' >" + validto + "</attribute>";
                if (CRLOCSPverify != "" && CRLOCSPverify.Split(':').Length == 2)
                    value += "<attribute name='" + CRLOCSPverify.Split(':')[0] + "' >" + CRLOCSPverify.Split(':')[1] + "</attribute>";
                value += "</certificate>";
                pro.SignedData = Convert.ToBase64String(System.Text.Encoding.Default.GetBytes(value));
                pro.status = "ok";
            }
            catch (Exception ex)
            {
                pro.Error_Message = ex.Message;
                // Any failure while reading the certificate lands here, and the method returns -1.
                pro.Error_code = "Error in xml Signing Verify";
                pro.status = "failed";
                return -1;
            }
            return 0;
        }
        /// <summary>
        /// Tries the CRL check first and returns as soon as status reads "ok"; only otherwise does
        /// it try OCSP. The returned "Name:text" string is split on ':' by the callers. An
        /// exception yields the empty string, so callers add no revocation attribute.
        /// </summary>
        private static string verifyCRL_OCSP(X509Certificate2 cert, SignProperties pro)
        {
            string CRLOCSPverify = "";
            try
            {
				// SignProperties is a class, so status changes made on this object are visible to
				// the caller, even though ref here only binds this method's local parameter.
				pkisupport.SignCertCRLVerify(cert, ref pro);
                if (pro.status == "ok")
                    return "CRLVerify:CRl Verify is valid";

				// Reached only when the CRL check did not leave status "ok"; the OCSP outcome then
				// decides between the valid and invalid text.
				pkisupport.SignCertOCSPVerify(cert, ref pro);
                if (pro.status == "ok")
                    return "OCSPVerify:OCSP Verify is valid";
                else
                    return "OCSPVerify:OCSP Verify is invalid";
            }
            catch
            {
            }
            return CRLOCSPverify;

        }


    }
}
