/*
 * Declares PKCS#11 constants, the native entry points of a token library loaded by file name, and
 * the marshalled structures those calls exchange, so managed code can drive a crypto token
 * directly. A caller follows the standard Cryptoki order: C_Initialize, C_GetSlotList to find a
 * slot, C_OpenSession, C_Login, then key generation, signing, verification or object search, and
 * finally C_CloseSession and C_Finalize. Session and object handles come back as 32-bit values
 * through ref parameters and are passed to later calls on the same session. Each C_ function
 * returns an int result code to compare with the CKR_ constants, where CKR_OK (zero) means
 * success.
 */
using System;
using System.Runtime.InteropServices;

public class ClsPkcs11OldToken
{
    /// <summary>
    /// Start of the PKCS#11 vendor-specific attribute range; it is declared uint because a value
    /// with the high bit set does not fit in a positive int.
    /// </summary>
    public const uint CKA_VENDOR_DEFINED = 0x80000000;

    // CK_CERTIFICATE_TYPES
    public const int CKC_X_509 = 0;
    public const int CKC_X_509_ATTR_CERT = 1;
    public const int CKC_WTLS = 2;

    // error code list
    public const int CKR_OK = 0;
    /// <summary>
    /// Return codes are compared against the int result of the C_ calls; only the codes named here
    /// have constants, so any other nonzero value has no name in this class.
    /// </summary>
    public const int CKR_DEVICE_ERROR = 0x30;
    public const int CKR_USER_ALREADY_LOGGED_IN = 0x100;
    public const int CKR_TOKEN_NOT_PRESENT = 0x00000E0;
    public const int CKR_FUNCTION_FAILED = 0x0000006;

    // session state flags
    public const int CKF_RW_SESSION = (1 << 1);
    /// <summary>
    /// These are ORed into the flags argument of C_OpenSession; PKCS#11 requires CKF_SERIAL_SESSION
    /// on every session, so a read-write session passes 2 | 4 = 6.
    /// </summary>
    public const int CKF_SERIAL_SESSION = (1 << 2);

    // object class types
    public const int CKO_CERTIFICATE = 0x00000001;
    /// <summary>
    /// Values for a CKA_CLASS entry in a search or creation template, for example to restrict
    /// C_FindObjectsInit to certificates.
    /// </summary>
    public const int CKO_PUBLIC_KEY = 0x00000002;
    public const int CKO_PRIVATE_KEY = 0x00000003;

    // attribute list
    public const int CKA_CLASS = 0x00000000;
    /// <summary>
    /// Attribute type codes go into CK_ATTRIBUTE.attrtype; each entry's value and length are
    /// supplied separately through pValue and ulValueLen.
    /// </summary>
    public const int CKA_TOKEN = 0x00000001;
    public const int CKA_PRIVATE = 0x00000002;
    public const int CKA_LABEL = 0x00000003;
    public const int CKA_VALUE = 0x00000011;
    public const int CKA_ID = 0x00000102;
    public const int CKA_CERTIFICATE_TYPE = 0x00000080;
    public const int CKA_ISSUER = 0x00000081;
    public const int CKA_SERIAL_NUMBER = 0x00000082;
    public const int CKA_KEY_TYPE = 0x00000100;
    public const int CKA_SUBJECT = 0x00000101;
    public const int CKA_SENSITIVE = 0x00000103;
    public const int CKA_ENCRYPT = 0x00000104;
    public const int CKA_DECRYPT = 0x00000105;
    public const int CKA_PUBLIC_EXPONENT = 0x00000122;
    public const int CKA_PRIVATE_EXPONENT = 0x00000123;
    public const int CKA_VERIFY = 0x0000010A;
    public const int CKA_WRAP = 0x00000106;
    public const int CKA_UNWRAP = 0x00000107;
    public const int CKA_SIGN = 0x00000108;
    public const int CKA_MODULUS_BITS = 0x00000121;
    public const int CKA_EXTRACTABLE = 0x00000162;
    public const int CKA_LOCAL = 0x00000163;
    public const int CKA_MODULUS = 0x00000120;

