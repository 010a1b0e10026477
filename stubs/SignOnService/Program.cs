// Plain stand-in of the regional SAML sign-in service (the region's identity provider, which can't be had here).
// On the loopback URL given to it, it answers: a SOAP 1.2 GetAssertion request with a saml:Assertion for the
// request's issuer, subject and context, valid for its ValidMinutes; a ChangePassword request with success; an
// empty user name or password with a SOAP fault; a plain GET with its time. It checks no credential.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;

namespace SignOnService
{
    public sealed class SignOnServer : IDisposable
    {
        private const string SoapNamespace = "http://www.w3.org/2003/05/soap-envelope";
        private readonly HttpListener listener = new HttpListener();

        public SignOnServer(string url)
        {
            listener.Prefixes.Add(url.EndsWith("/") ? url : url + "/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("uso: SignOnService.exe http://127.0.0.1:<porta>/");
                return 1;
            }
            using (new SignOnServer(args[0]))
            {
                Console.WriteLine("servizio di autenticazione in ascolto su " + args[0]);
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }

        public void Dispose()
        {
            listener.Close();
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                bool timeRequest = context.Request.HttpMethod == "GET";
                string answer;
                try
                {
                    answer = timeRequest ? DateTime.UtcNow.ToString("o") : Answer(context.Request);
                }
                catch (Exception e)
                {
                    context.Response.StatusCode = 500;
                    answer = Envelope("<soap:Fault><soap:Code><soap:Value>soap:Sender</soap:Value></soap:Code><soap:Reason><soap:Text xml:lang=\"it\">" + SecurityEscape(e.Message) + "</soap:Text></soap:Reason></soap:Fault>");
                }
                byte[] content = Encoding.UTF8.GetBytes(answer);
                context.Response.ContentType = timeRequest ? "text/plain" : "application/soap+xml; charset=utf-8";
                context.Response.OutputStream.Write(content, 0, content.Length);
                context.Response.Close();
            }
        }

        private static string Answer(HttpListenerRequest request)
        {
            XmlDocument xd = new XmlDocument();
            using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                xd.LoadXml(reader.ReadToEnd());
            }
            string user = Value(xd, "Username");
            if (user.Length == 0)
            {
                throw new Exception("Utente vuoto");
            }

            if (xd.GetElementsByTagName("ChangePassword").Count > 0)
            {
                if (Value(xd, "OldPassword").Length == 0 || Value(xd, "NewPassword").Length == 0)
                {
                    throw new Exception("Password vuota");
                }
                return Envelope("<ChangePasswordResponse><Esito>OK</Esito><Username>" + SecurityEscape(user) + "</Username></ChangePasswordResponse>");
            }

            if (Value(xd, "Password").Length == 0)
            {
                throw new Exception("Password vuota");
            }
            DateTime now = DateTime.UtcNow;
            int validMinutes = int.Parse(Value(xd, "ValidMinutes"));
            return Envelope("<GetAssertionResponse>" +
                "<saml:Assertion xmlns:saml=\"urn:oasis:names:tc:SAML:2.0:assertion\" ID=\"_" + Guid.NewGuid().ToString("N") + "\" Version=\"2.0\" IssueInstant=\"" + now.ToString("yyyy-MM-ddTHH:mm:ssZ") + "\">" +
                "<saml:Issuer>" + SecurityEscape(Value(xd, "Issuer")) + "</saml:Issuer>" +
                "<saml:Subject><saml:NameID SPNameQualifier=\"" + SecurityEscape(Value(xd, "SPNameQualifier")) + "\" SPProvidedID=\"" + SecurityEscape(Value(xd, "SPProvidedID")) + "\">" + SecurityEscape(Value(xd, "Subject")) + "</saml:NameID></saml:Subject>" +
                "<saml:Conditions NotBefore=\"" + now.ToString("yyyy-MM-ddTHH:mm:ssZ") + "\" NotOnOrAfter=\"" + now.AddMinutes(validMinutes).ToString("yyyy-MM-ddTHH:mm:ssZ") + "\">" +
                "<saml:AudienceRestriction><saml:Audience>" + SecurityEscape(Value(xd, "AudienceRestriction")) + "</saml:Audience></saml:AudienceRestriction></saml:Conditions>" +
                "<saml:AttributeStatement>" +
                "<saml:Attribute Name=\"RequestContext\"><saml:AttributeValue>" + SecurityEscape(Value(xd, "RequestContext")) + "</saml:AttributeValue></saml:Attribute>" +
                "<saml:Attribute Name=\"ApplicationId\"><saml:AttributeValue>" + SecurityEscape(Value(xd, "ApplicationId")) + "</saml:AttributeValue></saml:Attribute>" +
                "<saml:Attribute Name=\"UserClientAuthentication\"><saml:AttributeValue>" + SecurityEscape(Value(xd, "UserClientAuthentication")) + "</saml:AttributeValue></saml:Attribute>" +
                "</saml:AttributeStatement></saml:Assertion></GetAssertionResponse>");
        }

        private static string Value(XmlDocument xd, string localName)
        {
            XmlNode node = xd.SelectSingleNode("//*[local-name()='" + localName + "']");
            return node == null ? string.Empty : node.InnerText.Trim();
        }

        private static string SecurityEscape(string text)
        {
            return System.Security.SecurityElement.Escape(text);
        }

        private static string Envelope(string body)
        {
            return "<soap:Envelope xmlns:soap=\"" + SoapNamespace + "\"><soap:Body>" + body + "</soap:Body></soap:Envelope>";
        }
    }
}
