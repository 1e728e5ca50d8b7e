using System;

namespace PKISigning
{
    public class BioDevices
    {
        public string GetList(string data) { throw new NotImplementedException("Fingerprint devices: getbiodevices and bioscan"); }
        public string CaptureBio(string data) { throw new NotImplementedException("Fingerprint devices: getbiodevices and bioscan"); }
    }
}
