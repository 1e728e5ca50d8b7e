using System;
using System.Xml.Linq;

public class _Json
{
    public static XElement GetXmlFromJson(string json) { throw new NotImplementedException("Fingerprint devices: getbiodevices and bioscan"); }
}
