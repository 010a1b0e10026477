/*
 * Tests the DaoTools builders for prescriptions, CDA documents and IHE metadata against the
 * millewin fake of TestBase. DocumentTests builds a MW_PUBL_IMPEGNATIVA document from constant
 * patient and drug or exam lists. It hands that document to GetCdaVeneto either through the fake's
 * store or as a Base64 job parameter, then reads the resulting HL7 CDA back with
 * Utility.Tools.GetValue and an h prefix. MetadataTests registers one patient, wraps a minimal CDA
 * in GetMetadatiIHE for a project and service, and picks codes out of the ebXML registry
 * classifications by scheme UUID. SetRegistry values choose stylesheets and switches along the
 * way.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Xml;
using Beans;
using DAO.Sylenor;
using Millennium.Queue.Consumer;
using Xunit;

namespace DAO_BASE.Tests
{
    public class DocumentTests : TestBase
    {
        /// <summary>
        /// Used as the store key, in the IdAssistitoMw job parameter and in the patient fragment,
        /// so that all three point at the same patient.
        /// </summary>
        private const string IdPaziente = "00000000000000000000P1";
        private const string IdImpegnativa = "0000001";
        private const string Paziente = "<PAZIENTE><id_paziente_mw>" + IdPaziente + "</id_paziente_mw><codice_fiscale>VRDLCU50A41H501Z</codice_fiscale><cognome>Verdi</cognome><nome_persona>Lucia</nome_persona><sesso>F</sesso><data_nascita>1950-01-01</data_nascita></PAZIENTE>";
        private const string Farmaci = "<Elenco_prescrizioni_farmaci><FARMACO><codice_aic>012745093</codice_aic><descrizione>Tachipirina 500 mg</descrizione><quantita>2</quantita></FARMACO></Elenco_prescrizioni_farmaci>";
        private const string Richieste = "<Elenco_richieste><RICHIESTA><codice_prestazione>90.27.1</codice_prestazione><descrizione>Glucosio</descrizione><quantita>1</quantita></RICHIESTA></Elenco_richieste>";

        /// <summary>
        /// Puts the given list elements after the patient and a single IMPEGNATIVA whose holder and
        /// signing doctor are both the TestBase holder. Farmaci gives a drug prescription,
        /// Richieste an exam one, and a testo_libero element a free-text one.
        /// </summary>
        private string Prescrizione(string elenchi)
        {
            return "<MW_PUBL_IMPEGNATIVA><Elenco_pazienti>" + Paziente + "</Elenco_pazienti><Elenco_impegnative><IMPEGNATIVA><id_impegnativa_mw>" + IdImpegnativa + "</id_impegnativa_mw>" +
                "<id_medico_titolare_mw>" + titolare.IdMw.IdEsa + "</id_medico_titolare_mw><id_medico_firmatario_impegnativa_mw>" + titolare.IdMw.IdEsa + "</id_medico_firmatario_impegnativa_mw></IMPEGNATIVA></Elenco_impegnative>" + elenchi + "</MW_PUBL_IMPEGNATIVA>";
        }

        /// <summary>
        /// Builds the job parameters for a SATPE send on the VENETO project. nre goes in as given,
        /// empty included, and testoLibero is the text of the free-text switch, true unless a test
        /// passes false.
        /// </summary>
        private static Dictionary<string, QueueParameter> Parametri(string nre, string testoLibero = "true")
        {
            Dictionary<string, QueueParameter> parametri = new Dictionary<string, QueueParameter>();
            QueueUtils.AddParameter(parametri, "Servizio", "SATPE");
            QueueUtils.AddParameter(parametri, "Progetto", "VENETO");
            QueueUtils.AddParameter(parametri, "IdAssistitoMw", IdPaziente);
            QueueUtils.AddParameter(parametri, "IdImpegnativaMw", IdImpegnativa);
            QueueUtils.AddParameter(parametri, "InviaRicetteATestoLibero", testoLibero);
            QueueUtils.AddParameter(parametri, "Nre", nre);
            return parametri;
        }

        /// <summary>
        /// The CDA puts every element in the HL7 v3 default namespace, and an XPath step without a
        /// prefix would match nothing there, so the h prefix is bound to it.
        /// </summary>
        private static XmlNamespaceManager Hl7(XmlDocument xd)
        {
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(xd.NameTable);
            nsmgr.AddNamespace("h", "urn:hl7-org:v3");
            return nsmgr;
        }

        private static XmlDocument Load(string xml)
        {
            XmlDocument xd = new XmlDocument();
            xd.LoadXml(xml);
            return xd;
        }

        [Fact]
        public void CdaVeneto_DrugPrescriptionFromMillewinWithNre()
        {
            // The prescription is stored in the fake under the patient and prescription ids.
            // Without it the same call throws, as the deleted-prescription test shows.
            millewin.AddImpegnativa(IdPaziente, IdImpegnativa, Prescrizione(Farmaci));
            SetRegistry("mw_gate", "VENETO_xsl_path_pe", @"Stili\CDA_PE.xsl");

            XmlDocument cda = Load(DaoTools.GetCdaVeneto(Parametri("050A01234567890"), "VENETO", millewin));

            XmlNamespaceManager h = Hl7(cda);
            // The drug list gives code 57833-6, while the exam list and the free-text prescription
            // give 57832-8.
            Assert.Equal("57833-6", Utility.Tools.GetValue(cda, h, "h:ClinicalDocument/h:code/@code"));
            // A 15-character NRE becomes the id extension alone. In the 16-character case the
            // holder's fiscal code comes first.
            Assert.Equal("050A01234567890", Utility.Tools.GetValue(cda, h, "h:ClinicalDocument/h:id/@extension"));
            Assert.Equal("VRDLCU50A41H501Z", Utility.Tools.GetValue(cda, h, "h:ClinicalDocument/h:recordTarget/h:patientRole/h:id/@extension"));
            Assert.Equal(titolare.CodiceFiscale, Utility.Tools.GetValue(cda, h, "h:ClinicalDocument/h:author/h:assignedAuthor/h:id/@extension"));
            Assert.Contains("Tachipirina 500 mg", Utility.Tools.GetValue(cda, h, "//h:section/h:text"));
            // The registry path comes out lower case, so Stili\CDA_PE.xsl turns into href
            // stili\cda_pe.xsl in the xml-stylesheet instruction.
            Assert.Equal("type=\"text/xsl\" href=\"stili\\cda_pe.xsl\"", cda.SelectSingleNode("/processing-instruction('xml-stylesheet')").Value);
        }

        [Fact]
        public void CdaVeneto_ExamPrescriptionPassedInTheJobWithA16CharacterNre()
        {
            Dictionary<string, QueueParameter> parametri = Parametri("0123456789ABCDEF");
            // The prescription travels in the job as Base64 of its ISO-8859-1 bytes, and nothing
            // is stored in the fake for this test.
            QueueUtils.AddParameter(parametri, "PublImpegnativa", Convert.ToBase64String(Encoding.GetEncoding("ISO-8859-1").GetBytes(Prescrizione(Richieste))));

            XmlDocument cda = Load(DaoTools.GetCdaVeneto(parametri, "VENETO", millewin));

            Assert.Equal("57832-8", Utility.Tools.GetValue(cda, Hl7(cda), "h:ClinicalDocument/h:code/@code"));
            // With the 16-character NRE the extension is the holder's fiscal code immediately
            // followed by 0123456789ABCDEF.
            Assert.Equal(titolare.CodiceFiscale + "0123456789ABCDEF", Utility.Tools.GetValue(cda, Hl7(cda), "h:ClinicalDocument/h:id/@extension"));
            // The exam line is searched in the whole text as code, description and quantity in
            // brackets: 90.27.1 - Glucosio (1).
            Assert.Contains("90.27.1 - Glucosio (1)", cda.InnerText);
        }

        [Fact]
        public void CdaVeneto_DeletedAndFreeTextPrescriptionsAreRefused()
        {
            // Nothing is stored for this prescription, so the call must throw. The caught
            // exception then goes through BinaryFormatter and back, and its message must survive
            // the round trip.
            CDACommonDataException cancellata = Assert.Throws<CDACommonDataException>(() => DaoTools.GetCdaVeneto(Parametri("050A01234567890"), "VENETO", millewin));
            using (MemoryStream stream = new MemoryStream())
            {
                BinaryFormatter formatter = new BinaryFormatter();
                formatter.Serialize(stream, cancellata);
                stream.Position = 0;
                Assert.Equal(cancellata.Message, ((CDACommonDataException)formatter.Deserialize(stream)).Message);
            }

            // The stored prescription holds only free text. With the switch set to false it is
            // refused, while the default true with an empty NRE still yields a CDA.
            millewin.AddImpegnativa(IdPaziente, IdImpegnativa, Prescrizione("<testo_libero>riposo</testo_libero>"));
            Assert.Throws<CDACommonDataException>(() => DaoTools.GetCdaVeneto(Parametri("050A01234567890", "false"), "VENETO", millewin));
            // The path matches by local-name(), so it needs no prefix, and a manager made for an
            // empty document does the job.
            Assert.Equal("57832-8", Utility.Tools.GetValue(Load(DaoTools.GetCdaVeneto(Parametri(""), "VENETO", millewin)), Hl7(new XmlDocument()), "/*/*[local-name()='code']/@code"));
        }

        [Fact]
        public void DisplayStylesheet_SiciliaPrintAndViewOnesAndUnknownService()
        {
            XmlDocument cda = Load("<ClinicalDocument xmlns=\"urn:hl7-org:v3\"><code code=\"57833-6\" /></ClinicalDocument>");
            // Each key holds the project, pe, the document's code 57833-6 and PRINT or VIEW, and
            // the test expects both keys to be used.
            SetRegistry("mw_gate", "SICILIA_xsl_path_pe_57833-6_PRINT", "print.xsl");
            SetRegistry("mw_gate", "SICILIA_xsl_path_pe_57833-6_VIEW", "view.xsl");

            DaoTools.RegionalizzaCdaVeneto(cda, "SICILIA", "SATPE");
            XmlNodeList stili = cda.SelectNodes("/processing-instruction('xml-stylesheet')");
            // One xml-stylesheet instruction per key comes out, PRINT before VIEW, with the path
            // as href and the kind as title.
            Assert.Equal(new[] { "type=\"text/xsl\" href=\"print.xsl\" title=\"PRINT\"", "type=\"text/xsl\" href=\"view.xsl\" title=\"VIEW\"" }, new[] { stili[0].Value, stili[1].Value });

            // prima already holds the SICILIA instructions. Both following calls must return the
            // document unchanged, since no VENETO keys are set and neither SATXYZ nor SATPS adds
            // anything.
            string prima = cda.OuterXml;
            Assert.Equal(prima, DaoTools.RegionalizzaCdaVeneto(cda, "VENETO", "SATXYZ").OuterXml);
            Assert.Equal(prima, DaoTools.RegionalizzaCdaVeneto(cda, "VENETO", "SATPS").OuterXml);
        }

        [Fact]
        public void PrescriptionHeader_ProjectSoftwareDoctorsAndStructures()
        {
            Dictionary<string, QueueParameter> parametri = Parametri("");
            QueueUtils.AddParameter(parametri, "CodiceStrutturaTitolare", "100203");
            QueueUtils.AddParameter(parametri, "DescrizioneStrutturaTitolare", "Distretto di Perugia");

            // The header is expected to carry the project, today's date, the sending software, the
            // holder with the structure from the two extra parameters, and the substitute as
            // sending doctor.
            XmlDocument xd = DaoTools.GetMwPrescriptionPost(Prescrizione(Farmaci), parametri, titolare, sostituto, null);

            Assert.Equal("VENETO", Utility.Tools.GetValue(xd, "MW_PUBL_IMPEGNATIVA/Intestazione/Progetto"));
            Assert.Equal(DateTime.Now.ToString("yyyy-MM-dd"), Utility.Tools.GetValue(xd, "MW_PUBL_IMPEGNATIVA/Intestazione/data_trasmissione"));
            Assert.Equal("millewin", Utility.Tools.GetValue(xd, "MW_PUBL_IMPEGNATIVA/Intestazione/SOFTWARE_INVIANTE/nome_prodotto"));
            Assert.Equal("Rossi", Utility.Tools.GetValue(xd, "MW_PUBL_IMPEGNATIVA/Intestazione/MEDICO_TITOLARE/MMG/PERSONA/cognome"));
            Assert.Equal("100203", Utility.Tools.GetValue(xd, "MW_PUBL_IMPEGNATIVA/Intestazione/MEDICO_TITOLARE/MMG/PERSONA/codice_struttura"));
            Assert.Equal("BNCLGU70B02F205X", Utility.Tools.GetValue(xd, "MW_PUBL_IMPEGNATIVA/Intestazione/MEDICO_INVIANTE/MMG/PERSONA/codice_fiscale"));
            // No structure parameter is given for the substitute, so his codice_struttura reads
            // empty while the holder's is 100203.
            Assert.Equal(string.Empty, Utility.Tools.GetValue(xd, "MW_PUBL_IMPEGNATIVA/Intestazione/MEDICO_INVIANTE/MMG/PERSONA/codice_struttura"));
            // No MEDICO_INTESTATARIO exists before the next call, which must return true and add
            // it with a nota attribute.
            Assert.Equal(0, Utility.Tools.GetOccurrences(xd, "MW_PUBL_IMPEGNATIVA/Intestazione/MEDICO_INTESTATARIO"));

            Assert.True(DaoTools.AddProfessionistaToXdMwPrescription(xd, sostituto, "MEDICO_INTESTATARIO", "nota"));
            Assert.Equal("nota", Utility.Tools.GetValue(xd, "MW_PUBL_IMPEGNATIVA/Intestazione/MEDICO_INTESTATARIO/@nota"));
            // The string overload works on any root, here an empty R element, and its result holds
            // SOFTWARE_INVIANTE with the product name.
            Assert.Contains("<SOFTWARE_INVIANTE><nome_prodotto>millewin</nome_prodotto>", DaoTools.AddSoftwareInvianteToXdMwPrescription("<R />"));
        }
    }
}

