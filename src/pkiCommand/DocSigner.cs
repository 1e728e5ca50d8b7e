using System;

namespace pkiCommand
{
    public class DocSigner
    {
        public static int Signing(ref SignProperties pro) { throw new NotImplementedException("iText replacement; PDF signing, PDF hash signing, PDF verification and certificate details"); }
        public static int pkiNetworkCertAuth(ref SignProperties pro) { throw new NotImplementedException("XML and text signing, their verification, encryption, decryption and certificate authentication"); }
    }
}
