/*
 * Finds, checks and stores X.509 certificates on PKCS#11 tokens through the ClsPkcs11 bindings.
 * slotByusercert scans the slots that have a token present, searches each one for token
 * certificate objects, and reads each object's DER value with the two-call C_GetAttributeValue
 * pattern. It returns the index of the first slot holding a certificate whose thumbprint and
 * subject match the caller's base64 certificate. ImportChainCetificate and iscertavailableInslot
 * take such an index, fetch the slot list again and index into it, so the list order must stay the
 * same between calls. MakeCertTempl, ExtractCommonNameFromDN and HexString2ByteArray build the
 * unmanaged attribute template that ImportChainCetificate passes to C_CreateObject. Failures go to
 * Cash.PostError together with the text collected in the shared static sblog.
 */
using System;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using ClsPkcs11 = ClsPkcs11OldToken;

namespace Prilarex
{
    class ePass
    {
        /// <summary>
        /// Log buffer shared by all calls. slotByusercert appends trace lines to it, and every
        /// catch block in this class sends its full contents to Cash.PostError. Methods here only
        /// append to it, so text from earlier calls stays in later error reports.
        /// </summary>
        public static StringBuilder sblog = new StringBuilder(1024);
        /// <summary>
        /// Returns the position in the token-present slot list, not the slot ID, of the first slot
        /// holding a certificate equal to the base64 DER certificate in rawdata. Returns -1 when no
        /// slot matches, no token is present, or an exception occurs.
        /// </summary>
        public static Int32 slotByusercert(String rawdata)
        {
            sblog.AppendLine("public static Int32 slotByusercert(string rawdata)");
            sblog.AppendLine("rawdata: " + rawdata);
            
            // Fixed buffer that the second C_GetSlotList call fills with slot IDs.
            int[] slots = new int[16];
            UInt32 nUserSession = 0;
            int slotCount = 0;

            try
            {
                sblog.AppendLine("Epass started");

                sblog.AppendLine("Ok");

                // Under the PKCS#11 convention, the first call passes a null buffer so the library
                // reports only the count in slotCount. The second call fills slots with up to that
                // many IDs. Passing true limits the list to slots with a token present.
                Int32 uRV = ClsPkcs11.C_GetSlotList(true, IntPtr.Zero, ref slotCount);
                uRV = ClsPkcs11.C_GetSlotList(true, slots, ref slotCount);

                if (slotCount > 0)
                {
                    sblog.AppendLine("slotCount:" + slotCount);

                    // The loop counter is the value returned on a match, so callers get a list
                    // position that they must resolve against the same slot list.
                    for (int slotIndex = 0; slotIndex < slotCount; slotIndex++)
                    {
                        uRV = 0;
                        // The session is opened without C_Login, so the search sees only objects
                        // that a public session can read.
                        uRV = ClsPkcs11.C_OpenSession(slots[slotIndex], ClsPkcs11.CKF_RW_SESSION | ClsPkcs11.CKF_SERIAL_SESSION, IntPtr.Zero, IntPtr.Zero, ref nUserSession);

                        if (uRV == 0)
                        {
                            uRV = 0;
                            byte bToken = 0x01;
                            // Search template with two attributes: CKA_CLASS = certificate and
                            // CKA_TOKEN = true. Together they restrict the search to persistent
                            // certificate objects.
                            ClsPkcs11.CK_ATTRIBUTE[] ckAttribute = new ClsPkcs11.CK_ATTRIBUTE[2];
                            UInt32 CKO_CERTIFICATE = 0x00000001;

                            ckAttribute[0].attrtype = ClsPkcs11.CKA_CLASS;
                            // SizeOf(1) measures a boxed int, which is 4 bytes, enough for the
                            // 4-byte class value written next.
                            ckAttribute[0].pValue = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(1));
                            System.Runtime.InteropServices.Marshal.StructureToPtr(CKO_CERTIFICATE, ckAttribute[0].pValue, true);
                            ckAttribute[0].ulValueLen = 4;

                            ckAttribute[1].attrtype = ClsPkcs11.CKA_TOKEN;
                            ckAttribute[1].pValue = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(bToken));
                            System.Runtime.InteropServices.Marshal.StructureToPtr(bToken, ckAttribute[1].pValue, true);
                            ckAttribute[1].ulValueLen = 1;

                            uRV = ClsPkcs11.C_FindObjectsInit(nUserSession, ckAttribute, 2);
                            // The template is needed only by C_FindObjectsInit, so both buffers
                            // are released right after that call.
                            System.Runtime.InteropServices.Marshal.FreeHGlobal(ckAttribute[0].pValue);
                            System.Runtime.InteropServices.Marshal.FreeHGlobal(ckAttribute[1].pValue);

                            if (uRV == 0)
                            {
                                int hObj = 0;
                                UInt32 objCount = 0;
                                UInt32 attributeCount = 1;

                                // The caller's certificate is parsed only once a search has
                                // started in some slot. Invalid base64 or DER then throws into the
                                // catch below, and the method returns -1.
                                X509Certificate2 x509UserCert = new X509Certificate2(Convert.FromBase64String(rawdata));
                                Console.WriteLine(x509UserCert.Subject);

                                // C_GetAttributeValue takes an IntPtr here, so the managed
                                // attribute array is mirrored into an unmanaged block sized for
                                // attributeCount CK_ATTRIBUTE structs.
                                ClsPkcs11.CK_ATTRIBUTE[] pAttributes = new ClsPkcs11.CK_ATTRIBUTE[attributeCount];
                                IntPtr pArrtributes = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(typeof(ClsPkcs11.CK_ATTRIBUTE)) * (int)attributeCount);

                                // A null pValue with length 0 makes the first C_GetAttributeValue
                                // call report only the length of CKA_VALUE.
                                pAttributes[0].attrtype = ClsPkcs11.CKA_VALUE;
                                pAttributes[0].pValue = System.IntPtr.Zero;
                                pAttributes[0].ulValueLen = 0;

                                // Each pass asks for one object handle. The loop ends on an error
                                // or when objCount is not 1, which includes 0 once the search is
                                // exhausted.
                                while (true)
                                {
                                    uRV = ClsPkcs11.C_FindObjects(nUserSession, ref hObj, 1, ref objCount);

                                    if (uRV != 0)
                                    {
                                        break;
                                    }

                                    if (1 != objCount)
                                    {
                                        break;
                                    }

                                    for (int n = 0; n < (int)attributeCount; n++)
                                    {
                                        // Writes each managed struct into its slot of the
                                        // unmanaged block, at offset n times the struct size.
                                        System.Runtime.InteropServices.Marshal.StructureToPtr(pAttributes[n], (IntPtr)(pArrtributes.ToInt64() + n * System.Runtime.InteropServices.Marshal.SizeOf(typeof(ClsPkcs11.CK_ATTRIBUTE))), true);
                                    }

                                    // First call: with pValue null, the library only fills
                                    // ulValueLen.
                                    uRV = ClsPkcs11.C_GetAttributeValue(nUserSession, hObj, pArrtributes, attributeCount);

                                    if (uRV != 0)
                                    {
                                        break;
                                    }

                                    for (int n = 0; n < (int)attributeCount; n++)
                                    {
                                        // Reads the structs back so the managed copy picks up the
                                        // length the library reported.
                                        pAttributes[n] = (ClsPkcs11.CK_ATTRIBUTE)System.Runtime.InteropServices.Marshal.PtrToStructure((IntPtr)(pArrtributes.ToInt64() + n * System.Runtime.InteropServices.Marshal.SizeOf(typeof(ClsPkcs11.CK_ATTRIBUTE))), typeof(ClsPkcs11.CK_ATTRIBUTE));
                                    }

                                    for (int n = 0; n < (int)attributeCount; n++)
                                    {
                                        // Allocates exactly ulValueLen bytes. For example, a
                                        // 1200-byte certificate gets a 1200-byte buffer.
                                        pAttributes[n].pValue = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(typeof(byte)) * (int)pAttributes[n].ulValueLen);
                                    }
                                    for (int n = 0; n < (int)attributeCount; n++)
                                    {
                                        // Writes the structs again so the unmanaged block carries
                                        // the new buffer pointer for the second call.
                                        System.Runtime.InteropServices.Marshal.StructureToPtr(pAttributes[n], (IntPtr)(pArrtributes.ToInt64() + n * System.Runtime.InteropServices.Marshal.SizeOf(typeof(ClsPkcs11.CK_ATTRIBUTE))), true);
                                    }

                                    // Second call copies the certificate's DER bytes into the
                                    // allocated buffer.
                                    uRV = ClsPkcs11.C_GetAttributeValue(nUserSession, hObj, pArrtributes, attributeCount);

                                    for (int n = 0; n < (int)attributeCount; n++)
                                    {
                                        pAttributes[n] = (ClsPkcs11.CK_ATTRIBUTE)System.Runtime.InteropServices.Marshal.PtrToStructure((IntPtr)(pArrtributes.ToInt64() + n * System.Runtime.InteropServices.Marshal.SizeOf(typeof(ClsPkcs11.CK_ATTRIBUTE))), typeof(ClsPkcs11.CK_ATTRIBUTE));
                                    }

                                    // The DER bytes are turned into base64 and decoded again to
                                    // build the certificate object compared below.
                                    X509Certificate2 x509 = new X509Certificate2(Convert.FromBase64String(IntPtrToBase64(pAttributes[0].pValue, (int)pAttributes[0].ulValueLen)));
                                    sblog.AppendLine("x509:x509.Subject: " + x509.Subject);

                                    // A match requires both the same thumbprint (a hash of the
                                    // full DER encoding) and the same subject string.
                                    if (x509.Thumbprint==x509UserCert.Thumbprint && x509.Subject == x509UserCert.Subject)
                                    {
                                        // On a match, the value buffer and attribute block are
                                        // freed and the search and session are ended before the
                                        // slot index is returned.
                                        System.Runtime.InteropServices.Marshal.FreeHGlobal(pAttributes[0].pValue);
                                        System.Runtime.InteropServices.Marshal.FreeHGlobal(pArrtributes);
                                        ClsPkcs11.C_FindObjectsFinal(nUserSession);
                                        ClsPkcs11.C_CloseSession(nUserSession);
                                        return slotIndex;
                                    }

                                    // Freeing the buffer and zeroing pValue lets the next object's
                                    // first C_GetAttributeValue call see a null pointer again and
                                    // return only the length.
                                    for (int n = 0; n < (int)attributeCount; n++)
                                    {
                                        System.Runtime.InteropServices.Marshal.FreeHGlobal(pAttributes[n].pValue);
                                        pAttributes[n].pValue = System.IntPtr.Zero;
                                    }
                                }

                                System.Runtime.InteropServices.Marshal.FreeHGlobal(pArrtributes);

                                // Releases any value buffer still held when the loop ends.
                                for (int n = 0; n < (int)attributeCount; n++)
                                {
                                    if (System.IntPtr.Zero != pAttributes[n].pValue)
                                    {
                                        System.Runtime.InteropServices.Marshal.FreeHGlobal(pAttributes[n].pValue);
                                        pAttributes[n].pValue = System.IntPtr.Zero;
                                    }
                                }

                                // The search is finalized before the session is closed.
                                ClsPkcs11.C_FindObjectsFinal(nUserSession);
                            }
                            // Closes the session whether or not C_FindObjectsInit succeeded, then
                            // moves on to the next slot.
                            ClsPkcs11.C_CloseSession(nUserSession);
                        }

                    }
                }


            }
            catch(Exception e)
            {

                sblog.AppendLine("error: " + e.Message);

                // After reporting the error, control falls through to return -1.
                Cash.PostError(e.StackTrace + "\n sblog=" + sblog.ToString());
            }


            return -1;
        }

        /// <summary>
        /// Logs in to the token at list position slotindex with sUserPin and stores the base64
        /// certificate in chaincert as a token object. Returns a status message, or an empty string
        /// if no session could be opened.
        /// </summary>
        public static string ImportChainCetificate(int slotindex,string chaincert,string sUserPin)
        {

            string en = "";
            UInt32 nUserSession = 0;

            try
            {
                int uRV = 0;
                int[] slots = new int[16];
                // slotCount starts at the buffer capacity of 16, so a single C_GetSlotList call
                // fills the list.
                int slotCount = slots.Length;
                ClsPkcs11.C_GetSlotList(true, slots, ref slotCount);
                // slotindex indexes the freshly fetched list. A value outside it throws
                // IndexOutOfRangeException, which the outer catch turns into a failure message.
                uRV = ClsPkcs11.C_OpenSession(slots[slotindex], ClsPkcs11.CKF_RW_SESSION | ClsPkcs11.CKF_SERIAL_SESSION, IntPtr.Zero, IntPtr.Zero, ref nUserSession);

                if (uRV == 0)
                {
                    ClsPkcs11.C_CloseSession(nUserSession);
                    uRV = ClsPkcs11.C_OpenSession(slots[slotindex], ClsPkcs11.CKF_RW_SESSION | ClsPkcs11.CKF_SERIAL_SESSION, IntPtr.Zero, IntPtr.Zero, ref nUserSession);
                    // The PIN length passed is the string's character count.
                    Int32 ok = ClsPkcs11.C_Login(nUserSession, ClsPkcs11.CKU_USER, sUserPin, (UInt32)sUserPin.Length);
                    Boolean b_canImport = false;
                    if (0 != ok)
                    {
                        // A token that is already logged in counts as success, so the import still
                        // runs.
                        if (ClsPkcs11.CKR_USER_ALREADY_LOGGED_IN == ok)
                        {
                            en = "You have already logged in!";
                            b_canImport = true;
                        }
                        else
                        {
                            en = "failed to login!";
                        }
                    }
                    else
                    {
                        b_canImport = true;
                    }

                    if (b_canImport)
                    {
                        X509Certificate2 hChain = new X509Certificate2();
                        try
                        {
                            // Malformed certificate bytes raise CryptographicException and produce
                            // the parse message. Bad base64 raises a different exception, which
                            // reaches the outer catch instead.
                            hChain.Import(Convert.FromBase64String(chaincert));

                            UInt32 hObject = 0;
                            // An empty container name gives the new object CKA_ID "1".
                            ClsPkcs11.CK_ATTRIBUTE[] pObjectTempl = MakeCertTempl(hChain, "");
                            uRV = ClsPkcs11.C_CreateObject(nUserSession, pObjectTempl, (UInt32)pObjectTempl.Length, ref hObject);
                            // Every template buffer is freed whatever C_CreateObject returned,
                            // because MakeCertTempl leaves ownership with the caller.
                            for (int n = 0; n < pObjectTempl.Length; n++)
                            {
                                System.Runtime.InteropServices.Marshal.FreeHGlobal(pObjectTempl[n].pValue);
                            }
                            if (uRV != 0)
                            {
                                en = "failed to Import CA chain!";
                            }
                            else
                            {
                                en = "CA chain Imported";

                            }
                        }
                        catch (CryptographicException)
                        {
                            en = "failed to parse the certificate data!";
                        }

                    }

                    // The session is closed after both a failed login and an import attempt.
                    ClsPkcs11.C_CloseSession(nUserSession);


                }
            }
            catch (Exception e)
            {

                // The message includes the exception text, so the caller sees why the import
                // failed.
                en = "failed import CA chain, " + e.Message + ".";

                Cash.PostError(e.StackTrace + "\n sblog=" + sblog.ToString());

            }



            return en;
        }

        /// <summary>
        /// Returns true if the token at list position slotindex holds a certificate with the same
        /// thumbprint and subject as the base64 certificate in certrawdata. Uses the same search
        /// and two-call read as slotByusercert, and returns false on errors.
        /// </summary>
        public static bool iscertavailableInslot(int slotindex, string certrawdata)
        {

            bool b = false;

            UInt32 nUserSession = 0;

            try
            {
                int uRV = 0;
                int[] slots = new int[16];
                int slotCount = slots.Length;
                // The list is fetched again, so slotindex must refer to the same ordering that
                // slotByusercert returned.
                ClsPkcs11.C_GetSlotList(true, slots, ref slotCount);
                uRV = ClsPkcs11.C_OpenSession(slots[slotindex], ClsPkcs11.CKF_RW_SESSION | ClsPkcs11.CKF_SERIAL_SESSION, IntPtr.Zero, IntPtr.Zero, ref nUserSession);

                if (uRV == 0)
                {
                    uRV = 0;
                    byte bToken = 0x01;
                    ClsPkcs11.CK_ATTRIBUTE[] ckAttribute = new ClsPkcs11.CK_ATTRIBUTE[2];
                    UInt32 CKO_CERTIFICATE = 0x00000001;

                    ckAttribute[0].attrtype = ClsPkcs11.CKA_CLASS;
                    ckAttribute[0].pValue = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(1));
                    System.Runtime.InteropServices.Marshal.StructureToPtr(CKO_CERTIFICATE, ckAttribute[0].pValue, true);
                    ckAttribute[0].ulValueLen = 4;

                    ckAttribute[1].attrtype = ClsPkcs11.CKA_TOKEN;
                    ckAttribute[1].pValue = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(bToken));
                    System.Runtime.InteropServices.Marshal.StructureToPtr(bToken, ckAttribute[1].pValue, true);
                    ckAttribute[1].ulValueLen = 1;

                    uRV = ClsPkcs11.C_FindObjectsInit(nUserSession, ckAttribute, 2);
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(ckAttribute[0].pValue);
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(ckAttribute[1].pValue);

                    if (uRV == 0)
                    {
                        int hObj = 0;
                        UInt32 objCount = 0;
                        UInt32 attributeCount = 1;
                        X509Certificate2 x509UserCert = new X509Certificate2(Convert.FromBase64String(certrawdata));
                        ClsPkcs11.CK_ATTRIBUTE[] pAttributes = new ClsPkcs11.CK_ATTRIBUTE[attributeCount];
                        IntPtr pArrtributes = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(typeof(ClsPkcs11.CK_ATTRIBUTE)) * (int)attributeCount);

                        pAttributes[0].attrtype = ClsPkcs11.CKA_VALUE;
                        pAttributes[0].pValue = System.IntPtr.Zero;
                        pAttributes[0].ulValueLen = 0;


                        while (true)
                        {
                            uRV = ClsPkcs11.C_FindObjects(nUserSession, ref hObj, 1, ref objCount);

                            if (uRV != 0)
                            {
                                break;
                            }

                            if (1 != objCount)
                            {
                                break;
                            }
                            for (int n = 0; n < (int)attributeCount; n++)
                            {
                                System.Runtime.InteropServices.Marshal.StructureToPtr(pAttributes[n], (IntPtr)(pArrtributes.ToInt64() + n * System.Runtime.InteropServices.Marshal.SizeOf(typeof(ClsPkcs11.CK_ATTRIBUTE))), true);
                            }

                            uRV = ClsPkcs11.C_GetAttributeValue(nUserSession, hObj, pArrtributes, attributeCount);

                            if (0 != uRV)
                            {
                                break;
                            }

                            for (int n = 0; n < (int)attributeCount; n++)
                            {
                                pAttributes[n] = (ClsPkcs11.CK_ATTRIBUTE)System.Runtime.InteropServices.Marshal.PtrToStructure((IntPtr)(pArrtributes.ToInt64() + n * System.Runtime.InteropServices.Marshal.SizeOf(typeof(ClsPkcs11.CK_ATTRIBUTE))), typeof(ClsPkcs11.CK_ATTRIBUTE));
                            }

                            for (int n = 0; n < (int)attributeCount; n++)
                            {
                                pAttributes[n].pValue = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(typeof(byte)) * (int)pAttributes[n].ulValueLen);
                            }
                            for (int n = 0; n < (int)attributeCount; n++)
                            {
                                System.Runtime.InteropServices.Marshal.StructureToPtr(pAttributes[n], (IntPtr)(pArrtributes.ToInt64() + n * System.Runtime.InteropServices.Marshal.SizeOf(typeof(ClsPkcs11.CK_ATTRIBUTE))), true);
                            }

                            uRV = ClsPkcs11.C_GetAttributeValue(nUserSession, hObj, pArrtributes, attributeCount);

                            for (int n = 0; n < (int)attributeCount; n++)
                            {
                                pAttributes[n] = (ClsPkcs11.CK_ATTRIBUTE)System.Runtime.InteropServices.Marshal.PtrToStructure((IntPtr)(pArrtributes.ToInt64() + n * System.Runtime.InteropServices.Marshal.SizeOf(typeof(ClsPkcs11.CK_ATTRIBUTE))), typeof(ClsPkcs11.CK_ATTRIBUTE));
                            }

                            X509Certificate2 x509 = new X509Certificate2(Convert.FromBase64String(IntPtrToBase64(pAttributes[0].pValue, (int)pAttributes[0].ulValueLen)));

                            // On a match the loop is left with the value buffer still allocated.
                            // The cleanup loop after the while frees it.
                            if (x509.Thumbprint == x509UserCert.Thumbprint  && x509.Subject == x509UserCert.Subject)
                            {
                                b = true;
                                break;
                            }
                            for (int n = 0; n < (int)attributeCount; n++)
                            {
                                System.Runtime.InteropServices.Marshal.FreeHGlobal(pAttributes[n].pValue);
                                pAttributes[n].pValue = System.IntPtr.Zero;
                            }
                        }

                        System.Runtime.InteropServices.Marshal.FreeHGlobal(pArrtributes);

                        // Frees the buffer kept by a matching iteration. After a non-matching
                        // exit, pValue is already zero.
                        for (int n = 0; n < (int)attributeCount; n++)
                        {
                            if (System.IntPtr.Zero != pAttributes[n].pValue)
                            {
                                System.Runtime.InteropServices.Marshal.FreeHGlobal(pAttributes[n].pValue);
                                pAttributes[n].pValue = System.IntPtr.Zero;
                            }
                        }

                        ClsPkcs11.C_FindObjectsFinal(nUserSession);
                    }
                    ClsPkcs11.C_CloseSession(nUserSession);
                }

            }
            catch (Exception e)
            {

                Cash.PostError(e.StackTrace + "\n sblog=" + sblog.ToString());
            }

            // False when nothing matched, the session or search could not start, or an exception
            // occurred.
            return b;

        }


        /// <summary>
        /// Copies ulLen unmanaged bytes into a managed array and returns them as base64. Returns an
        /// empty string for a null pointer or a length of zero or less.
        /// </summary>
        public static string IntPtrToBase64(System.IntPtr ptr, int ulLen)
        {
            String retBase64 = "";

            if (System.IntPtr.Zero == ptr || 0 >= ulLen)
                return retBase64;

            Byte[] bytes = new Byte[ulLen];
            System.Runtime.InteropServices.Marshal.Copy(ptr, bytes, 0, ulLen);
            retBase64 = Convert.ToBase64String(bytes);

            return retBase64;
        }

        /// <summary>
        /// Builds a 10-attribute template for a persistent, public X.509 certificate object with
        /// class, type, label, serial, value, token, private, ID, subject and issuer. Every pValue
        /// is allocated with AllocHGlobal, and the caller must free all ten. strContainerName
        /// affects only CKA_ID.
        /// </summary>
        public static ClsPkcs11.CK_ATTRIBUTE[] MakeCertTempl(X509Certificate2 hX509Certificate, String strContainerName)
        {
            byte bToken = 0x01;
            byte bPrivate = 0x00;
            UInt32 ulAttrCount = 10;
            ClsPkcs11.CK_ATTRIBUTE[] ckAttribute = new ClsPkcs11.CK_ATTRIBUTE[ulAttrCount];
            UInt32 CKO_CERTIFICATE = 0x00000001;
            UInt32 CKC_X_509 = 0x00000000;

            ckAttribute[0].attrtype = ClsPkcs11.CKA_CLASS;
            ckAttribute[1].attrtype = ClsPkcs11.CKA_CERTIFICATE_TYPE;
            ckAttribute[2].attrtype = ClsPkcs11.CKA_LABEL;
            ckAttribute[3].attrtype = ClsPkcs11.CKA_SERIAL_NUMBER;
            ckAttribute[4].attrtype = ClsPkcs11.CKA_VALUE;
            ckAttribute[5].attrtype = ClsPkcs11.CKA_TOKEN;
            ckAttribute[6].attrtype = ClsPkcs11.CKA_PRIVATE;
            ckAttribute[7].attrtype = ClsPkcs11.CKA_ID;
            ckAttribute[8].attrtype = ClsPkcs11.CKA_SUBJECT;
            ckAttribute[9].attrtype = ClsPkcs11.CKA_ISSUER;

            // Class and certificate type are each written as 4-byte unsigned values.
            ckAttribute[0].pValue = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(1));
            System.Runtime.InteropServices.Marshal.StructureToPtr(CKO_CERTIFICATE, ckAttribute[0].pValue, true);
            ckAttribute[0].ulValueLen = 4;

            ckAttribute[1].pValue = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(CKC_X_509));
            System.Runtime.InteropServices.Marshal.StructureToPtr(CKC_X_509, ckAttribute[1].pValue, true);
            ckAttribute[1].ulValueLen = 4;

            ckAttribute[5].pValue = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(bToken));
            // CKA_TOKEN is a one-byte boolean set to 1, so the object persists on the token.
            System.Runtime.InteropServices.Marshal.WriteByte(ckAttribute[5].pValue, bToken);
            ckAttribute[5].ulValueLen = 1;

            // CKA_PRIVATE is 0, so the object can be read in sessions without login, as the
            // searches above do.
            ckAttribute[6].pValue = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(bPrivate));
            System.Runtime.InteropServices.Marshal.WriteByte(ckAttribute[6].pValue, bPrivate);
            ckAttribute[6].ulValueLen = 1;


            // The label is the subject CN, then "'s ", then the issuer CN. For example, subject
            // "CN=Test User, O=Org" and issuer "CN=Root CA" give "Test User's Root CA".
            String strLabel = ExtractCommonNameFromDN(hX509Certificate.SubjectName.Name);
            strLabel += "'s ";
            strLabel += ExtractCommonNameFromDN(hX509Certificate.IssuerName.Name);
            // The label is stored as UTF-8 with no terminator, and ulValueLen is its exact byte
            // count.
            byte[] strCertLabel = System.Text.Encoding.UTF8.GetBytes(strLabel);
            ckAttribute[2].pValue = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(1) * strCertLabel.Length);
            System.Runtime.InteropServices.Marshal.Copy(strCertLabel, 0, ckAttribute[2].pValue, strCertLabel.Length);
            ckAttribute[2].ulValueLen = (uint)strCertLabel.Length;


            String strCertSerialNumber = hX509Certificate.SerialNumber;
            // SerialNumber is a hex string, and each pair of digits becomes one byte.
            byte[] strCertSerial = HexString2ByteArray(strCertSerialNumber);
            ckAttribute[3].pValue = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(1) * strCertSerial.Length);
            System.Runtime.InteropServices.Marshal.Copy(strCertSerial, 0, ckAttribute[3].pValue, strCertSerial.Length);
            ckAttribute[3].ulValueLen = (uint)strCertSerial.Length;

            // CKA_VALUE holds the full DER encoding of the certificate.
            ckAttribute[4].pValue = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(1) * hX509Certificate.RawData.Length);
            System.Runtime.InteropServices.Marshal.Copy(hX509Certificate.RawData, 0, ckAttribute[4].pValue, hX509Certificate.RawData.Length);
            ckAttribute[4].ulValueLen = (uint)hX509Certificate.RawData.Length;

            String strPrivIndex = "1";
            if (null != hX509Certificate.PrivateKey && null != hX509Certificate.PrivateKey.KeyExchangeAlgorithm)
            {
                strPrivIndex = "2";
            }
            String strCertIndex = strContainerName + strPrivIndex;
            byte[] bCertIndex = new byte[strCertIndex.Length + 1];
            Array.Clear(bCertIndex, 0, bCertIndex.Length);
            Array.Copy(System.Text.Encoding.ASCII.GetBytes(strCertIndex), bCertIndex, strCertIndex.Length);
            // The ID is the container name followed by "1", in ASCII with no terminator.
            String strX509CertID = strContainerName + "1";
            byte[] bCertID = System.Text.Encoding.ASCII.GetBytes(strX509CertID);
            ckAttribute[7].pValue = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(1) * bCertID.Length);
            System.Runtime.InteropServices.Marshal.Copy(bCertID, 0, ckAttribute[7].pValue, bCertID.Length);
            ckAttribute[7].ulValueLen = (uint)bCertID.Length;

            // Subject and issuer are stored as their DER-encoded names, not as display strings.
            ckAttribute[8].pValue = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(1) * hX509Certificate.SubjectName.RawData.Length);
            System.Runtime.InteropServices.Marshal.Copy(hX509Certificate.SubjectName.RawData, 0, ckAttribute[8].pValue, hX509Certificate.SubjectName.RawData.Length);
            ckAttribute[8].ulValueLen = (uint)hX509Certificate.SubjectName.RawData.Length;

            ckAttribute[9].pValue = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(1) * hX509Certificate.IssuerName.RawData.Length);
            System.Runtime.InteropServices.Marshal.Copy(hX509Certificate.IssuerName.RawData, 0, ckAttribute[9].pValue, hX509Certificate.IssuerName.RawData.Length);
            ckAttribute[9].ulValueLen = (uint)hX509Certificate.IssuerName.RawData.Length;

            return ckAttribute;
        }

        /// <summary>
        /// Returns the value of the first comma-separated component that starts with "CN="
        /// (case-insensitive) and has text after the prefix. Otherwise returns an empty string.
        /// </summary>
        public static String ExtractCommonNameFromDN(String DistinguishedName)
        {
            String strCommonName = String.Empty;
            bool bFind = false;
            String strPrefix = "CN=";
            char[] charSeparators = new char[] { ',' };
            // Splitting on commas turns "CN=Root CA, O=Org" into "CN=Root CA" and " O=Org".
            String[] strRDN = DistinguishedName.Split(charSeparators);
            int iPrefixLen = 0;

            for (int i = 0; i < strRDN.Length; i++)
            {
                // Leading spaces left after the comma are trimmed so the prefix test sees "CN="
                // first.
                strRDN[i] = strRDN[i].TrimStart();
                iPrefixLen = strRDN[i].Length;
                // A component must be longer than 3 characters, so an empty "CN=" is skipped and
                // the search goes on.
                if (3 < iPrefixLen)
                {
                    if (0 == String.Compare(strPrefix, strRDN[i].Substring(0, 3), true))
                    {
                        // Takes everything after the prefix. For example, "CN=Root CA" gives "Root
                        // CA".
                        strCommonName = strRDN[i].Substring(3, iPrefixLen - 3);
                        bFind = true;
                        break;
                    }
                }
            }

            if (!bFind)
                strCommonName = String.Empty;

            return strCommonName;
        }
        /// <summary>
        /// Converts a hex string into bytes, two digits per byte. For example, "01A3" gives {0x01,
        /// 0xA3}. Input of odd length fails when Substring reaches the last single digit.
        /// </summary>
        public static byte[] HexString2ByteArray(String msg)
        {
            byte[] result = new byte[msg.Length / 2];
            for (int i = 0; i < msg.Length; i = i + 2)
            {
                // Convert.ToByte with base 16 accepts upper- and lower-case digits and throws
                // FormatException on any other character.
                result[i / 2] = Convert.ToByte(msg.Substring(i, 2), 16);
            }
            return result;
        }

    }
}
