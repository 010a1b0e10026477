// Replacement of Utility.GenericUtils and Utility.GateParameters from Millewin's helper library.
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Xsl;

namespace Utility
{
    public static class GenericUtils
    {
        public static string TransformXml(string xml, string xsltText, XmlResolver resolver)
        {
            XslCompiledTransform transform = new XslCompiledTransform();
            using (XmlReader xslt = XmlReader.Create(new StringReader(xsltText)))
            {
                transform.Load(xslt, XsltSettings.Default, resolver);
            }
            using (XmlReader input = XmlReader.Create(new StringReader(xml)))
            using (StringWriter output = new StringWriter())
            {
                transform.Transform(input, null, output);
                return output.ToString();
            }
        }
    }

    public class GateParameters
    {
        public Dictionary<string, object> Parameter { get; } = new Dictionary<string, object>();
    }
}
