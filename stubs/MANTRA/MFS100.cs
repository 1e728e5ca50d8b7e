// Stand-in for the Mantra MFS100 fingerprint SDK (MANTRA.MFS100): only the members CASH calls. The device is
// "connected" while env MFS100_IMAGE names an existing finger image (binary PGM); AutoCapture answers from that file.
using System;
using System.Drawing;
using System.IO;

namespace MANTRA
{
    public delegate void MFS100AttachedEvent();
    public delegate void MFS100DetachedEvent();

    public class DeviceInfo
    {
        public string SerialNo { get; set; }
        public string Make { get; set; }
        public string Model { get; set; }
    }

    public class FingerData
    {
        public byte[] ISOTemplate { get; set; }
        public Image FingerImage { get; set; }
        public int Quality { get; set; }
    }

    public class MFS100 : IDisposable
    {
#pragma warning disable 67 // no hot-plug here: the image setting is read on each call
        public event MFS100AttachedEvent OnMFS100Attached;
        public event MFS100DetachedEvent OnMFS100Detached;
#pragma warning restore 67
        static string ImagePath { get { return Environment.GetEnvironmentVariable("MFS100_IMAGE"); } }

        public int Init() { return IsConnected() ? 0 : -1; }
        public bool IsConnected() { return File.Exists(ImagePath); }
        public DeviceInfo GetDeviceInfo() { return new DeviceInfo { SerialNo = Path.GetFileNameWithoutExtension(ImagePath), Make = "MANTRA", Model = "MFS100" }; }

        public string GetErrorMsg(int errorCode)
        {
            return errorCode == -1 ? "No device connected" : errorCode == -2 ? "Capture timeout: finger quality too low" : "Unknown error " + errorCode;
        }

        public int AutoCapture(ref FingerData fingerData, int quality, int timeout, bool detectFinger)
        {
            if (!IsConnected()) return -1;
            FingerImage f = new FingerImage(ImagePath);
            if (f.Quality < quality) return -2;
            Bitmap bmp = new Bitmap(f.Width, f.Height);
            for (int i = 0; i < f.Pixels.Length; i++) bmp.SetPixel(i % f.Width, i / f.Width, Color.FromArgb(f.Pixels[i], f.Pixels[i], f.Pixels[i]));
            fingerData = new FingerData { ISOTemplate = f.Iso, FingerImage = bmp, Quality = f.Quality };
            return 0;
        }

        public int StopCapture() { return 0; }
        public int Uninit() { return 0; }
        public void Dispose() { }
    }
}
