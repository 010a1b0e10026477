// Replacement of Utility.SoapClient, the maker's SOAP client library: SOAP 1.2 with a WS-Security header,
// posted over HTTP to the regional sign-in service for SAML assertions and password changes.
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;

namespace Utility.SoapClient
{
    public enum SoapVersion
    {
        Soap12WSSecurity
    }

    public class WebServiceConfig
    {
        public string WSUrl { get; set; }
        public string SecurityUrl { get; set; }
        public SoapVersion SecurityVersion { get; set; }
    }

    public class AuthenticationData
    {
        public string Nonce { get; set; }
        public string RequestContext { get; set; }
        public string SPProvidedID { get; set; }
        public string Issuer { get; set; }
        public string Subject { get; set; }
        public string ApplicationId { get; set; }
        public string AudienceRestriction { get; set; }
        public string SPNameQualifier { get; set; }
        public string UserClientAuthentication { get; set; }
        public int ValidMinutes { get; set; }
    }

    public class SoapSecurityToken
    {
        public string Assertion { get; set; }
        public string RequestContext { get; set; }
        public DateTime Expires { get; set; }

        public bool isValid(string requestContext, DateTime now)
        {
            return RequestContext == requestContext && now < Expires;
        }
    }

    public class SoapBaseClient
    {
        public delegate void LogFunction(string function, string message, Tools.ErrorLevelTypes level);
        public delegate void LogRequestFunction(string function, string request);
        public delegate void LogResponseFunction(string function, string response);

        public const string SoapNamespace = "http://www.w3.org/2003/05/soap-envelope";
        public const string WsseNamespace = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";
        public const string WsuNamespace = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd";
        public const string SamlNamespace = "urn:oasis:names:tc:SAML:2.0:assertion";

        public LogFunction DelegateLog { get; set; }
        public LogRequestFunction DelegateLogRequest { get; set; }
        public LogResponseFunction DelegateLogResponse { get; set; }
        public string ProxyServer { get; set; }
        public string ProxyUsername { get; set; }
        public string ProxyPassword { get; set; }

        protected readonly WebServiceConfig config;

        public SoapBaseClient(WebServiceConfig config, LogFunction log, LogRequestFunction logRequest, LogResponseFunction logResponse)
        {
            this.config = config;
            DelegateLog = log;
            DelegateLogRequest = logRequest;
            DelegateLogResponse = logResponse;
        }

        public static DateTime time_sync2(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return DateTime.Now;
            }
            using (WebClient client = new WebClient())
            {
                return DateTime.Parse(client.DownloadString(url).Trim(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).ToLocalTime();
            }
        }

        protected static string Encrypt(X509Certificate2 certificate, string text)
        {
            return Convert.ToBase64String(certificate.GetRSAPublicKey().Encrypt(Encoding.UTF8.GetBytes(text), RSAEncryptionPadding.Pkcs1));
        }

        protected static string Escape(string text)
        {
            return SecurityElement.Escape(text ?? string.Empty);
        }

        protected string Envelope(string user, string password, X509Certificate2 certFirma, DateTime now, string body)
        {
            string binaryToken = certFirma == null ? string.Empty :
                "<wsse:BinarySecurityToken ValueType=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-x509-token-profile-1.0#X509v3\">" + Convert.ToBase64String(certFirma.RawData) + "</wsse:BinarySecurityToken>";
            DateTime created = now.ToUniversalTime();
            return "<soap:Envelope xmlns:soap=\"" + SoapNamespace + "\" xmlns:wsse=\"" + WsseNamespace + "\" xmlns:wsu=\"" + WsuNamespace + "\">" +
                "<soap:Header><wsse:Security>" +
                "<wsu:Timestamp><wsu:Created>" + created.ToString("yyyy-MM-ddTHH:mm:ssZ") + "</wsu:Created><wsu:Expires>" + created.AddMinutes(5).ToString("yyyy-MM-ddTHH:mm:ssZ") + "</wsu:Expires></wsu:Timestamp>" +
                "<wsse:UsernameToken><wsse:Username>" + Escape(user) + "</wsse:Username><wsse:Password>" + password + "</wsse:Password></wsse:UsernameToken>" +
                binaryToken + "</wsse:Security></soap:Header><soap:Body>" + body + "</soap:Body></soap:Envelope>";
        }