    /// <summary>
    /// RSA private-key components in Chinese Remainder Theorem form, used when an RSA private key
    /// object is built from its parts with C_CreateObject.
    /// </summary>
    public const int CKA_PRIME_1 = 0x00000124;
    public const int CKA_PRIME_2 = 0x00000125;
    public const int CKA_EXPONENT_1 = 0x00000126;
    public const int CKA_EXPONENT_2 = 0x00000127;
    public const int CKA_COEFFICIENT = 0x00000128;

    // key types
    public const int CKK_RSA = 0x00000000;

    // Mechanism types
    public const int CKM_RSA_PKCS = 0x00000001;
    /// <summary>
    /// Key-pair generation mechanism for C_GenerateKeyPair, while CKM_RSA_PKCS serves C_SignInit
    /// and C_VerifyInit; because this value is zero, a default-initialized CK_MECHANISM already
    /// selects it.
    /// </summary>
    public const int CKM_RSA_PKCS_KEY_PAIR_GEN = 0x00000000;

    // User types
    public const int CKU_USER = 1;

    /// <summary>
    /// Delegate shape for calling a native function through a raw pointer, e.g. after
    /// Marshal.GetDelegateForFunctionPointer; the Cdecl attribute must match the native convention
    /// or the stack is not cleaned up correctly after the call.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int SETTOKENLABEL(int slotID, ulong userType, byte[] userPin, ulong userPinLen, byte[] tokenLabel);

    /// <summary>
    /// Every import below that uses this name binds to the same library, found through the normal
    /// DLL search order; if it cannot be found, the first call throws DllNotFoundException.
    /// </summary>
    public const string dllName = "eps2003csp11.dll";

