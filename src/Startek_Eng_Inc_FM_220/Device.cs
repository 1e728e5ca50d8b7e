/*
 * Drives the scanner through the native calls declared in FM220_Native, holding the connection,
 * capture and image handles as int fields that Connect creates and Disconnect destroys. Scan polls
 * the sensor until a finger is captured and refreshes the preview image on each poll. It then
 * reads a template, trims it to the length stored in its header bytes, and returns it as Base64
 * with the image quality. Scan reuses the handles, so it needs a prior successful Connect.
 * IsConnected only checks that the connection handle is non-zero and does not query the device.
 */
using System;
using System.Drawing;

namespace Startek_Eng_Inc_FM_220
{
    public class Message
    {
        public bool IsSuccess { get; set; }
        public string Text { get; set; }
        public string SerialNo = "";
    }
    public class BioData
    {
        public string Base64Data { get; set; }
        public System.Drawing.Bitmap Image { get; set; }

        public int NFIQ = 0;
    }
    public class Device
    {
        string SendFP1;
        string devsrno;
        string imgFP;

        /// <summary>
        /// Template buffer of 1025 bytes, handed to native code by reference to its first byte.
        /// Scan replaces it with a fresh buffer before each capture and with the trimmed copy after
        /// a successful read.
        /// </summary>
        byte[] FPTmpl1 = new byte[1025];
        byte[] FPTmplM = new byte[1025];

        //This handle is unique for each data of fingerprint template    
        int m_hConnect = 0, hFPCapture = 0;

        /// <summary>
        /// Handle of the native image used for previews, where 0 means none exists.
        /// </summary>
        int hFPImage = 0;
        int mScore = 0;
        bool MatchRes = false;

        string errDesc;
        int nfiq = 0;
        public bool IsConnected()
        {
            if (m_hConnect == 0)
            { return false; }
            return true;
        }
        public Message Connect()
        {
            Message outmsg = new Message();
            // Disconnect runs first and zeroes the handle fields, so the cleanup below normally
            // finds nothing left to free.
            Disconnect();
            try
            {
                //clear previous connection say fingerprint device already connected 
                if (m_hConnect != 0)
                    FM220_Native.FP_DisconnectCaptureDriver(m_hConnect);
                try
                {
                    //This unique ID is created for each data of fingerprint template
                    if (hFPImage != 0)
                    {
                        FM220_Native.FP_DestroyImageHandle(m_hConnect, hFPImage);
                        hFPImage = 0;
                    }
                }
                catch { }

                try
                {
                    if (hFPCapture != 0)
                    {
                        FM220_Native.FP_DestroyCaptureHandle(m_hConnect, hFPCapture);
                    }
                }
                catch { }

                //Connects to the Fingerprint module		
                m_hConnect = FM220_Native.FP_ConnectCaptureDriver(0);
                // A zero handle means no scanner was found. The early returns below leave any
                // handles already created in the fields for the next Connect or Disconnect to
                // free.
                if (m_hConnect == 0)
                {
                    outmsg.Text = "Fingerprint device not connected to your PC";
                    outmsg.IsSuccess = false;
                    FM220_Native.FP_DisconnectCaptureDriver(m_hConnect);
                    return outmsg;
                }

                hFPCapture = FM220_Native.FP_CreateCaptureHandle(m_hConnect);
                if (hFPCapture == 0)
                {
                    outmsg.Text = "Please reconnect device to PC and try again";
                    outmsg.IsSuccess = false;
                    return outmsg;
                }

                // Creates a gray-level image handle (GRAY_IMAGE is 8) with size argument 10, which
                // ShowFPImage fills and draws for previews.
                this.hFPImage = FM220_Native.FP_CreateImageHandle(m_hConnect, (byte)(FM220_Native.GRAY_IMAGE), 10);
                if (this.hFPImage == 0)
                {
                    outmsg.Text = "Error:- Preparing in Fingerprint Device";
                    outmsg.IsSuccess = false;
                    return outmsg;
                }

                // The serial is read into a 9-byte buffer and decoded as UTF-8 with a length of 7,
                // 8 or 9. The length is 8 when byte 7 is non-zero and 9 when byte 8 is non-zero,
                // whatever byte 7 holds, so with both zero only the first 7 bytes are used.
                byte[] id = new byte[9];
                FM220_Native.FP_GetSerialNumber(id);

                int k = 7;
                if (id[7] != 0)
                    k = 8;
                if (id[8] != 0)
                    k = 9;
                string s = System.Text.Encoding.UTF8.GetString(id, 0, k);
                devsrno = s;
                outmsg.SerialNo = devsrno;
                outmsg.Text = "Device connected and ready";
                outmsg.IsSuccess = true;
            }
            catch (System.Exception ex)
            {
                outmsg.IsSuccess = false;
                outmsg.Text = "Error in Connect :-" + ex.Message;
            }
            return outmsg;
        }
        public Message Disconnect()
        {
            Message outmsg = new Message();
            try
            {
                //Free the resources allocated

                if (hFPImage != 0)
                {
                    // Image and capture handles are destroyed before the connection they belong
                    // to, since each destroy call still passes m_hConnect.
                    FM220_Native.FP_DestroyImageHandle(m_hConnect, hFPImage);
                    hFPImage = 0;
                }

                if (hFPCapture != 0)
                {
                    FM220_Native.FP_DestroyCaptureHandle(m_hConnect, hFPCapture);
                    hFPCapture = 0;
                }

                //Disconnects the Fingerprint module
                FM220_Native.FP_DisconnectCaptureDriver(m_hConnect);

                m_hConnect = 0;
                GC.Collect();

                outmsg.Text = "Device dis-connected from PC";
                outmsg.IsSuccess = true;
            }
            catch (System.Exception ex)
            {
                outmsg.IsSuccess = false;
                outmsg.Text = ex.Message;
            }
            return outmsg;
        }

