using System.Xml;

namespace Obdalia.Int.Platform.BSPSAPB1SL.Tests
{
    /// <summary>Builds the requests that the host hands to the plug-in.</summary>
    public static class Host
    {
        /// <summary>A request whose Parameters carry the given name/value pairs of one Type.</summary>
        public static XmlNode Request(string type, params string[] nameValues)
        {
            var doc = new XmlDocument();
            var parameters = doc.AppendChild(doc.CreateElement("Request")).AppendChild(doc.CreateElement("Parameters"));
            for (int i = 0; i + 1 < nameValues.Length; i += 2)
            {
                var p = (XmlElement)parameters.AppendChild(doc.CreateElement("Parameter"));
                p.SetAttribute("Name", nameValues[i]);
                p.SetAttribute("Type", type);
                p.InnerText = nameValues[i + 1];
            }
            return doc.DocumentElement;
        }
    }
}
