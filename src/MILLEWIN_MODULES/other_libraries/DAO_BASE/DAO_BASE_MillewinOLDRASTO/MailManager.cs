/*
 * Sends email through Utility.SMTPEmail.Email, passing along the SMTP port read from the registry.
 * Each send reads the port again, so a registry change applies to the next mail.
 */
using System.Collections.Generic;
using System.Linq;
using Utility;
using DAO.Sylenor;

namespace DAO_BASE
{
    public class MailManager
    {
        /// <summary>
        /// Reads smtpMailServerPort from the root key; a missing value comes back as null and is
        /// passed on unchanged.
        /// </summary>
        private static string GetSmtpPortByRegistry()
        {
            return (string)ManagerProxy.getInstance().PropertiesManager.getResourceForNation("", "smtpMailServerPort");
        }

        public static void sendEmail(string strFrom, string strTo, string strSubject, System.IO.MemoryStream stream_to_attach, string stream_attach_name, string strBody)
        {
            string smtpMailServerPort = GetSmtpPortByRegistry();
            Utility.SMTPEmail.Email smtpEmail = new Utility.SMTPEmail.Email();
            smtpEmail.sendEmail(strFrom, strTo, strSubject, stream_to_attach, stream_attach_name, strBody, smtpMailServerPort);
        }

        public static void sendEmail(string strFrom, string strTo, string strSubject, List<Utility.SMTPEmail.PDFMemoryItem> stream_list_to_attach, string strBody)
        {
            string smtpMailServerPort = GetSmtpPortByRegistry();
            Utility.SMTPEmail.Email smtpEmail = new Utility.SMTPEmail.Email();
            smtpEmail.sendEmail(strFrom, strTo, strSubject, stream_list_to_attach, strBody, smtpMailServerPort);
        }

        /// <summary>
        /// Delegates to the overload below with an empty display name.
        /// </summary>
        public static void SendEmailSSL(string from, string to, string subject, string file_to_attach, string body)
        {
            SendEmailSSL(from, to, subject, file_to_attach, body, string.Empty);
        }

        public static void SendEmailSSL(string from, string to, string subject, string file_to_attach, string body, string displayname)
        {
            string smtpMailServerPort = GetSmtpPortByRegistry();
            Utility.SMTPEmail.Email smtpEmail = new Utility.SMTPEmail.Email();
            smtpEmail.SendEmailSSL(from, to, subject, file_to_attach, body, smtpMailServerPort, displayname);
        }

    }
}
