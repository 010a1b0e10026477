// Replacement of Utility.Tools, Millewin's helper library: XPath get/set/count on XmlDocument, ids, and XSLT
// transforms with the stylesheets under xslt/ of the program folder.
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Xsl;

namespace Utility
{
    public static class Tools
    {
        public enum ErrorLevelTypes
        {
            Info,
            Warning,
            Error,
            WARNING = Warning,
            ERR = Error
        }

        private static readonly Random random = new Random();
        private static readonly Regex plainStep = new Regex(@"^@?[A-Za-z_][\w.\-]*(:[A-Za-z_][\w.\-]*)?$");

        public static string GetValue(XmlDocument xd, string xpath)
        {
            return GetValue(xd, null, xpath);
        }

        public static string GetValue(XmlDocument xd, XmlNamespaceManager nsmgr, string xpath)
        {
            XmlNode node = SelectNode(xd, nsmgr, xpath);
            return node == null ? string.Empty : (node is XmlAttribute ? node.Value : node.InnerText);
        }

        private static XmlNode SelectNode(XmlDocument xd, XmlNamespaceManager nsmgr, string xpath)
        {
            return nsmgr == null ? xd.SelectSingleNode(xpath) : xd.SelectSingleNode(xpath, nsmgr);
        }

        public static int GetOccurrences(XmlDocument xd, string xpath)
        {
            return GetOccurrences(xd, null, xpath);
        }

        public static int GetOccurrences(XmlDocument xd, XmlNamespaceManager nsmgr, string xpath)
        {
            return (nsmgr == null ? xd.SelectNodes(xpath) : xd.SelectNodes(xpath, nsmgr)).Count;
        }

        public static XmlDocument SetValue(XmlDocument xd, string xpath, string value)
        {
            return SetValue(xd, null, xpath, value);
        }

        public static XmlDocument SetValue(XmlDocument xd, XmlNamespaceManager nsmgr, string xpath, string value)
        {
            XmlNode node = GetOrCreateNode(xd, nsmgr, xpath);
            if (node is XmlAttribute)
            {
                node.Value = value;
            }
            else
            {
                node.InnerText = value;
            }
            return xd;
        }

        private static XmlNode GetOrCreateNode(XmlDocument xd, XmlNamespaceManager nsmgr, string xpath)
        {
            XmlNode node = SelectNode(xd, nsmgr, xpath);
            if (node != null)
            {
                return node;
            }

            int separator = LastStepSeparator(xpath);
            string step = xpath.Substring(separator + 1);
            if (separator <= 0 || !plainStep.IsMatch(step))
            {
                throw new XmlException("nodo " + xpath + " non trovato");
            }

            XmlNode parent = GetOrCreateNode(xd, nsmgr, xpath.Substring(0, separator));
            string name = step.TrimStart('@');
            string prefix = name.Contains(":") ? name.Substring(0, name.IndexOf(':')) : string.Empty;
            string namespaceUri = prefix.Length > 0 ? nsmgr.LookupNamespace(prefix) : string.Empty;
            if (step.StartsWith("@"))
            {
                return parent.Attributes.Append(xd.CreateAttribute(name, namespaceUri));
            }
            return parent.AppendChild(xd.CreateElement(name, namespaceUri));
        }

        private static int LastStepSeparator(string xpath)
        {
            int depth = 0;
            char quote = '\0';
            int separator = -1;
            for (int i = 0; i < xpath.Length; i++)
            {
                char c = xpath[i];
                if (quote != '\0')
                {
                    quote = c == quote ? '\0' : quote;
                }
                else if (c == '"' || c == '\'')
                {
                    quote = c;
                }
                else if (c == '[')
                {
                    depth++;
                }
                else if (c == ']')
                {
                    depth--;
                }
                else if (c == '/' && depth == 0)
                {
                    separator = i;
                }
            }
            return separator;
        }

        public static string DocumentElement(XmlDocument xd)
        {
            return xd.DocumentElement.Name;
        }

        public static string ConvertToHexIfNeeded(string id, int length)
        {
            if (id != null && id.Length != length && long.TryParse(id, out long numero))
            {
                return numero.ToString("X").PadLeft(length, '0');
            }
            return id;
        }

        public static string GetNumericalId(int length)
        {
            StringBuilder id = new StringBuilder();
            lock (random)
            {
                for (int i = 0; i < length; i++)
                {
                    id.Append(random.Next(0, 10));
                }
            }
            return id.ToString();
        }

        public static XmlDocument XsltTransform(XmlDocument inputXdom, string xsltRelFileName)
        {
            return Transform(LoadXslt(xsltRelFileName, false), inputXdom);
        }

        public static string XsltTransform(string xml, string xsltRelFileName, bool enableDocumentFunction)
        {
            XmlDocument inputXdom = new XmlDocument();
            inputXdom.LoadXml(xml);
            return Transform(LoadXslt(xsltRelFileName, enableDocumentFunction), inputXdom).OuterXml;
        }

        public static XmlDocument XsltTransformWithEnableDocumentFunction(XmlDocument inputXdom, string xsltRelFileName)
        {
            return Transform(LoadXslt(xsltRelFileName, true), inputXdom);
        }

        public static XmlDocument XsltTransformWithEnableDocumentFunction(XmlDocument inputXdom, XmlReader xslt)
        {
            XslCompiledTransform transform = new XslCompiledTransform();
            transform.Load(xslt, new XsltSettings(true, false), new XmlUrlResolver());
            return Transform(transform, inputXdom);
        }

        private static XslCompiledTransform LoadXslt(string xsltRelFileName, bool enableDocumentFunction)
        {
            XslCompiledTransform transform = new XslCompiledTransform();
            string xsltPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "xslt", xsltRelFileName);
            transform.Load(xsltPath, new XsltSettings(enableDocumentFunction, false), new XmlUrlResolver());
            return transform;
        }

        private static XmlDocument Transform(XslCompiledTransform transform, XmlDocument inputXdom)
        {
            using (MemoryStream output = new MemoryStream())
            {
                transform.Transform(inputXdom, null, output);
                output.Position = 0;
                XmlDocument outputXdom = new XmlDocument();
                outputXdom.Load(output);
                return outputXdom;
            }
        }
    }
}
