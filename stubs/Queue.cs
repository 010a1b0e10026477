// Replacement of Millennium.Queue.Consumer, Millewin's job queue: the parameters of a queued job.
using System.Collections.Generic;
using System.Xml;

namespace Millennium.Queue.Consumer
{
    public class QueueParameter
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public static class QueueUtils
    {
        public static string GetParametro(Dictionary<string, QueueParameter> parametri, string nome)
        {
            if (parametri != null && parametri.TryGetValue(nome, out QueueParameter parametro) && parametro.Value != null)
            {
                return parametro.Value;
            }
            return string.Empty;
        }

        public static void AddParameter(Dictionary<string, QueueParameter> parametri, string nome, string valore)
        {
            parametri[nome] = new QueueParameter { Name = nome, Value = valore };
        }

        public static string EncodeParameters(Dictionary<string, QueueParameter> parametri)
        {
            XmlDocument xd = new XmlDocument();
            XmlElement root = xd.CreateElement("Parametri");
            xd.AppendChild(root);
            foreach (QueueParameter parametro in parametri.Values)
            {
                XmlElement element = xd.CreateElement("Parametro");
                element.SetAttribute("nome", parametro.Name);
                element.InnerText = parametro.Value ?? string.Empty;
                root.AppendChild(element);
            }
            return xd.OuterXml;
        }
    }
}
