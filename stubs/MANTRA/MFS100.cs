// Stand-in for the Mantra MFS100 fingerprint SDK (MANTRA.MFS100): only the members CASH calls.
using System;
using System.Drawing;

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
        public event MFS100AttachedEvent OnMFS100Attached;
        public event MFS100DetachedEvent OnMFS100Detached;
        public int Init() { throw new NotImplementedException("Fingerprint devices: getbiodevices and bioscan"); }
        public bool IsConnected() { throw new NotImplementedException("Fingerprint devices: getbiodevices and bioscan"); }
        public DeviceInfo GetDeviceInfo() { throw new NotImplementedException("Fingerprint devices: getbiodevices and bioscan"); }
        public string GetErrorMsg(int errorCode) { throw new NotImplementedException("Fingerprint devices: getbiodevices and bioscan"); }
        public int AutoCapture(ref FingerData fingerData, int quality, int timeout, bool detectFinger) { throw new NotImplementedException("Fingerprint devices: getbiodevices and bioscan"); }
        public int StopCapture() { throw new NotImplementedException("Fingerprint devices: getbiodevices and bioscan"); }
        public int Uninit() { throw new NotImplementedException("Fingerprint devices: getbiodevices and bioscan"); }
        public void Dispose() { throw new NotImplementedException("Fingerprint devices: getbiodevices and bioscan"); }
    }
}
