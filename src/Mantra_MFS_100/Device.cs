/*
 * Wraps a MANTRA.MFS100 scanner object behind connect, disconnect and scan calls that report
 * results as Message objects instead of throwing. Connect builds a fresh scanner object, hooks its
 * attach and detach events back to Connect and Disconnect, and initialises it. Scan then captures
 * one finger in auto mode and fills a caller's BioData with the ISO template as Base64, the image
 * and the quality. The scanner object is the shared state. Scan expects Connect to have created
 * it, and IsConnected reports false when it is missing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;


namespace Mantra_MFS_100
{
    /// <summary>
    /// Result of a device call. IsSuccess and Text are set on every path, while SerialNo and
    /// DeviceName are set only by a successful Connect.
    /// </summary>
    public class Message
    {
        public bool IsSuccess { get; set; }
        public string Text { get; set; }
        public string SerialNo = "";
        public string DeviceName = "";
    }

    /// <summary>
    /// Capture output passed by ref into Scan. When Scan fails, it resets this to a null image,
    /// empty Base64 and quality 0.
    /// </summary>
    public class BioData
    {
        public string Base64Data { get; set; }
        public Bitmap Image { get; set; }
        public int Quality = 0;
    }

    public class Device
    {
        #region Variables
        /// <summary>
        /// Native scanner object. It is null before Connect and after a successful Disconnect.
        /// </summary>
        private MANTRA.MFS100 mfs100 = null;
        /// <summary>
        /// The quality threshold and timeout are passed to AutoCapture on each Scan.
        /// </summary>
        private int quality = 21;
        private int timeout = 8000;
        private byte[] ISOTemplate = null;
        private byte[] ANSITemplate = null;
        private MANTRA.DeviceInfo deviceInfo = null;
        private string key = "";
        private int MatchThreshold = 14000;

        public BioData _biodata = new BioData();
        #endregion

        #region Connectivity
        /// <summary>
        /// Calling through a null scanner object throws, and the catch turns that into false, so
        /// this returns false before Connect instead of throwing.
        /// </summary>
        public bool IsConnected()
        {
            try
            {
                return mfs100.IsConnected();
            }
            catch
            {
                return false;
            }
        }
        public Message Connect()
        {
            Message outmsg = new Message();
            try
            {
                // An existing scanner object is stopped, uninitialised and disposed first, so a
                // repeated call releases the previous instance before creating another.
                if (mfs100 != null)
                    Disconnect();
                mfs100 = new MANTRA.MFS100();
                // The attach and detach handlers call Connect and Disconnect, so plugging the
                // scanner in or out rebuilds or releases this object on its own.
                mfs100.OnMFS100Attached += OnMFS100Attached;
                mfs100.OnMFS100Detached += OnMFS100Detached;
                // Init returns 0 on success. Any other code is turned into text by GetErrorMsg,
                // and the device is not queried further.
                int ret = mfs100.Init();

                if (ret != 0)
                {
                    outmsg.IsSuccess = false;
                    outmsg.Text = mfs100.GetErrorMsg(ret);
                }
                else if (mfs100.IsConnected())
                {
                    // Device info is kept in the field as well as copied into the message, with
                    // make and model joined by one space.
                    deviceInfo = mfs100.GetDeviceInfo();
                    outmsg.SerialNo = deviceInfo.SerialNo;
                    outmsg.DeviceName = (deviceInfo.Make + " " + deviceInfo.Model);
                    outmsg.Text = "Device Connected and ready";
                    outmsg.IsSuccess = true;
                }
                else
                {
                    outmsg.Text = "Device not connected to your PC";
                    outmsg.IsSuccess = false;
                }
            }
            catch (Exception ex)
            {
                outmsg.IsSuccess = false;
                outmsg.Text = "failed:" + ex.Message;
            }
            return outmsg;
        }

        public Message Disconnect()
        {
            Message outmsg = new Message();
            try
            {
                // If mfs100 is null, this first call throws, the catch reports IsSuccess false
                // with the same text, and the field stays null.
                mfs100.StopCapture();
                mfs100.Uninit();
                mfs100.Dispose();
                mfs100 = null;
                outmsg.Text = "Device disconnected";
                outmsg.IsSuccess = true;
            }
            catch (Exception)
            {
                outmsg.Text = "Device disconnected";
                outmsg.IsSuccess = false;
            }
            return outmsg;
        }
        #endregion

        public Message Scan(ref BioData biodata)
        {
            Message outmsg = new Message();
            try
            {
                // Init is repeated before each capture and any exception from it is ignored. If
                // mfs100 is null, the exception from AutoCapture in the next block reports the
                // failure instead.
                mfs100.Init();
            }
            catch { }
            try
            {
                ISOTemplate = null;

                // Call Start Capture (Auto Mode)
                MANTRA.FingerData objFingerData = new MANTRA.FingerData();
                // Waits until a finger meets the quality threshold or the timeout runs out, and a
                // non-zero return is an error code. StopCapture runs either way, so the sensor is
                // not left capturing.
                int ret = mfs100.AutoCapture(ref objFingerData, quality, timeout, false);
                mfs100.StopCapture();

                if (ret != 0)
                {
                    outmsg.IsSuccess = false;
                    outmsg.Text = mfs100.GetErrorMsg(ret);
                    biodata.Image = null;
                    biodata.Base64Data = "";
                    biodata.Quality = 0;
                }

                if (ret == 0)
                {
                    // The template is copied into the field before Base64 encoding, so ISOTemplate
                    // holds the latest successful capture and is null after a failed one.
                    ISOTemplate = new byte[objFingerData.ISOTemplate.Length];
                    objFingerData.ISOTemplate.CopyTo(ISOTemplate, 0);
                    biodata.Image = (Bitmap)objFingerData.FingerImage;
                    biodata.Base64Data = Convert.ToBase64String(ISOTemplate);
                    biodata.Quality = objFingerData.Quality;
                    outmsg.Text = "Bio data captured Successfully";
                    outmsg.IsSuccess = true;
                }
            }
            catch (Exception ex)
            {
                outmsg.IsSuccess = false;
                outmsg.Text = "failed:" + ex.Message;
                biodata.Image = null;
                biodata.Base64Data = "";
                biodata.Quality = 0;
            }
            finally
            {
                GC.Collect();
            }
            return outmsg;
        }



        #region Event
        /// <summary>
        /// Raised by the scanner object when a device is plugged in. Reconnecting disposes the
        /// instance that raised the event and replaces it with a new one.
        /// </summary>
        private void OnMFS100Attached()
        {
            Connect();
        }

        private void OnMFS100Detached()
        {
            Disconnect();
        }

        private void OnCaptureCompleted(bool status, int errorCode, string errorMsg, MANTRA.FingerData fingerprintData)
        {
            try
            {
                if (status)
                {
                }
                else
                {
                }
            }
            catch { }
        }





        #endregion

    }
}
