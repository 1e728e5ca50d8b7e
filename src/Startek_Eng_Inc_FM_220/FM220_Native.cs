/*
 * Declares the entry points of FM220api.dll for platform invoke, grouped by purpose, together with
 * the driver's status codes and settings as static fields. Every handle is a plain int. The
 * connection handle from FP_ConnectCaptureDriver is the first argument to all calls except
 * FP_ConnectCaptureDriver and FP_GetSerialNumber, and capture, image and enroll handles are
 * created and destroyed against it. Device compares status results with 0, the value of OK.
 * Template and code buffers are passed as ref byte to the first element of a byte array, so the
 * native side receives the array's start address and writes in place.
 */
using System.Runtime.InteropServices;


namespace Startek_Eng_Inc_FM_220
{
    internal static class FM220_Native
    {
        //
        // For TEST
        //	
        [DllImport("FM220api.dll", EntryPoint = "FP_Diagnose")]
        public static extern int FP_Diagnose(int hConnect);

        [DllImport("FM220api.dll", EntryPoint = "FP_Snap")]
        public static extern int FP_Snap(int hConnect);

        [DllImport("FM220api.dll", EntryPoint = "FP_CreateCaptureHandle")]
        public static extern int FP_CreateCaptureHandle(int hConnect);

        /// <summary>
        /// Polled by Device.Scan, which treats 0 as a completed capture and keeps polling on any
        /// other value.
        /// </summary>
        [DllImport("FM220api.dll", EntryPoint = "FP_Capture")]
        public static extern int FP_Capture(int hConnect, int hFPCapture);

        [DllImport("FM220api.dll", EntryPoint = "FP_DestroyCaptureHandle")]
        public static extern int FP_DestroyCaptureHandle(int hConnect, int hFPCapture);

        [DllImport("FM220api.dll", EntryPoint = "FP_GetPrimaryCode")]
        public static extern int FP_GetPrimaryCode(int hConnect, ref byte p_code);


        //
        // For TEMPLATE
        //
        [DllImport("FM220api.dll", EntryPoint = "FP_GetTemplate")]
        public static extern int FP_GetTemplate(int hConnect, ref byte minu_code, short mode, ref short ci);

        //
        // For IMAGE
        //
        [DllImport("FM220api.dll", EntryPoint = "FP_CreateImageHandle")]
        public static extern int FP_CreateImageHandle(int hConnect, byte mode, short wSize);

        /// <summary>
        /// Fills the given image handle with the current sensor frame, and Device calls
        /// FP_DisplayImage after it to paint that handle.
        /// </summary>
        [DllImport("FM220api.dll", EntryPoint = "FP_GetImage")]
        public static extern int FP_GetImage(int hConnect, int hFPImage);

        [DllImport("FM220api.dll", EntryPoint = "FP_DestroyImageHandle")]
        public static extern int FP_DestroyImageHandle(int hConnect, int hFPImage);

        //
        // Enroll
        //
        [DllImport("FM220api.dll", EntryPoint = "FP_CreateEnrollHandle")]
        public static extern int FP_CreateEnrollHandle(int hConnect, int mode);

        [DllImport("FM220api.dll", EntryPoint = "FP_Enroll")]
        public static extern int FP_Enroll(int hConnect, int hFPEnroll, ref byte p_code, ref byte fp_code);

        [DllImport("FM220api.dll", EntryPoint = "FP_EnrollEx")]
        public static extern int FP_EnrollEx(int hConnect, int hFPEnroll, ref byte fp_code, ref byte fp_iso, short mode);

        [DllImport("FM220api.dll", EntryPoint = "FP_DestroyEnrollHandle")]
        public static extern int FP_DestroyEnrollHandle(int hConnect, int hFPEnroll);

        //
        // Match
        //
        [DllImport("FM220api.dll", EntryPoint = "FP_ImageMatch")]
        public static extern int FP_ImageMatch(int hConnect, ref byte fp_code, int nSecurity);

        [DllImport("FM220api.dll", EntryPoint = "FP_CodeMatch")]
        public static extern int FP_CodeMatch(int hConnect, ref byte p_code, ref byte fp_code, int nSecurity);

