/*
 * Reads back the files that the debug log manager, the request/response logger and the logged XSLT
 * helpers write under Temp\Log below the program directory. The constructor empties that folder
 * before each test, so every assertion sees only what the current test wrote. Logged returns a
 * file's text, or null when the file is absent. Inside a test the mw_gate switches are turned on
 * one at a time, and each file check depends on which switches are already on at that point.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using DAO.Sylenor;
using Xunit;

namespace DAO_BASE.Tests
{
    public class LogTests : TestBase
    {
        /// <summary>
        /// All paths passed to Logged are relative to this folder.
        /// </summary>
        private static readonly string LogFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Temp", "Log");

        public LogTests()
        {
            if (Directory.Exists(LogFolder))
            {
                // Files in every subfolder are deleted except those whose names end in
                // DAO_BASE.log, so a file left by an earlier test cannot satisfy a later
                // Assert.NotNull.
                foreach (string file in Directory.GetFiles(LogFolder, "*", SearchOption.AllDirectories).Where(f => !f.EndsWith("DAO_BASE.log")))
                {
                    File.Delete(file);
                }
            }
        }

        private static string Logged(string name)
        {
            string path = Path.Combine(LogFolder, name);
            // Returning null instead of throwing lets a test assert that nothing was written.
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }

        [Fact]
        public void ExchangeLog_EncryptedFileOnlyWhenLogIsOn()
        {
            var log = ManagerProxy.getInstance().DebugLogManager;
            // TestBase has wiped the registry, so no log switch is on yet and the test expects no
            // file.
            log.Log("<dati>RSSMRA60A01H501U</dati>", "scambio.xml");
            Assert.Null(Logged("scambio.xml"));

            SetRegistry("mw_gate", "log", "yes");
            log.Log("<dati>RSSMRA60A01H501U</dati>", "scambio.xml");
            string cifrato = Logged("scambio.xml");
            Assert.False(string.IsNullOrWhiteSpace(cifrato));
            // With log=yes the file exists but does not contain the fiscal code from the input, so
            // its content is encoded; clear text under DEVELOP_LOG also needs develop_log.
            Assert.DoesNotContain("RSSMRA60A01H501U", cifrato);
            Assert.Null(Logged(@"DEVELOP_LOG\scambio.xml"));

            SetRegistry("mw_gate", "develop_log", "yes");
            log.Log(new XmlDocument { InnerXml = "<dati>chiaro</dati>" }, "scambio.xml");
            Assert.Contains("<dati>chiaro</dati>", Logged(@"DEVELOP_LOG\scambio.xml"));
            // Logging again under the same name must change the encoded file, so its text has to
            // differ from the first write.
            Assert.NotEqual(cifrato, Logged("scambio.xml"));

            // With true as the third argument each call gets its own unico_*.txt name, so two
            // calls leave two files.
            log.Log(System.Text.Encoding.UTF8.GetBytes("uno"), "unico.txt", true);
            log.Log(System.Text.Encoding.UTF8.GetBytes("due"), "unico.txt", true);
            Assert.Equal(2, Directory.GetFiles(LogFolder, "unico_*.txt").Length);
        }

        [Fact]
        public void RequestAndResponseLog_OnlyWhenGateDebugging()
        {
            SetRegistry("mw_gate", "log", "yes");
            DematLogManager.LogRequest("<richiesta />", "DEMAT", "invio/ricetta", false);
            // log=yes alone writes no request file; one appears only after debug=yes is also set.
            // The slash in "invio/ricetta" becomes an underscore in the file name, and the project
            // name picks the DEMAT_request and DEMAT_response subfolders.
            Assert.Null(Logged(Path.Combine("DEMAT_request", "invio_ricetta_request.xml")));

            SetRegistry("mw_gate", "debug", "yes");
            DematLogManager.LogRequest("<richiesta />", "DEMAT", "invio/ricetta", false);
            DematLogManager.LogResponse("<risposta />", "DEMAT", "invio", false, ".txt");
            Assert.NotNull(Logged(Path.Combine("DEMAT_request", "invio_ricetta_request.xml")));
            Assert.NotNull(Logged(Path.Combine("DEMAT_response", "invio_response.txt")));
        }

        [Fact]
        public void LoggedXslt_TransformsAndLogsInputAndOutput()
        {
            SetRegistry("mw_gate", "log", "yes");
            SetRegistry("mw_gate", "develop_log", "yes");
            XmlDocument input = new XmlDocument { InnerXml = "<R><Elenco_richieste><RICHIESTA><codice_prestazione>90.27.1</codice_prestazione></RICHIESTA></Elenco_richieste></R>" };

            // The stylesheet moves codice_prestazione from RICHIESTA into ACCERTAMENTO, and with
            // develop_log on the input and output documents are also saved as pds_xml_input.xml
            // and pds_xml_output.xml.
            XmlDocument output = DaoTools.XsltTransform(input, "MW_RICHIESTE_to_ACCERTAMENTI.xsl");
            Assert.Equal("90.27.1", Utility.Tools.GetValue(output, "R/Elenco_prescrizioni_accertamenti/ACCERTAMENTO/codice_prestazione"));
            Assert.Contains("Elenco_richieste", Logged(@"DEVELOP_LOG\pds_xml_input.xml"));
            Assert.Contains("Elenco_prescrizioni_accertamenti", Logged(@"DEVELOP_LOG\pds_xml_output.xml"));

            // The string, document-function and XmlReader overloads must each give the same single
            // ACCERTAMENTO element as the XmlDocument overload.
            Assert.Contains("<ACCERTAMENTO>", DaoTools.XsltTransform(input.OuterXml, "MW_RICHIESTE_to_ACCERTAMENTI.xsl", true));
            Assert.Equal(1, DaoTools.XsltTransformWithEnableDocumentFunction(input, "MW_RICHIESTE_to_ACCERTAMENTI.xsl").GetElementsByTagName("ACCERTAMENTO").Count);
            using (XmlReader xslt = XmlReader.Create(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "xslt", "MW_RICHIESTE_to_ACCERTAMENTI.xsl")))
            {
                Assert.Equal(1, DaoTools.XsltTransformWithEnableDocumentFunction(input, xslt).GetElementsByTagName("ACCERTAMENTO").Count);
            }
        }
    }
}