        protected XmlDocument Post(string function, string envelope, string soapAction)
        {
            DelegateLogRequest?.Invoke(function, envelope);
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(config.WSUrl);
            request.Method = "POST";
            request.ContentType = "application/soap+xml; charset=utf-8; action=\"" + soapAction + "\"";
            if (!string.IsNullOrEmpty(ProxyServer))
            {
                request.Proxy = new WebProxy(ProxyServer) { Credentials = new NetworkCredential(ProxyUsername, ProxyPassword) };
            }
            byte[] content = Encoding.UTF8.GetBytes(envelope);
            using (Stream requestStream = request.GetRequestStream())
            {
                requestStream.Write(content, 0, content.Length);
            }

            string answer;
            try
            {
                using (WebResponse response = request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    answer = reader.ReadToEnd();
                }
            }
            catch (WebException e) when (e.Response != null)
            {
                using (StreamReader reader = new StreamReader(e.Response.GetResponseStream()))
                {
                    answer = reader.ReadToEnd();
                }
            }
            DelegateLogResponse?.Invoke(function, answer);

            XmlDocument xd = new XmlDocument();
            xd.LoadXml(answer);
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(xd.NameTable);
            nsmgr.AddNamespace("soap", SoapNamespace);
            XmlNode fault = xd.SelectSingleNode("//soap:Fault", nsmgr);
            if (fault != null)
            {
                string reason = Tools.GetValue(xd, nsmgr, "//soap:Fault/soap:Reason/soap:Text");
                DelegateLog?.Invoke(function, reason, Tools.ErrorLevelTypes.Error);
                throw new Exception(reason);
            }
            return xd;
        }
    }

    public class SamlClient : SoapBaseClient
    {
        public SamlClient(WebServiceConfig config, LogFunction log, LogRequestFunction logRequest, LogResponseFunction logResponse)
            : base(config, log, logRequest, logResponse)
        {
        }

        public SoapSecurityToken GetSamlAssertion(string user, string password, AuthenticationData authenticationData, X509Certificate2 certToEncrypt, X509Certificate2 certFirma, string tsaUrl, string soapAction)
        {
            string body = "<GetAssertion>" +
                "<Nonce>" + Escape(authenticationData.Nonce) + "</Nonce>" +
                "<RequestContext>" + Escape(authenticationData.RequestContext) + "</RequestContext>" +
                "<SPProvidedID>" + Escape(authenticationData.SPProvidedID) + "</SPProvidedID>" +
                "<Issuer>" + Escape(authenticationData.Issuer) + "</Issuer>" +
                "<Subject>" + Escape(authenticationData.Subject) + "</Subject>" +
                "<ApplicationId>" + Escape(authenticationData.ApplicationId) + "</ApplicationId>" +
                "<AudienceRestriction>" + Escape(authenticationData.AudienceRestriction) + "</AudienceRestriction>" +
                "<SPNameQualifier>" + Escape(authenticationData.SPNameQualifier) + "</SPNameQualifier>" +
                "<UserClientAuthentication>" + Escape(authenticationData.UserClientAuthentication) + "</UserClientAuthentication>" +
                "<ValidMinutes>" + authenticationData.ValidMinutes + "</ValidMinutes>" +
                "</GetAssertion>";
            string encryptedPassword = string.IsNullOrEmpty(password) ? string.Empty : Encrypt(certToEncrypt, password);
            XmlDocument answer = Post("GetSamlAssertion", Envelope(user, encryptedPassword, certFirma, time_sync2(tsaUrl), body), soapAction);

            XmlNamespaceManager nsmgr = new XmlNamespaceManager(answer.NameTable);
            nsmgr.AddNamespace("saml", SamlNamespace);
            XmlNode assertion = answer.SelectSingleNode("//saml:Assertion", nsmgr);
            if (assertion == null)
            {
                throw new Exception("risposta senza saml:Assertion");
            }
            return new SoapSecurityToken
            {
                Assertion = assertion.OuterXml,
                RequestContext = Tools.GetValue(answer, nsmgr, "//saml:Assertion//saml:Attribute[@Name=\"RequestContext\"]/saml:AttributeValue"),
                Expires = XmlConvert.ToDateTime(Tools.GetValue(answer, nsmgr, "//saml:Assertion/saml:Conditions/@NotOnOrAfter"), XmlDateTimeSerializationMode.Local)
            };
        }

        public void UpdatePassword(X509Certificate2 certToCypher, X509Certificate2 certFirma, string user, string timestamp, string oldPassword, string newPassword, DateTime now, string soapAction)
        {
            string body = "<ChangePassword>" +
                "<Timestamp>" + Escape(timestamp) + "</Timestamp>" +
                "<OldPassword>" + Encrypt(certToCypher, oldPassword) + "</OldPassword>" +
                "<NewPassword>" + Encrypt(certToCypher, newPassword) + "</NewPassword>" +
                "</ChangePassword>";
            Post("UpdatePassword", Envelope(user, string.Empty, certFirma, now, body), soapAction);
        }
    }
}