        /// <summary>
        /// The Ex match variants return a score by reference alongside the status.
        /// </summary>
        [DllImport("FM220api.dll", EntryPoint = "FP_ImageMatchEx")]
        public static extern int FP_ImageMatchEx(int hConnect, ref byte fp_code, int security, ref int nScore);

        [DllImport("FM220api.dll", EntryPoint = "FP_CodeMatchEx")]
        public static extern int FP_CodeMatchEx(int hConnect, ref byte p_code, ref byte fp_code, int nSecurity, ref int nScore);

        //
        // Utility
        //
        [DllImport("FM220api.dll", EntryPoint = "FP_CheckBlank")]
        public static extern int FP_CheckBlank(int hConnect);

        [DllImport("FM220api.dll", EntryPoint = "FP_SaveImage")]
        public static extern int FP_SaveImage(int hConnect, int hFPImage, string FileType, string szFilename);

        /// <summary>
        /// hDC is an int, so a managed HDC must be cast from IntPtr. SetLastError lets
        /// Marshal.GetLastWin32Error read a failure code after this call.
        /// </summary>
        [DllImport("FM220api.dll", EntryPoint = "FP_DisplayImage", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern int FP_DisplayImage(int hConnect, int hDC, int hFPImage, int nStartX, int nStartY, int nDestWidth, int nDestHeight);

        //
        // For Project
        //
        [DllImport("FM220api.dll", EntryPoint = "FP_ConnectCaptureDriver")]
        public static extern int FP_ConnectCaptureDriver(int reserved);

        /// <summary>
        /// Declared void, so no status comes back to check.
        /// </summary>
        [DllImport("FM220api.dll", EntryPoint = "FP_DisconnectCaptureDriver")]
        public static extern void FP_DisconnectCaptureDriver(int hConnect);

        /// <summary>
        /// String file names are marshalled as ANSI, the default character set for DllImport in C#.
        /// </summary>
        [DllImport("FM220api.dll", EntryPoint = "FP_SaveM1minutia")]
        public static extern short FP_SaveM1minutia(int hConnect, string Filename, ref byte minu_code);

        [DllImport("FM220api.dll", EntryPoint = "FP_LoadM1minutia")]
        public static extern short FP_LoadM1minutia(int hConnect, string Filename, ref byte minu_code);

        /// <summary>
        /// No EntryPoint is given, so the method name itself is looked up in the DLL. The byte
        /// array is pinned and passed as a pointer, and Device supplies a 9-byte buffer that the
        /// native side fills in place.
        /// </summary>
        [DllImport("FM220api.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern int FP_GetSerialNumber(byte[] sn);

        /// <summary>
        /// Device calls this after a successful template read and stores the result as the NFIQ
        /// value.
        /// </summary>
        [DllImport("FM220api.dll", EntryPoint = "FP_GetImageQuality")]
        public static extern int FP_GetImageQuality(int hConnect);




        //
        // Constants
        //
        public static int FP_CODE_LENGTH_FM220 = 512;
        public static int FP_CODE_LENGTH_FCP201 = 120;


        /// <summary>
        /// Several status codes share a value: FAIL, Cancel, S_DOMAIN_ERR and S_NOT_SUPPORTED are
        /// all -1, so a returned value cannot tell them apart. These are static int fields, not
        /// const, so code in the assembly can change them.
        /// </summary>
        public static int OK = 0;
        public static int FAIL = -1;
        public static int Cancel = -1;

        public static int S_DOMAIN_ERR = -1;
        public static int D_RANGE_ERR = -2;
        public static int S_MEM_ERR = -3;
        public static int S_FILE_ERR = -4;
        public static int S_COMM_ERR = -5;
        public static int S_CHKSUM_ERR = -6;
        public static int S_TIME_OUT = -7;
        public static int S_PRINT_ERR = -8;
        public static int S_KEYCARD_CHECK_FAIL = -10;
        public static int S_EMPTY_IMAGE_SET = -11;
        public static int S_FPSET_INVALID = -21;
        public static int S_FPCODE_INVALID = -22;
        public static int S_FP_INVALID = -23;
        public static int S_SECURITY_ERR = -24;

        public static int S_NOT_SUPPORTED = -1;
        public static int S_VALID = 1;
        public static int S_INVALID = 255;

        public static int U_LEFT = -41;
        public static int U_RIGHT = -42;
        public static int U_UP = -43;
        public static int U_DOWN = -44;

        public static int U_INSUFFICIENT_FP = -31;
        public static int U_NOT_YET = -32;
        /// <summary>
        /// The U_CLASS values are the character codes of the letters in their names, for example
        /// 0x41 is 'A' and 0x52 is 'R'.
        /// </summary>
        public static int U_CLASS_A = 0x41;
        public static int U_CLASS_B = 0x42;
        public static int U_CLASS_C = 0x43;
        public static int U_CLASS_D = 0x44;
        public static int U_CLASS_E = 0x45;
        public static int U_CLASS_R = 0x52;

        public static int SECURITY_A = 1;
        public static int SECURITY_B = 2;
        public static int SECURITY_C = 3;
        public static int SECURITY_D = 4;
        public static int SECURITY_E = 5;
        public static int SECURITY_M = 30;
        public static int SECURITY_R = 40;

        public static int FP_IMAGE_WIDTH = 256;
        public static int FP_IMAGE_HEIGHT = 256;
        public static int SAMPLED_FP_IMAGE_WIDTH = 128;
        public static int SAMPLED_FP_IMAGE_HEIGHT = 144;
        public static int GRAY_IMAGE_SIZE = 0x12000;
        public static int BIN_IMAGE_SIZE = 0x2400;

        public static int LARGE = 10;
        public static int SMALL = 11;
        public static int RAW = 12;
        public static int BMP = 13;

        /// <summary>
        /// GRAY_IMAGE is the mode Device passes, cast to byte, when it creates its preview image
        /// handle.
        /// </summary>
        public static int GRAY_IMAGE = 8;
        public static int BIN_IMAGE = 1;

        public static int DEFAULT_MODE = 0;
        public static int FP_CODE_LENGTH = 256;

        // position codes

        public static int U_POSITION_CHECK_MASK = 0x2F00;
        /// <summary>
        /// Each position flag is a single bit inside U_POSITION_CHECK_MASK (0x2000 | 0x0800 |
        /// 0x0400 | 0x0200 | 0x0100 = 0x2F00), and combined values are ORs of them, e.g.
        /// TOO_LOW_RIGHT is 0x0100 | 0x0400 = 0x0500.
        /// </summary>
        public static int U_POSITION_NO_FP = 0x2000;
        public static int U_POSITION_TOO_LOW = 0x0100;
        public static int U_POSITION_TOO_TOP = 0x0200;
        public static int U_POSITION_TOO_RIGHT = 0x0400;
        public static int U_POSITION_TOO_LEFT = 0x0800;
        public static int U_POSITION_TOO_LOW_RIGHT = (U_POSITION_TOO_LOW | U_POSITION_TOO_RIGHT);
        public static int U_POSITION_TOO_LOW_LEFT = (U_POSITION_TOO_LOW | U_POSITION_TOO_LEFT);
        public static int U_POSITION_TOO_TOP_RIGHT = (U_POSITION_TOO_TOP | U_POSITION_TOO_RIGHT);
        public static int U_POSITION_TOO_TOP_LEFT = (U_POSITION_TOO_TOP | U_POSITION_TOO_LEFT);

        /// <summary>
        /// Density values sit inside mask 0xE0 but are not single bits: 0x60 equals 0x20 | 0x40, so
        /// testing bit 0x20 alone would also match LITTLE_LIGHT.
        /// </summary>
        public static int U_DENSITY_CHECK_MASK = 0xE0;
        public static int U_DENSITY_TOO_DARK = 0x20;
        public static int U_DENSITY_TOO_LIGHT = 0x40;
        public static int U_DENSITY_LITTLE_LIGHT = 0x60;
        public static int U_DENSITY_AMBIGUOUS = 0x80;
    }



}
