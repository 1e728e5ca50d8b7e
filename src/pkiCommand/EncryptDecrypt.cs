/*
 * Wraps and unwraps base64 data in PKCS#7 EnvelopedCms with the certificate that
 * pkisupport.GetCertificate selects. Both methods read pro.data and write pro.SignedData on the
 * SignProperties passed by ref, setting pro.status to "ok" or "failed". A failure from
 * GetCertificate returns at once with its error left in place; exceptions are caught and reported
 * with a blank Error_code.
 */
using System;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

namespace pkiCommand
{
    public class EncryptDecrypt
    {
        // pro.data: base64 of the data; the answer is base64 of the EnvelopedCms for the chosen EN certificate
        public static void EncryptFile(ref SignProperties pro)
        {
            try
            {
                X509Certificate2 cert = pkisupport.GetCertificate(ref pro);
                if (pro.status == "failed")
                {
                    return;
                }
                // Encrypting needs only the recipient's public key, so unlike DecryptFile there is
                // no private-key check here.
                EnvelopedCms env = new EnvelopedCms(new ContentInfo(Convert.FromBase64String(pro.data)));
                // The CmsRecipient names the certificate by issuer and serial number, and only the
                // holder of that certificate's key can open the result.
                env.Encrypt(new CmsRecipient(cert));
                pro.SignedData = Convert.ToBase64String(env.Encode());
                pro.status = "ok";
            }
            catch (Exception ex)
            {
                pro.Error_Message = ex.Message;
                pro.Error_code = "";
                pro.status = "failed";
            }
        }

        // pro.data: base64 of an EnvelopedCms; the answer is base64 of the decrypted data
        public static void DecryptFile(ref SignProperties pro)
        {
            try
            {
                X509Certificate2 cert = pkisupport.GetCertificate(ref pro);
                if (pro.status == "failed")
                {
                    return;
                }
                // This gives the same OT-03 code as the signers when the certificate has no
                // private key.
                if (!cert.HasPrivateKey)
                {
                    pro.Error_Message = "Private key not found";
                    pro.Error_code = "OT-03";
                    pro.status = "failed";
                    return;
                }
                EnvelopedCms env = new EnvelopedCms();
                env.Decode(Convert.FromBase64String(pro.data));
                // The chosen certificate is given as an extra store for matching the recipient;
                // Decrypt throws when no usable matching key is found, which ends in the catch.
                env.Decrypt(new X509Certificate2Collection(cert));
                // After Decrypt, ContentInfo.Content holds the plaintext bytes.
                pro.SignedData = Convert.ToBase64String(env.ContentInfo.Content);
                pro.status = "ok";
            }
            catch (Exception ex)
            {
                pro.Error_Message = ex.Message;
                pro.Error_code = "";
                pro.status = "failed";
            }
        }
    }
}