namespace DAO_BASE.Tests
{
    public class MetadataTests : TestBase
    {
        private const string IdPaziente = "00000000000000000000P1";

        /// <summary>
        /// The fiscal code given here is what the patientId checks below expect to find.
        /// </summary>
        public MetadataTests()
        {
            millewin.AddPaziente(IdPaziente, new Paziente { CodiceFiscale = "VRDLCU50A41H501Z" },
                "<MW_PUBL_PAZIENTE><Elenco_pazienti><PAZIENTE><id_paziente_mw>" + IdPaziente + "</id_paziente_mw><codice_fiscale>VRDLCU50A41H501Z</codice_fiscale><cognome>Verdi</cognome><nome_persona>Lucia</nome_persona></PAZIENTE></Elenco_pazienti></MW_PUBL_PAZIENTE>");
        }

        /// <summary>
        /// The CDA has id root and extension NRE1, the given code and a Restricted confidentiality
        /// code. It goes as text to GetMetadatiIHE for the holder, and the returned metadata is
        /// parsed. An empty codice leaves the code attribute empty.
        /// </summary>
        private XmlDocument Metadati(string progetto, string servizio, string codice = "57833-6")
        {
            string cda = "<ClinicalDocument xmlns=\"urn:hl7-org:v3\"><id root=\"2.16.840.1.113883.2.9.2.50.4.4\" extension=\"NRE1\" /><code code=\"" + codice + "\" /><confidentialityCode code=\"R\" displayName=\"Restricted\" /></ClinicalDocument>";
            XmlDocument xd = new XmlDocument();
            xd.LoadXml(DaoTools.GetMetadatiIHE(IdPaziente, titolare.IdMw, progetto, servizio, cda, DaoTools.DocumentTypes.CDA, millewin));
            return xd;
        }

