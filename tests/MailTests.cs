/*
 * Sends mail through MailManager to an SmtpTestServer on a loopback port and checks the raw
 * message text that the server stored. Before each send the test writes the server's port to the
 * smtpMailServerPort registry value, which is how the mail code reaches the test server. Quote
 * characters are removed before the attachment checks, so both quoted and unquoted name parameters
 * match.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Utility.SMTPEmail;
using Xunit;

namespace DAO_BASE.Tests
{
    public class MailTests : TestBase
    {
        [Fact]
        public void Mail_WithAStreamAttachmentAndWithAListOfPdfs()
        {
            using (SmtpTestServer smtp = new SmtpTestServer())
            {
                // This can only run after the server exists, because the port is known only once
                // its listener is bound.
                SetRegistry("", "smtpMailServerPort", smtp.Port.ToString());

                MailManager.sendEmail("studio@medico.it", "paziente@posta.it", "Referto", new MemoryStream(Encoding.UTF8.GetBytes("<referto />")), "referto.xml", "In allegato il referto");
                MailManager.sendEmail("studio@medico.it", "asl@posta.it", "Ricette", new List<PDFMemoryItem>
                {
                    new PDFMemoryItem { Stream = new MemoryStream(Encoding.ASCII.GetBytes("%PDF-1.4 uno")), FileName = "ricetta1.pdf" },
                    new PDFMemoryItem { Stream = new MemoryStream(Encoding.ASCII.GetBytes("%PDF-1.4 due")), FileName = "ricetta2.pdf" }
                }, "Due ricette");

                // Messages keeps send order: index 0 holds the stream attachment and index 1 holds
                // the two PDFs.
                Assert.Equal(2, smtp.Messages.Count);
                // The optional angle brackets accept the address with or without them.
                Assert.Matches("(?m)^From: <?studio@medico.it>?", smtp.Messages[0]);
                Assert.Matches("(?m)^To: <?paziente@posta.it>?", smtp.Messages[0]);
                Assert.Matches("(?m)^Subject: Referto", smtp.Messages[0]);
                Assert.Contains("In allegato il referto", smtp.Messages[0]);
                Assert.Contains("name=referto.xml", smtp.Messages[0].Replace("\"", ""));
                Assert.Matches("(?m)^To: <?asl@posta.it>?", smtp.Messages[1]);
                Assert.Contains("application/pdf; name=ricetta1.pdf", smtp.Messages[1].Replace("\"", ""));
                Assert.Contains("application/pdf; name=ricetta2.pdf", smtp.Messages[1].Replace("\"", ""));
            }
        }

        [Fact]
        public void MailSsl_WithAFileAttachmentAndTheSendersDisplayName()
        {
            // The PFX file carries the private key the server needs to complete the STARTTLS
            // handshake.
            X509Certificate2 certificato = new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "smtp.pfx"), "prova");
            string allegato = Path.Combine(Path.GetTempPath(), "certificato_malattia.pdf");
            File.WriteAllText(allegato, "%PDF-1.4");
            // Accepting every server certificate lets the client finish the handshake with the
            // test certificate. The finally block sets the callback back to null so later tests
            // use the default validation.
            ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => true;
            try
            {
                using (SmtpTestServer smtp = new SmtpTestServer(certificato))
                {
                    SetRegistry("", "smtpMailServerPort", smtp.Port.ToString());

                    MailManager.SendEmailSSL("studio@medico.it", "inps@posta.it", "Certificato", allegato, "Certificato di malattia", "Studio Rossi");

                    // UsedTls shows the message went through STARTTLS, and the From header must
                    // put the display name before the address.
                    Assert.True(smtp.UsedTls);
                    Assert.Matches("(?m)^From: \"?Studio Rossi\"? <studio@medico.it>", smtp.Messages[0]);
                    Assert.Matches("(?m)^Subject: Certificato", smtp.Messages[0]);
                    Assert.Contains("Certificato di malattia", smtp.Messages[0]);
                    Assert.Contains("name=certificato_malattia.pdf", smtp.Messages[0].Replace("\"", ""));
                }
            }
            finally
            {
                ServicePointManager.ServerCertificateValidationCallback = null;
                // The temporary PDF is deleted even when a send or an assertion fails.
                File.Delete(allegato);
            }
        }
    }
}
