/*
 * Turns a JSON object into a root XElement with one child per top-level key; a key that is not a
 * valid XML name makes XElement throw.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
using System.Xml.Linq;

public class _Json
{
    public static XElement GetXmlFromJson(string json)
    {
        Dictionary<string, object> fields = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
        return new XElement("root", fields.Select(f => new XElement(f.Key, f.Value)));
    }
}