        /// <summary>
        /// Finds a Classification anywhere whose scheme is urn:uuid: plus the given id, and reads
        /// campo relative to it, the nodeRepresentation unless another path is passed.
        /// </summary>
        private static string Codice(XmlDocument xd, string schema, string campo = "@nodeRepresentation")
        {
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(xd.NameTable);
            nsmgr.AddNamespace("rim", "urn:oasis:names:tc:ebxml-regrep:xsd:rim:3.0");
            return Utility.Tools.GetValue(xd, nsmgr, "//rim:Classification[@classificationScheme='urn:uuid:" + schema + "']/" + campo);
        }

        private const string ClassCode = "41a5887f-8865-4c09-adf7-e362475b143a";
        private const string TypeCode = "f0306f51-975f-434e-a61c-c59651d33983";
        private const string FormatCode = "a09d5840-386c-46f2-b5ad-9c3699a4309d";
        private const string ContentTypeCode = "aa543740-bdda-424e-8c96-df4873be8500";

        /// <summary>
        /// Each row gives project, service, the code put in the CDA (empty where the row doesn't
        /// use one) and the expected type, class and content type codes. An empty expectation means
        /// nothing is read for that scheme.
        /// </summary>
        [Theory]
        [InlineData("ABRUZZO", "SATPE", "57832-8", "57832-8", "Clinical Patient Record", "RMMG_130_ctc004")]
        [InlineData("ABRUZZO", "SATSSI", "", "MMG-SSI", "Clinical Patient Record", "RMMG_130_ctc002")]
        [InlineData("DOGE", "SATPE", "57833-6", "doge_tc004", "doge_cc003", "doge_ctc003")]
        [InlineData("BOLZANO", "SATPS", "", "MMG-PatientSummary", "", "doge_ctc_0130")]
        [InlineData("UMBRIA", "SATPS", "", "60591-5", "SUM", "CON")]
        [InlineData("UMBRIA", "SATPE", "57833-6", "57833-6", "100_cc_2001", "100_ctc_0130")]
        [InlineData("CALEIDO", "SATPS", "", "60591-5", "", "x1v1_ctc_0130")]
        [InlineData("SICILIA", "SATSSI", "", "60591-3", "", "x1v1_ctc_0130")]
        [InlineData("MILLEBRIDGE", "SATCER", "", "x1v1_tc_030001", "", "x1v1_ctc_0130")]
        [InlineData("AOSTA_FSE", "SATPE", "57832-8", "x1v1_tc_700001", "x1v1_cc_2001", "x1v1_ctc_0130")]
        public void IheMetadata_CodesOfTheProjectFamilyAndService(string progetto, string servizio, string codiceCda, string typeCode, string classCode, string contentTypeCode)
        {
            XmlDocument xd = Metadati(progetto, servizio, codiceCda);

            // The three codes are compared as one array, so a failure shows all three.
            Assert.Equal(new[] { typeCode, classCode, contentTypeCode }, new[] { Codice(xd, TypeCode), Codice(xd, ClassCode), Codice(xd, ContentTypeCode) });
        }