    /// <summary>
    /// Pass IntPtr.Zero for default initialization; this must succeed before any other C_ call, and
    /// C_Finalize ends the library's use.
    /// </summary>
    [DllImport(dllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    public static extern int C_Initialize(IntPtr pReserved);
    [DllImport(dllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    public static extern int C_Finalize(IntPtr pReserved);
    /// <summary>
    /// The two overloads follow the PKCS#11 two-call pattern: pass IntPtr.Zero first to get only
    /// the slot count in pulCount, then allocate an int array of that size and call the array
    /// overload to fill it, with pulCount set to the number written.
    /// </summary>
    [DllImport(dllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    public static extern int C_GetSlotList(bool tokenPresent, IntPtr pSlotList, ref int pulCount);
    [DllImport(dllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    public static extern int C_GetSlotList(bool tokenPresent, [In, Out] int[] pSlotList, ref int pulCount);

    /// <summary>
    /// On success the new session handle is written into pSession; pApplication and Notify may be
    /// IntPtr.Zero when no notification callback is used.
    /// </summary>
    [DllImport(dllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    public static extern int C_OpenSession(int slotID, int flags, IntPtr pApplication, IntPtr Notify, ref UInt32 pSession);

    [DllImport(dllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    public static extern int C_CloseSession(UInt32 hSession);

    /// <summary>
    /// The PIN is marshalled as an ANSI string, and pinLen must be its byte length, because PKCS#11
    /// PINs are length-counted rather than terminator-ended.
    /// </summary>
    [DllImport(dllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    public static extern int C_Login(UInt32 hSession, UInt32 userType, string pPin, UInt32 pinLen);

    /// <summary>
    /// Fills the fixed-layout CK_TOKEN_INFO for one slot; per PKCS#11 its text fields come back
    /// blank-padded to their full widths rather than terminated.
    /// </summary>
    [DllImport(dllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    public static extern int C_GetTokenInfo(int sSlotID, ref CK_TOKEN_INFO pInfo);

    /// <summary>
    /// Each template's CK_ATTRIBUTE pValue pointers must reference unmanaged memory that stays
    /// allocated until the call returns, and each count must equal its array's length; the handles
    /// of the new public and private key objects return through the two ref parameters.
    /// </summary>
    [DllImport(dllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    public static extern int C_GenerateKeyPair(UInt32 hSession,
                                               ref CK_MECHANISM pMechanism,
                                               [In, Out] CK_ATTRIBUTE[] pPublicKeyTemplate,
                                               uint ulPublicKeyAttributeCount,
                                               [In, Out] CK_ATTRIBUTE[] pPrivateKeyTemplate,
                                               uint ulPrivateKeyAttributeCount,
                                               ref UInt32 phPublicKey,
                                               ref UInt32 phPrivateKey
                                               );

    /// <summary>
    /// Prepares a signing operation on the session with the given mechanism and private-key handle;
    /// C_Sign must follow on that same session.
    /// </summary>
    [DllImport(dllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    public static extern int C_SignInit(UInt32 hSession,
                                        ref CK_MECHANISM pMechanism,
                                        UInt32 phPrivateKey
                                        );

    /// <summary>
    /// Data is passed as an ANSI string, so ulDataLen is its byte count; per PKCS#11, a null
    /// pSignature returns only the needed length in pulSignatureLen, otherwise the buffer is filled
    /// and the length set to the bytes written, e.g. 256 for a 2048-bit RSA key.
    /// </summary>
    [DllImport(dllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    public static extern int C_Sign(UInt32 hSession,
                                   string pData,
                                   UInt32 ulDataLen,
                                   [In, Out() ]Byte[] pSignature,
                                   ref UInt32 pulSignatureLen
                                   );

    /// <summary>
    /// Verification mirrors signing: C_VerifyInit with the public-key handle, then C_Verify, which
    /// returns CKR_OK only when the signature matches the data.
    /// </summary>
    [DllImport(dllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    public static extern int C_VerifyInit(UInt32 hSession,
                                         ref CK_MECHANISM pMechanism,
                                         UInt32 phKey
                                         );

    [DllImport(dllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    public static extern int C_Verify(UInt32 hSession,
                                      string pData,
                                      UInt32 ulDataLen,
                                      Byte[] pSignature,
                                      UInt32 ulSignatureLen
                                   );

    /// <summary>
    /// Both PINs are raw byte arrays with explicit lengths, so no terminator is sent.
    /// </summary>
    [DllImport(dllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    public static extern int C_SetPIN(UInt32 hSession,      Byte[] pOldPin, UInt32 ulOldLen,Byte[] pNewPin, UInt32 ulNewLen);

    /// <summary>
    /// Object search is a three-step sequence on one session: C_FindObjectsInit with a filter
    /// template, repeated C_FindObjects until pulObjectCount is zero, then C_FindObjectsFinal
    /// before another search can begin on that session.
    /// </summary>
    [DllImport(dllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    public static extern int C_FindObjectsInit(UInt32 hSession, CK_ATTRIBUTE[] pTemplate, UInt32 ulCount);

    /// <summary>
    /// phObject is a single ref handle, so ulMaxObjectCount of 1 fits the one slot available and
    /// returns at most one object per call.
    /// </summary>
    [DllImport(dllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    public static extern int C_FindObjects(UInt32 hSession, ref Int32 phObject, UInt32 ulMaxObjectCount, ref UInt32 pulObjectCount);

    /// <summary>
    /// The template is passed as a raw pointer, so the caller marshals the CK_ATTRIBUTE entries
    /// itself; per PKCS#11, entries with a zero pValue receive only their ulValueLen, allowing a
    /// size query before a second call with buffers.
    /// </summary>
    [DllImport(dllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    public static extern int C_GetAttributeValue(UInt32 hSession, Int32 phObject, IntPtr pTemplate, UInt32 ulCount);

    [DllImport(dllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    public static extern int C_FindObjectsFinal(UInt32 hSession);


    [DllImport(dllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    public static extern int C_SetAttributeValue(UInt32 hSession, Int32 phObject, CK_ATTRIBUTE[] pTemplate, UInt32 ulCount);

    /// <summary>
    /// The handle of the newly created object is written into phObject.
    /// </summary>
    [DllImport(dllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    public static extern int C_CreateObject(UInt32 hSession, [In, Out] CK_ATTRIBUTE[] pTemplate, UInt32 ulCount, ref UInt32 phObject);


    [DllImport(dllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    public static extern int C_DestroyObject(UInt32 hSession, Int32 hObject);


    /// <summary>
    /// Returns through the ref parameter a pointer to the library's table of auxiliary function
    /// pointers, laid out as AUX_FUNC_LIST; calling it requires compiling with unsafe code enabled.
    /// </summary>
    [DllImport(dllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int E_GetAuxFunctionList(ref AUX_FUNC_LIST* auxfunlist);

    /// <summary>
    /// Windows CryptoAPI provider enumeration: call with increasing dwIndex until it returns false;
    /// a first call with IntPtr.Zero for the name buffer sets pcbProvName to the size to allocate.
    /// </summary>
    [DllImport("Advapi32.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
    public static extern unsafe bool CryptEnumProviders(uint dwIndex, uint* pdwReserved, uint dwFlags, uint* pdwProvType, IntPtr pszProvName, int* pcbProvName);

    /// <summary>
    /// Pack = 1 removes padding so the managed layout matches the native packed structure; this one
    /// is two bytes, major then minor.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct CK_VERSION
    {
        public byte major;
        public byte minor;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct CK_INFO
    {
        public CK_VERSION cryptokiVersion;
        public Byte[] manufacturerID;
        public Char[] flags;
        public Byte libraryDescription;
        public CK_VERSION libraryVersion;
    };

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct CK_SLOT_INFO
    {
        public Byte[] slotDescription;
        public Byte[] manufacturerID;
        public bool flags;
        public CK_VERSION hardwareVersion;
        public CK_VERSION firmwareVersion;
    };

    /// <summary>
    /// CharSet.Ansi with ByValTStr reads each fixed-width character array inline; the widths 32,
    /// 32, 16, 16 and the final 16 must match the native structure exactly, or every later field is
    /// read at the wrong offset.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    public struct CK_TOKEN_INFO
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string token_label;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string manufacturerID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string model;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string serialNumber;
        public UInt32 flags;
        public UInt32 ulMaxSessionCount;
        public UInt32 ulSessionCount;
        public UInt32 ulMaxRwSessionCount;
        public UInt32 ulRwSessionCount;
        public UInt32 ulMaxPinLen;
        public UInt32 ulMinPinLen;
        public UInt32 ulTotalPublicMemory;
        public UInt32 ulFreePublicMemory;
        public UInt32 ulTotalPrivateMemory;
        public UInt32 ulFreePrivateMemory;
        public CK_VERSION hardwareVersion;
        public CK_VERSION firmwareVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string utcTime;
    };

    /// <summary>
    /// For mechanisms without parameters, such as CKM_RSA_PKCS, pParameter is IntPtr.Zero and
    /// ulParameterLen is zero.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct CK_MECHANISM
    {
        public UInt32 mechanism;
        public IntPtr pParameter;
        public UInt32 ulParameterLen;
    };

    /// <summary>
    /// A version followed by twenty function pointers in table order; with Pack = 1 the first
    /// pointer sits directly after the two version bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct AUX_FUNC_LIST
    {
        public CK_VERSION version;
        public IntPtr pFunc0;
        public IntPtr pFunc1;
        public IntPtr pFunc2;
        public IntPtr pFunc3;
        public IntPtr pFunc4;
        public IntPtr pFunc5;
        public IntPtr pFunc6;
        public IntPtr pFunc7;
        public IntPtr pFunc8;
        public IntPtr pFunc9;
        public IntPtr pFunc10;
        public IntPtr pFunc11;
        public IntPtr pFunc12;
        public IntPtr pFunc13;
        public IntPtr pFunc14;
        public IntPtr pFunc15;
        public IntPtr pFunc16;
        public IntPtr pFunc17;
        public IntPtr pFunc18;
        public IntPtr pFunc19;
    };


    /// <summary>
    /// One template entry, holding the attribute type, a pointer to its value, and the value's
    /// length in bytes; with Pack = 1 it is 4 + 8 + 4 = 16 bytes in a 64-bit process and 12 bytes
    /// in a 32-bit one.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct CK_ATTRIBUTE
    {
        [MarshalAs(UnmanagedType.U4)] public UInt32 attrtype;
        [MarshalAs(UnmanagedType.SysInt)] public IntPtr pValue;
        [MarshalAs(UnmanagedType.U4)] public UInt32 ulValueLen;
    };
}