        public Message Scan(ref BioData biodata)
        {
            Message outmsg = new Message();
            try
            {

                int d;
                int ret = 0;

                // If Connect did not read the serial, it is read here with the same 7-to-9 byte
                // rule, so the success message can carry it.
                if (string.IsNullOrEmpty(devsrno))
                {
                    byte[] id = new byte[9];
                    FM220_Native.FP_GetSerialNumber(id);
                    int k = 7;
                    if (id[7] != 0)
                        k = 8;
                    if (id[8] != 0)
                        k = 9;
                    string s = System.Text.Encoding.UTF8.GetString(id, 0, k);
                    devsrno = s;
                }


                FPTmpl1 = new byte[1025];
                ret = 0;
                int wait = 0;
                // Makes up to 5 attempts, and each one polls the sensor every 500 ms for at most
                // 40 tries, so a single attempt can wait about 20 seconds.
                for (int j = 0; j < 5; j++)
                {
                    wait = 0;
                    do
                    {
                        System.Threading.Thread.Sleep(500);
                        // FP_Capture returns 0 once a finger is captured. The preview is redrawn
                        // after every poll and the previous bitmap held in biodata is disposed, so
                        // biodata.Image holds the latest frame.
                        d = FM220_Native.FP_Capture(m_hConnect, hFPCapture);
                        System.Drawing.Bitmap image = ShowFPImage();
                        if (image != null)
                        {
                            if (biodata.Image != null)
                                biodata.Image.Dispose();
                            biodata.Image = image;
                        }
                        wait++;
                    }
                    while ((d != 0) && (wait < 40));
                    // If there is no capture within 40 polls, all attempts end at once with ret 0,
                    // reported as a time-out. Only a failed template read moves on to the next
                    // attempt.
                    if (d != 0)
                    {
                        ret = 0;
                        break;
                    }
                    else
                    {
                        short code = 0;
                        // Mode 1 asks for the template, which is written into FPTmpl1 starting at
                        // byte 0, and a return of 0 means it was read.
                        d = FM220_Native.FP_GetTemplate(m_hConnect, ref FPTmpl1[0], 1, ref code);
                        if (d == 0)
                        {
                            nfiq = FM220_Native.FP_GetImageQuality(m_hConnect);
                            ret = 1;

                            // Bytes 10 and 11 hold the template length high byte first. For
                            // example, 0x01 and 0x2C give 256 + 44 = 300, and that many leading
                            // bytes are copied, so the Base64 covers only the filled part of the
                            // buffer.
                            byte[] byData = new byte[FPTmpl1[10] * (256) + FPTmpl1[11]];
                            int len = FPTmpl1[10] * (256) + FPTmpl1[11];
                            for (int i = 0; i < len; i++)
                            { byData[i] = FPTmpl1[i]; }

                            FPTmpl1 = byData;
                            SendFP1 = System.Convert.ToBase64String(byData);
                            biodata.Base64Data = SendFP1;
                            biodata.NFIQ = nfiq;
                            break;
                        }
                    }
                }

                // ret is 1 only when a template was read. A time-out, or five failed template
                // reads, leaves it at 0.
                if (ret == 1)
                {
                    outmsg.Text = "FMR captured successfully.";
                    outmsg.IsSuccess = true;
                    outmsg.SerialNo = devsrno;
                    GC.Collect();
                }
                else
                {
                    SendFP1 = "";
                    outmsg.Text = "Capture Failed- Time Out";
                    outmsg.IsSuccess = false;
                }
            }
            catch (System.Exception g)
            {
                outmsg.Text = "Error in Scan -" + g.Message;
                outmsg.IsSuccess = false;
            }
            finally
            {
                GC.Collect();
            }
            return outmsg;
        }

        /// <summary>
        /// Reads the latest frame into the native image handle and has the driver paint it onto a
        /// new 264 by 324 bitmap through the bitmap's device context. Any exception gives null,
        /// which Scan treats as no new frame.
        /// </summary>
        private System.Drawing.Bitmap ShowFPImage()
        {
            try
            {
                int imageWidth = 0;
                int imageHeight = 0;

                FM220_Native.FP_GetImage(m_hConnect, hFPImage);

                imageWidth = 264;
                imageHeight = 324;

                //Paint the image on the bitmap
                Bitmap bmp = new Bitmap(imageWidth, imageHeight);

                using (Graphics g = Graphics.FromImage(bmp))
                {
                    // The HDC is cast to int to match the native signature, and it must be
                    // released before the Graphics or bitmap is used again.
                    IntPtr hdc = g.GetHdc();

                    FM220_Native.FP_DisplayImage(m_hConnect, (int)hdc, hFPImage, 0, 0,
                        imageWidth, imageHeight);
                    g.ReleaseHdc(hdc);
                }
                return bmp;
            }
            catch
            {
                return null;
            }
        }



    }
}
