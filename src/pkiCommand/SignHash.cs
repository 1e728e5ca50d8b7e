/*
 * Produces a detached CMS signature for a PDF from a digest the caller has already computed, so
 * the document itself never passes through here. GetHash obtains a certificate through
 * pkisupport.GetCertificate, requires it to hold a private key and dispatches on pro.Filetype;
 * only "pdf" reaches HashPdfSignature. Results and errors travel back in the SignProperties passed
 * by reference, and the int return only mirrors pro.status: 0 for success, -1 otherwise.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;

using iTextSharp.text;
using iTextSharp.text.pdf;
using iTextSharp.text.xml.xmp;
using iTextSharp.text.pdf.security;


using Org.BouncyCastle.X509;
using Org.BouncyCastle.Security;
using System.Security.Cryptography.Pkcs;
namespace pkiCommand
{
    public class SignHash
    {
        public static int GetHash(ref SignProperties pro)
        {
            try
            {
                X509Certificate2 cert = pkisupport.GetCertificate(ref pro);
                // GetCertificate reports failure through pro.status rather than by throwing, so
                // the status is checked before cert is used.
                if (pro.status == "failed")
                {
                    return -1;
                }
                if (!cert.HasPrivateKey)
                {
                    pro.Error_Message = "Private key not found";
                    pro.Error_code = "OT-03";
                    pro.status = "failed";
                    return -1;
                }

                switch (pro.Filetype.ToLower())
                {
                    case "pdf":
                        HashPdfSignature(cert, ref pro);
                        break;
                    default:
                        pro.Error_Message = "service not available in the current context";
                        pro.Error_code = "Only working pdf hash Signing";
                        pro.status = "failed";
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

            // HashPdfSignature sets status to "ok" or "failed", and the unsupported-type branch
            // sets "failed", so this turns that outcome into 0 or -1.
            return pro.status == "failed" ? -1 : 0;

        }
        private static void HashPdfSignature(X509Certificate2 cert, ref SignProperties pro)
        {
            try
            {
                // pro.data carries the Base64 document digest; the same array goes into the signed
                // attributes and into the final PKCS#7, so both calls must receive it unchanged.
                byte[] hash = System.Convert.FromBase64String(pro.data);

                RSA rsa = cert.GetRSAPrivateKey();

                if (rsa == null)
                {
                    throw new Exception("No valid cert was found");
                }

                Org.BouncyCastle.X509.X509CertificateParser cp = new Org.BouncyCastle.X509.X509CertificateParser();
                Org.BouncyCastle.X509.X509Certificate[] chain = new Org.BouncyCastle.X509.X509Certificate[] { cp.ReadCertificate(cert.RawData) };
                IExternalSignature pks = new X509Certificate2Signature(cert, "SHA256");

                string hashAlgorithm = pks.GetHashAlgorithm();
                PdfPKCS7 sgn = new PdfPKCS7(null, chain, hashAlgorithm, false);
                // The private key signs these signed-attribute bytes, not the raw digest; the
                // SHA256 taken from pks sets the digest algorithm for both steps.
                byte[] authenticatedAttributeBytes = sgn.getAuthenticatedAttributeBytes(hash, null, null, CryptoStandard.CMS);


                byte[] extSignature = pks.Sign(authenticatedAttributeBytes);

                sgn.SetExternalDigest(extSignature, null, pks.GetEncryptionAlgorithm());
                byte[] encodedSig = sgn.GetEncodedPKCS7(hash, null, null, null, CryptoStandard.CMS);
                pro.SignedData = System.Convert.ToBase64String(encodedSig);
                pro.status = "ok";
            }

            catch (Exception ex)
            {
                // This exception text is reported as a user cancellation; every other failure
                // keeps its own message, and both cases use code OT-02.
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


    }
}