        [Fact]
        public void IheMetadata_IdsPatientAndProjectRules()
        {
            XmlDocument xd = Metadati("DOGE", "SATPE");
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(xd.NameTable);
            nsmgr.AddNamespace("rim", "urn:oasis:names:tc:ebxml-regrep:xsd:rim:3.0");
            // The package id must be a urn:uuid and the source of the association. The document
            // entry's id must equal what its first classification points to.
            string idPacchetto = Utility.Tools.GetValue(xd, nsmgr, "//rim:RegistryPackage/@id");
            Assert.StartsWith("urn:uuid:", idPacchetto);
            Assert.Equal(idPacchetto, Utility.Tools.GetValue(xd, nsmgr, "//rim:Association/@sourceObject"));
            Assert.Equal(Utility.Tools.GetValue(xd, nsmgr, "//rim:ExtrinsicObject/@id"), Utility.Tools.GetValue(xd, nsmgr, "//rim:ExtrinsicObject/rim:Classification[1]/@classifiedObject"));
            // The submission set uniqueId is a fixed OID prefix followed by exactly 15 digits.
            Assert.Matches(@"^2\.16\.840\.1\.113883\.2\.9\.50\.4\.21\.112\.2\.123456\.\d{15}$", Utility.Tools.GetValue(xd, nsmgr, "//rim:ExternalIdentifier[rim:Name/rim:LocalizedString/@value='XDSSubmissionSet.uniqueId']/@value"));
            // For DOGE the CDA id root and extension are joined with ^. For ABRUZZO, two lines
            // below, the value is NRE1 alone.
            Assert.Equal("2.16.840.1.113883.2.9.2.50.4.4^NRE1", Utility.Tools.GetValue(xd, nsmgr, "//rim:ExternalIdentifier[rim:Name/rim:LocalizedString/@value='XDSDocumentEntry.uniqueId']/@value"));
            Assert.StartsWith("VRDLCU50A41H501Z^^^", Utility.Tools.GetValue(xd, nsmgr, "//rim:ExternalIdentifier[rim:Name/rim:LocalizedString/@value='XDSDocumentEntry.patientId']/@value"));

            xd = Metadati("ABRUZZO", "SATPE");
            Assert.Equal("NRE1", Utility.Tools.GetValue(xd, nsmgr, "//rim:ExternalIdentifier[rim:Name/rim:LocalizedString/@value='XDSDocumentEntry.uniqueId']/@value"));

            xd = Metadati("AOSTA_FSE", "SATPE");
            // For AOSTA_FSE the confidentiality classification matches the CDA's R and Restricted,
            // and the format code is PDF.
            Assert.Equal(new[] { "R", "Restricted", "PDF" }, new[] { Codice(xd, "f4f85eac-e6cb-4883-b524-f2705394840f"), Codice(xd, "f4f85eac-e6cb-4883-b524-f2705394840f", "rim:Name/rim:LocalizedString/@value"), Codice(xd, FormatCode) });
            // The patient's fiscal code must also appear between a ^ and a dot.
            Assert.Contains("^VRDLCU50A41H501Z.", xd.OuterXml);

            // The same UMBRIA classification reads 3 for SATPE, and for SATPS its name is Ricetta
            // annullata dal prescrittore.
            Assert.Equal("3", Codice(Metadati("UMBRIA", "SATPE"), "8caa0d47-e7b0-41c2-b49a-1e273d48966f"));
            Assert.Equal("Ricetta annullata dal prescrittore", Codice(Metadati("UMBRIA", "SATPS"), "8caa0d47-e7b0-41c2-b49a-1e273d48966f", "rim:Name/rim:LocalizedString/@value"));
            Assert.Equal("CDAR2/IHE 1.0", Codice(Metadati("MARCHE", "SATPS"), FormatCode));
        }

        [Fact]
        public void IheMetadata_UnknownProjectAndMissingHolderThrow()
        {
            // VENETO has no metadata rules, so it throws a plain Exception naming the project. A
            // null holder id throws its own message even for DOGE.
            Assert.Equal("progetto (VENETO) non implementato", Assert.Throws<Exception>(() => Metadati("VENETO", "SATPE")).Message);
            Assert.Equal("intestatario invio non definito", Assert.Throws<Exception>(() => DaoTools.GetMetadatiIHE(IdPaziente, null, "DOGE", "SATPE", "<ClinicalDocument />", DaoTools.DocumentTypes.CDA, millewin)).Message);
        }
    }
}
