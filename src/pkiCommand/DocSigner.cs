using System;
using System.IO;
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
                if (pro.status == "failed")
                {
                    return -1;
                }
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
                pro.Error_Message = ex.Message;
                pro.Error_code = "";
                pro.status = "failed";
                return -1;
            }
            return pro.status == "failed" ? -1 : 0;
        }

        // ---- PDF (the iText issue) ----

        private static void PdfSignature(X509Certificate2 cert, ref SignProperties pro)
        {
            try
            {
                if (!cert.HasPrivateKey)
                {
                    pro.Error_Message = "Private key not found";
                    pro.Error_code = "OT-03";
                    pro.status = "failed";
                    return;
                }
                PdfReader reader = new PdfReader(Convert.FromBase64String(pro.data));
                MemoryStream os = new MemoryStream();
                PdfStamper stamper = PdfStamper.CreateSignature(reader, os, '\0');
                PdfSignatureAppearance appearance = stamper.SignatureAppearance;
                coordinate c = pro.pdfdetail.cood;
                coordinate s = pro.pdfdetail.size;
                appearance.SetVisibleSignature(new Rectangle(c.x, c.y, c.x + s.x, c.y + s.y), pro.pdfdetail.page, null);

                Org.BouncyCastle.X509.X509CertificateParser cp = new Org.BouncyCastle.X509.X509CertificateParser();
                Org.BouncyCastle.X509.X509Certificate[] chain = new Org.BouncyCastle.X509.X509Certificate[] { cp.ReadCertificate(cert.RawData) };
                IExternalSignature pks = new X509Certificate2Signature(cert, "SHA256");
                MakeSignature.SignDetached(appearance, pks, chain, null, null, null, 0, CryptoStandard.CMS);
                pro.SignedData = Convert.ToBase64String(os.ToArray());
                pro.status = "ok";
            }
            catch (Exception ex)
            {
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

        // ---- XML, text, textdata and certificate authentication (the XML and text signing issue) ----

        private static void XmlSignature(X509Certificate2 cert, ref SignProperties pro)
        {
            throw new NotImplementedException("XML and text signing, their verification, encryption, decryption and certificate authentication");
        }

        private static void TextSignature(X509Certificate2 cert, ref SignProperties pro)
        {
            throw new NotImplementedException("XML and text signing, their verification, encryption, decryption and certificate authentication");
        }

        private static void TextDataSignature(X509Certificate2 cert, ref SignProperties pro)
        {
            throw new NotImplementedException("XML and text signing, their verification, encryption, decryption and certificate authentication");
        }

        public static int pkiNetworkCertAuth(ref SignProperties pro)
        {
            throw new NotImplementedException("XML and text signing, their verification, encryption, decryption and certificate authentication");
        }
    }
}
