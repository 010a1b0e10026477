/*
 * Checks assorted DaoTools helpers and managers: code-table lookups, professional lookup cached in
 * GateParameters, and the internal response XML. It also covers version strings read from files in
 * the working directory and from the registry, cloud and sync settings, registry values at region
 * and ASL level, and XSLT resource loading. The code-table, version and XSLT helpers are expected
 * to return an empty string for unknown input, whereas the properties manager returns null.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Xml;
using Beans;
using DAO.Sylenor;
using Millennium.Millewin.Contract;
using Xunit;

namespace DAO_BASE.Tests
{
    public class ToolsTests : TestBase
    {
        [Fact]
        public void CodeTables_KnownAndUnknownCodes()
        {
            Assert.Equal("U", DaoTools.GetShortProjectIdByProjectId("UMBRIA"));
            Assert.Equal(string.Empty, DaoTools.GetShortProjectIdByProjectId("ATLANTIDE"));
            Assert.Equal("Distretto di Perugia", DaoTools.GetDescrizioneStrutturaDaCodiceStruttura("100203"));
            Assert.Equal(string.Empty, DaoTools.GetDescrizioneStrutturaDaCodiceStruttura("999999"));
        }

        [Fact]
        public void ProfessionalLookup_SecondCallIsAnsweredFromTheGateParameters()
        {
            // The second lookup in each pair uses an empty MemoryMillewin, so getting the same
            // object back proves the first call stored it in parametri.
            Utility.GateParameters parametri = new Utility.GateParameters();
            MemoryMillewin vuoto = new MemoryMillewin();

            Assert.Same(sostituto, DaoTools.GetProfessionistaFromParamsByIdMw(parametri, millewin, sostituto.IdMw));
            Assert.Same(sostituto, DaoTools.GetProfessionistaFromParamsByIdMw(parametri, vuoto, sostituto.IdMw));

            Assert.Same(titolare, DaoTools.GetProfessionistaFromParamsByCf(parametri, millewin, titolare.CodiceFiscale));
            Assert.Same(titolare, DaoTools.GetProfessionistaFromParamsByCf(parametri, vuoto, titolare.CodiceFiscale));
            Assert.Null(DaoTools.GetProfessionistaFromParamsByCf(parametri, millewin, "SCNSCN00A00A000A"));
        }

        [Fact]
        public void InternalResponse_EncodesFieldsAndCustomOnesAsQueueParameters()
        {
            // The date is expected as yyyy-MM-dd in DateTimeOfTransaction, and each dictionary
            // entry becomes an extra Parametro element whose nome is its key.
            string xml = DaoTools.GetXmlInternalResponseEx("AUTH1", "050A12345678901", new DateTime(2026, 12, 10), "stream", "Rossi", "Mario", new Dictionary<string, string> { { "Esito", "OK" } });

            XmlDocument xd = new XmlDocument();
            xd.LoadXml(xml);
            Assert.Equal("050A12345678901", xd.SelectSingleNode("//Parametro[@nome='Nre']").InnerText);
            Assert.Equal("2026-12-10", xd.SelectSingleNode("//Parametro[@nome='DateTimeOfTransaction']").InnerText);
            Assert.Equal("OK", xd.SelectSingleNode("//Parametro[@nome='Esito']").InnerText);
            // The version without extra fields gives six child elements.
            Assert.Equal(6, new XmlDocument { InnerXml = DaoTools.GetXmlInternalResponse("A", "N", DateTime.Now, "", "", "") }.DocumentElement.ChildNodes.Count);
        }

        [Fact]
        public void SendingSoftwareIdentity_FromTheProgramsFilesAndTheRegistry()
        {
            // Any file that carries version info will do, so the log4net assembly is copied under
            // the two file names looked for in the working directory.
            string log4netDll = typeof(log4net.LogManager).Assembly.Location;
            // Deleted first so the empty-string result is checked with no leftover files.
            File.Delete("millewin.exe");
            File.Delete("mw_gate.ocx");
            Assert.Equal(string.Empty, DaoTools.GetVersionMw());
            Assert.Equal(string.Empty, DaoTools.GetVersionRC());

            File.Copy(log4netDll, "millewin.exe");
            File.Copy(log4netDll, "mw_gate.ocx");
            try
            {
                FileVersionInfo versione = FileVersionInfo.GetVersionInfo(log4netDll);
                Assert.Equal(versione.FileVersion, DaoTools.GetVersionMw());
                // Build and private parts form the RC string: build 39 with private part 2 gives
                // "RC39.2", and private part 0 gives "RC39".
                Assert.Equal("RC" + versione.FileBuildPart + (versione.FilePrivatePart == 0 ? "" : "." + versione.FilePrivatePart), DaoTools.GetVersionRC());
                Assert.Equal(versione.FileVersion + " " + DaoTools.GetVersionRC(), DaoTools.GetVersionMwWithRC());
                // GetVersionMwGate is expected to return only the private part of the file
                // version.
                Assert.Equal(versione.FilePrivatePart.ToString(), DaoTools.GetVersionMwGate());
            }
            finally
            {
                File.Delete("millewin.exe");
                File.Delete("mw_gate.ocx");
            }

            Assert.Equal(string.Empty, DaoTools.GetSetupVersion());
            SetRegistry("OPZIONI", "mcchn_idntfctr", "PC-07");
            SetRegistry("VERSIONI", "Setup_MW", "13.39");
            SetRegistry("VERSIONI", "Patch_MW", "2");
            Assert.Equal("PC-07", DaoTools.GetMwPcIdentifier());
            // Setup and patch values are joined into one string; setup 13.39 and patch 2 give
            // "Setup: 13.39 - Patch: 2".
            Assert.Equal("Setup: 13.39 - Patch: 2", DaoTools.GetSetupVersion());
        }

        [Fact]
        public void CloudAndSyncSettings_DefaultsAndRegistryValues()
        {
            // With an empty registry, HTTPS defaults to on, the port is empty and the enabled
            // flags are off; GetCloudUrl then leaves the port out of the URL.
            CloudUtility.ReadCloudProperties(out string endpoint, out string port, out bool enabled, out bool https);
            SyncUtility.ReadSyncProperties(out bool sync);
            Assert.Equal(("api.sylenor.it", "", false, true, false), (endpoint, port, enabled, https, sync));
            Assert.Equal("https://api.sylenor.it", CloudUtility.GetCloudUrl(https, endpoint, port));

            SetRegistry("", "CLOUD_Endpoint", "cloud.example");
            SetRegistry("", "CLOUD_Port", "8443");
            SetRegistry("", "CLOUD_Enabled", "true");
            SetRegistry("", "CLOUD_UseHttps", "false");
            // "True" with a capital letter is accepted like "true".
            SetRegistry("", "SYNC_Enabled", "True");
            CloudUtility.ReadCloudProperties(out endpoint, out port, out enabled, out https);
            SyncUtility.ReadSyncProperties(out sync);
            SyncUtility.ReadCloudProperties(out bool cloud);
            Assert.Equal(("cloud.example", "8443", true, false, true, true), (endpoint, port, enabled, https, sync, cloud));
            Assert.Equal("http://cloud.example:8443", CloudUtility.GetCloudUrl(https, endpoint, port));
        }

        [Fact]
        public void RegistrySettings_WrittenAndReadBack()
        {
            var properties = ManagerProxy.getInstance().PropertiesManager;
            // getResource with null arguments returns every value under the subkey, and null while
            // nothing is written there.
            Assert.Null(properties.getResource(@"mw_gate\ABRUZZO", null, null));

            Assert.True(properties.setResourceForRegion(@"mw_gate\ABRUZZO", "url", "050", "http://localhost/ws"));
            Assert.True(properties.setResourceForASL(@"mw_gate\ABRUZZO", "use_saml_auth", "050", "112", "1"));

            Assert.Equal("http://localhost/ws", properties.getResourceForRegion(@"mw_gate\ABRUZZO", "url", "050"));
            Assert.Equal("1", properties.getResourceForASL(@"mw_gate\ABRUZZO", "use_saml_auth", "050", "112"));
            // Values written at region and ASL level both show up as keys when the subkey is read
            // with getResource.
            Assert.Equal(new[] { "url", "use_saml_auth" }, new SortedSet<string>(properties.getResource(@"mw_gate\ABRUZZO", null, null).Keys));
            Assert.Null(properties.getResourceForNation(@"mw_gate\ABRUZZO", "assente"));
        }

        [Fact]
        public void XsltResources_TextOfAStylesheetAndEmptyWhenAbsent()
        {
            // getResource returns the text of the stylesheet, or an empty string when the file is
            // absent.
            string xslt = ManagerProxy.getInstance().XsltManager.getResource("MW_RICHIESTE_to_ACCERTAMENTI.xsl");
            Assert.Contains("xsl:stylesheet", xslt);
            Assert.Equal(string.Empty, ManagerProxy.getInstance().XsltManager.getResource("ASSENTE.xsl"));
        }
    }
}
