// Replacement of Utility.SMTPEmail from Millewin's helper library: mails sent with System.Net.Mail; the host
// comes from the program's standard mail settings (system.net/mailSettings), the port from the caller.
using System.Collections.Generic;
using System.IO;
using System.Net.Mail;

namespace Utility.SMTPEmail
{
    public class PDFMemoryItem
    {
        public MemoryStream Stream { get; set; }
        public string FileName { get; set; }
    }

    public class Email
    {
        public void sendEmail(string strFrom, string strTo, string strSubject, MemoryStream stream_to_attach, string stream_attach_name, string strBody, string port)
        {
            using (MailMessage message = new MailMessage(strFrom, strTo, strSubject, strBody))
            {
                message.Attachments.Add(new Attachment(stream_to_attach, stream_attach_name));
                Send(message, port, false);
            }
        }

        public void sendEmail(string strFrom, string strTo, string strSubject, List<PDFMemoryItem> stream_list_to_attach, string strBody, string port)
        {
            using (MailMessage message = new MailMessage(strFrom, strTo, strSubject, strBody))
            {
                foreach (PDFMemoryItem item in stream_list_to_attach)
                {
                    message.Attachments.Add(new Attachment(item.Stream, item.FileName, "application/pdf"));
                }
                Send(message, port, false);
            }
        }

        public void SendEmailSSL(string from, string to, string subject, string file_to_attach, string body, string port, string displayName)
        {
            using (MailMessage message = new MailMessage(new MailAddress(from, displayName), new MailAddress(to)))
            {
                message.Subject = subject;
                message.Body = body;
                message.Attachments.Add(new Attachment(file_to_attach));
                Send(message, port, true);
            }
        }

        private static void Send(MailMessage message, string port, bool enableSsl)
        {
            using (SmtpClient client = new SmtpClient())
            {
                if (int.TryParse(port, out int portNumber))
                {
                    client.Port = portNumber;
                }
                client.EnableSsl = enableSsl;
                client.Send(message);
            }
        }
    }
}
