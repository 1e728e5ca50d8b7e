using System;
using System.Security.Cryptography.X509Certificates;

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
            throw new NotImplementedException("iText replacement; PDF signing, PDF hash signing, PDF verification and certificate details");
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
