/*
 * Signs data or checks a key with the certificate that pkisupport.GetCertificate selects, which
 * reports failure through pro.status. Signing chooses a signer by pro.Filetype: a visible CMS
 * signature in a PDF through iTextSharp, an enveloped XML-DSig, or PKCS#7 through SignedCms for
 * text and raw data. On success each signer writes base64 output to pro.SignedData and sets
 * pro.status to "ok". pkiNetworkCertAuth does not sign; it proves the private key works and
 * returns the certificate's names, dates and raw bytes. The SignProperties object passed by ref
 * carries all input and output, and the public methods return 0 on success and -1 on failure.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography.X509Certificates;
using iTextSharp.text;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.security;

namespace pkiCommand
{
    public class DocSigner
    {
        public static int Signing(ref SignProperties pro)
        {
            try
            {
                X509Certificate2 cert = pkisupport.GetCertificate(ref pro);
                // GetCertificate records its own failure in pro.status; returning here keeps the
                // error it wrote, and cert must not be used.
                if (pro.status == "failed")
                {
                    return -1;
                }
                // A Filetype that matches no case signs nothing and still returns 0, with
                // pro.status left as GetCertificate set it; a null Filetype throws and ends in the
                // catch below.
                switch (pro.Filetype.ToLower())
                {
                    case "pdf":
                        PdfSignature(cert, ref pro);
                        break;
                    case "xml":
                        XmlSignature(cert, ref pro);
                        break;
                    case "text":
                        TextSignature(cert, ref pro);
                        break;
                    case "textdata":
                        TextDataSignature(cert, ref pro);
                        break;
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the XML, text and text-data signers land here, because those
                // signers have no handler of their own; the blank Error_code sets them apart from
                // the OT-02 and OT-03 codes of the PDF path.
                pro.Error_Message = ex.Message;
                pro.Error_code = "";
                pro.status = "failed";
                return -1;
            }
            // PdfSignature reports failure only through pro.status and never throws out, so the
            // status, not the absence of an exception, decides the result.
            return pro.status == "failed" ? -1 : 0;
        }

        private static void PdfSignature(X509Certificate2 cert, ref SignProperties pro)
        {
            try
            {
                // Only the PDF path checks for a private key up front; the other signers fail
                // inside their signing call and get a blank code.
                if (!cert.HasPrivateKey)
                {
                    pro.Error_Message = "Private key not found";
                    pro.Error_code = "OT-03";
                    pro.status = "failed";
                    return;
                }
                PdfReader reader = new PdfReader(Convert.FromBase64String(pro.data));
                MemoryStream os = new MemoryStream();
                // The '\0' version keeps the PDF version of the source document.
                PdfStamper stamper = PdfStamper.CreateSignature(reader, os, '\0');
                PdfSignatureAppearance appearance = stamper.SignatureAppearance;
                coordinate c = pro.pdfdetail.cood;
                coordinate s = pro.pdfdetail.size;
                // The rectangle runs from the lower-left point cood to cood plus size, in PDF
                // units with the origin at the bottom left: cood (50,100) and size (200,60) give
                // 50,100 to 250,160. The null field name lets iText name the field.
                appearance.SetVisibleSignature(new Rectangle(c.x, c.y, c.x + s.x, c.y + s.y), pro.pdfdetail.page, null);

                Org.BouncyCastle.X509.X509CertificateParser cp = new Org.BouncyCastle.X509.X509CertificateParser();
                // iTextSharp takes BouncyCastle certificates, so the DER bytes are parsed again;
                // the chain holds the signer's certificate alone.
                Org.BouncyCastle.X509.X509Certificate[] chain = new Org.BouncyCastle.X509.X509Certificate[] { cp.ReadCertificate(cert.RawData) };
                IExternalSignature pks = new X509Certificate2Signature(cert, "SHA256");
                // There are no CRL, OCSP or timestamp clients here; the size 0 lets iText estimate
                // the room kept for the CMS signature.
                MakeSignature.SignDetached(appearance, pks, chain, null, null, null, 0, CryptoStandard.CMS);
                // SignDetached closes the stamper, so os holds the complete signed PDF only after
                // that call returns.
                pro.SignedData = Convert.ToBase64String(os.ToArray());
                pro.status = "ok";
            }
            catch (Exception ex)
            {
                // An exception whose message contains this text is reported as a user
                // cancellation; other messages pass through unchanged, and both get code OT-02.
                if (ex.Message.Contains("An internal error occurred."))
                {
                    pro.Error_Message = "User cancel the request";
                }
                else
                {
                    pro.Error_Message = ex.Message;
                }
                pro.Error_code = "OT-02";
                pro.status = "failed";
            }
        }

        private static void XmlSignature(X509Certificate2 cert, ref SignProperties pro)
        {
            XmlDocument dom = new XmlDocument();
            // With no resolver, Load does not fetch external DTDs or entities.
            dom.XmlResolver = null;
            // Whitespace is kept so that the signed digest matches the bytes a verifier reads;
            // reformatting the output later breaks the signature.
            dom.PreserveWhitespace = true;
            dom.Load(new MemoryStream(Convert.FromBase64String(pro.data)));
            SignedXml signedXml = new SignedXml(dom);
            signedXml.SigningKey = cert.PrivateKey;
            // The empty URI covers the whole document, and the enveloped transform leaves out the
            // Signature element, which is appended only after ComputeSignature.
            Reference reference = new Reference("");
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            signedXml.AddReference(reference);
            signedXml.KeyInfo = new KeyInfo();
            signedXml.KeyInfo.AddClause(new KeyInfoX509Data(cert));
            signedXml.ComputeSignature();
            dom.DocumentElement.AppendChild(dom.ImportNode(signedXml.GetXml(), true));
            pro.SignedData = Convert.ToBase64String(Encoding.UTF8.GetBytes(dom.OuterXml));
            pro.status = "ok";
        }

        // pro.data: base64 of the UTF-8 text; the answer is the text, then the detached PKCS#7 of its Unicode bytes
        private static void TextSignature(X509Certificate2 cert, ref SignProperties pro)
        {
            // The text is trimmed before signing, so the signed content and the text written back
            // are the trimmed form.
            string text = Encoding.UTF8.GetString(Convert.FromBase64String(pro.data)).Trim();
            // The content is signed as UTF-16LE bytes, so a verifier must encode the text the same
            // way, not as UTF-8; true makes the signature detached.
            SignedCms cms = new SignedCms(new ContentInfo(Encoding.Unicode.GetBytes(text)), true);
            CmsSigner signer = new CmsSigner(cert);
            // The name is matched ignoring case (for example "wholechain" or "EndCertOnly"); an
            // unknown or null name throws into Signing's catch.
            signer.IncludeOption = (X509IncludeOption)Enum.Parse(typeof(X509IncludeOption), pro.X509IncludeOption, true);
            cms.ComputeSignature(signer);
            // The output is the text, CRLF, "--BEGIN PKCS7--", CRLF, the base64 signature, CRLF,
            // then "--END PKCS7--".
            string signedText = text + "\r\n--BEGIN PKCS7--\r\n" + Convert.ToBase64String(cms.Encode()) + "\r\n--END PKCS7--";
            pro.SignedData = Convert.ToBase64String(Encoding.UTF8.GetBytes(signedText));
            pro.status = "ok";
        }

        // pro.data: base64 of the data; the answer is the PKCS#7 holding the data
        private static void TextDataSignature(X509Certificate2 cert, ref SignProperties pro)
        {
            // false embeds the data in the PKCS#7, so the output carries the content as well as
            // the signature.
            SignedCms cms = new SignedCms(new ContentInfo(Convert.FromBase64String(pro.data)), false);
            CmsSigner signer = new CmsSigner(cert);
            signer.IncludeOption = (X509IncludeOption)Enum.Parse(typeof(X509IncludeOption), pro.X509IncludeOption, true);
            cms.ComputeSignature(signer);
            pro.SignedData = Convert.ToBase64String(cms.Encode());
            pro.status = "ok";
        }

        public static int pkiNetworkCertAuth(ref SignProperties pro)
        {
            try
            {
                X509Certificate2 cert = pkisupport.GetCertificate(ref pro);
                if (pro.status == "failed")
                {
                    return -1;
                }
                // A GUID gives a fresh 16-byte challenge; signing it with the private key and
                // verifying it with the public key proves the key can be used, not merely that it
                // is listed.
                byte[] challenge = Guid.NewGuid().ToByteArray();
                // || stops at a missing private key before any signing; a key that is not RSA
                // gives null from these getters and ends in the catch.
                if (!cert.HasPrivateKey || !cert.GetRSAPublicKey().VerifyData(challenge,
                    cert.GetRSAPrivateKey().SignData(challenge, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                {
                    pro.Error_Message = "Private key not found";
                    pro.Error_code = "OT-03";
                    pro.status = "failed";
                    return -1;
                }
                pro.CertName = cert.GetNameInfo(X509NameType.SimpleName, false);
                pro.Certissuername = cert.GetNameInfo(X509NameType.SimpleName, true);
                // The NotBefore and NotAfter values are local times formatted in the current
                // culture, so the text differs between machines.
                pro.Certissuedate = cert.NotBefore.ToString();
                pro.Certexpirydate = cert.NotAfter.ToString();
                // RawData is the DER certificate alone; no key material goes out.
                pro.SignedData = Convert.ToBase64String(cert.RawData);
                pro.status = "ok";
            }
            catch (Exception ex)
            {
                pro.Error_Message = ex.Message;
                pro.Error_code = "";
                pro.status = "failed";
                return -1;
            }
            return 0;
        }
    }
}
