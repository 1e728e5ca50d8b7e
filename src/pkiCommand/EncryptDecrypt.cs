using System;

namespace pkiCommand
{
    public class EncryptDecrypt
    {
        public static void EncryptFile(ref SignProperties pro) { throw new NotImplementedException("XML and text signing, their verification, encryption, decryption and certificate authentication"); }
        public static void DecryptFile(ref SignProperties pro) { throw new NotImplementedException("XML and text signing, their verification, encryption, decryption and certificate authentication"); }
    }
}
