/*
 * Builds and enriches the XML exchanged with regional health services: it turns a prescription
 * into a CDA document, assembles the ebXML registry metadata that goes with a document, and writes
 * doctor, software and workstation details into document headers. GetCdaVeneto and GetMetadatiIHE
 * run the longer pipelines. They call GetIntestatarioCorrente to pick the doctor a submission is
 * made for, GetMwPrescriptionPost and the Add… methods to fill header nodes, and
 * RegionalizzaCdaVeneto with GetXsltPerCda to attach stylesheets named in the Windows registry.
 * Credentials live in administration options under keys built from a project id and a tax code;
 * GetCredenziali reads them, SetCredenziali writes them, and the SAML assertion methods use them.
 * Shared state is limited to the logger set up by the static constructor and a cached
 * setup-version string, plus professional lookups cached in a caller-supplied GateParameters
 * dictionary.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Xml;
using Utility;
using System.Windows.Forms;
using Utility.SoapClient;
using Millennium.Queue.Consumer;
using System.Text;
using DAO.Sylenor;

namespace DAO.Sylenor
{
    /// <summary>
    /// Every member is static. Callers pass the millewin interface explicitly, except where
    /// GetCdaVeneto falls back to the global instance to regenerate a prescription.
    /// </summary>
    public static class DaoTools
    {
        /// <summary>
        /// Set once in the static constructor. The XML pipeline methods log their errors here,
        /// while the smaller helpers report through the debug message manager instead.
        /// </summary>
        private static log4net.ILog toolsLogger;
        /// <summary>
        /// Cache for GetSetupVersion. An empty value means the registry has not yet been read
        /// successfully, so a failed or missing read is tried again on the next call.
        /// </summary>
        private static string setupVersion;

        /// <summary>
        /// Runs once, before the first use of any member, so the logger is ready for every method
        /// below.
        /// </summary>
        static DaoTools()
        {
            setupVersion = string.Empty;
            // The configuration path is relative to the application base directory, for example
            // <base>\logCfg\DAO_BASE.log.xml, so it does not depend on the current working
            // directory.
            string fileConfigurazioneDiLogger = Path.Combine(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "logCfg"), "DAO_BASE.log.xml");
            Millennium.Log.LoggerManager.AddToLogger("DAO_BASE", new FileInfo(fileConfigurazioneDiLogger));
            // The logger is fetched only after AddToLogger has registered and configured the
            // DAO_BASE repository from that file, so the repository it names already exists.
            toolsLogger = log4net.LogManager.GetLogger("DAO_BASE", "ToolsLogger");
        }
        /// <summary>
        /// Turns a queued prescription into a regional CDA string. It decodes or regenerates the
        /// prescription XML, resolves the titolare, firmatario and intestatario doctors, fills the
        /// headers, stamps the NRE, runs two stylesheets and finally attaches the display
        /// stylesheet instructions. It throws CDACommonDataException when the prescription has no
        /// patient or holds only free text that must not be sent.
        /// </summary>
        public static string GetCdaVeneto(Dictionary<string, QueueParameter> parametri, string idProgetto, Millennium.Millewin.Contract.IMillewin millewin)
        {
            // Servizio later selects the stylesheet family in RegionalizzaCdaVeneto. A value that
            // GetXsltPerCda does not map is logged there and the document is returned without a
            // stylesheet instruction.
            string servizio = QueueUtils.GetParametro(parametri, "Servizio");

            string idImpegnativaMw = QueueUtils.GetParametro(parametri, "IdImpegnativaMw");
            string idAssistitoMw = QueueUtils.GetParametro(parametri, "IdAssistitoMw");
            Beans.IdMwUser idIntestatarioMw = Beans.IdMwUser.GetIdMw(QueueUtils.GetParametro(parametri, "IdIntestatarioMw"));
            string tipoImpegnativa = QueueUtils.GetParametro(parametri, "TipoImpegnativa");
            string inviaRicetteATestoLibero = QueueUtils.GetParametro(parametri, "InviaRicetteATestoLibero");

            // The prescription travels base64-encoded and is decoded as ISO-8859-1 text, so
            // accented characters survive only if the sender encoded with the same charset.
            String pubImpegnativaString = Encoding.GetEncoding("ISO-8859-1").GetString(Convert.FromBase64String(QueueUtils.GetParametro(parametri, "PublImpegnativa")));
            if (string.IsNullOrEmpty(pubImpegnativaString))
            {
                // An empty decoded string, for example from an empty base64 parameter, makes the
                // method regenerate the prescription XML from the patient and prescription ids
                // through the global instance rather than the millewin argument.
                pubImpegnativaString = Millennium.Millewin.Contract.Globals.Millewin.GeneraPublImpegnativaString(idAssistitoMw, idImpegnativaMw);
            }

            XmlDocument xd = new XmlDocument();
            xd.LoadXml(pubImpegnativaString);
            // The root element name is taken once here and reused as the prefix of every XPath
            // below. This relies on GetMwPrescriptionPost and the first stylesheet keeping the
            // same root element.
            String rootNodeName = xd.DocumentElement.Name;
            // Only the first PAZIENTE's id is checked. An empty value means generation produced no
            // patient, and the method treats this as a prescription already deleted from the
            // database.
            string firstPazienteIdMW = Utility.Tools.GetValue(xd, rootNodeName + "/Elenco_pazienti/PAZIENTE/id_paziente_mw");
            if (firstPazienteIdMW == string.Empty)
            {
                toolsLogger.Error($"{MethodBase.GetCurrentMethod().Name}: GeneraPublImpegnativaString({idAssistitoMw}, {idImpegnativaMw}) fallita (prescrizione già cancellata nel db)");
                // Before throwing, it saves the generated XML for diagnosis. The file name carries
                // the prescription id passed through ConvertToHexIfNeeded with width 7.
                ManagerProxy.getInstance().DebugLogManager.Log(xd.OuterXml, $"GeneraPublImpegnativaString_{Utility.Tools.ConvertToHexIfNeeded(idImpegnativaMw, 7)}.xml");

                throw new CDACommonDataException("la prescrizione risulta già cancellata nel db");

            }
            // Titolare and firmatario are read only from the first IMPEGNATIVA node, so a document
            // with several prescriptions is attributed to the doctors of the first one.
            string firstImpegnativaTitolareIdMw = Utility.Tools.GetValue(xd, rootNodeName + "/Elenco_impegnative/IMPEGNATIVA/id_medico_titolare_mw");
            Beans.IdMwUser firstImpegnativaTitolareIdMwUser = Beans.IdMwUser.GetIdMw(firstImpegnativaTitolareIdMw);
            Beans.User firstImpegnativaTitolareUser = millewin.GetProfessionista(firstImpegnativaTitolareIdMwUser);
            string firstImpegnativaFirmatarioIdMw = Utility.Tools.GetValue(xd, rootNodeName + "/Elenco_impegnative/IMPEGNATIVA/id_medico_firmatario_impegnativa_mw");
            Beans.IdMwUser firstImpegnativaFirmatarioIdMwUser = Beans.IdMwUser.GetIdMw(firstImpegnativaFirmatarioIdMw);
            Beans.User firstImpegnativaFirmatarioUser = millewin.GetProfessionista(firstImpegnativaFirmatarioIdMwUser);
            // The intestatario is resolved in INTESTATARIO_INVIO_FROM_PDS mode with the firmatario
            // as sending doctor. It can come back null, in which case GetMwPrescriptionPost only
            // logs a warning and leaves the MEDICO_INTESTATARIO block unfilled.
            var intestatarioInvio = DaoTools.GetIntestatarioCorrente(DaoTools.IntestatarioTypes.INTESTATARIO_INVIO_FROM_PDS, firstImpegnativaFirmatarioUser, firstImpegnativaTitolareUser, string.Empty, millewin);
            // Re-parses the original string instead of reusing xd, so xd is replaced by a new
            // document with software, transmission time and doctor headers filled.
            xd = DaoTools.GetMwPrescriptionPost(pubImpegnativaString, parametri, firstImpegnativaTitolareUser, firstImpegnativaFirmatarioUser, intestatarioInvio);

            // An NRE supplied by the server takes precedence. IupPreassegnato is used only when
            // Nre is empty.
            string nreDaServer = QueueUtils.GetParametro(parametri, "Nre");
            if (string.IsNullOrEmpty(nreDaServer))
            {
                nreDaServer = QueueUtils.GetParametro(parametri, "IupPreassegnato");
            }
            if (!string.IsNullOrEmpty(nreDaServer))
            {
                // A 16-character value is prefixed with the firmatario's tax code, so NRE X
                // becomes CodiceFiscale+X in id_aggiuntivo. Any other non-empty length is written
                // unchanged.
                if (nreDaServer.Length == 16)
                {
                    Utility.Tools.SetValue(xd, rootNodeName + "/Elenco_impegnative/IMPEGNATIVA/@id_aggiuntivo", firstImpegnativaFirmatarioUser.CodiceFiscale + nreDaServer);

                }
                else
                {
                    Utility.Tools.SetValue(xd, rootNodeName + "/Elenco_impegnative/IMPEGNATIVA/@id_aggiuntivo", nreDaServer);
                }
            }
            else
            {
                // A missing NRE is only a warning. The document continues through the stylesheets
                // without id_aggiuntivo.
                ManagerProxy.getInstance().DebugMessageManager.MsgDbg(@"NRE non trovato nei parametri", Utility.Tools.ErrorLevelTypes.WARNING, "GetCdaVeneto");
            }

            // The first transform runs before the free-text check, because the check looks for the
            // prescription lists this stylesheet produces.
            xd = Utility.Tools.XsltTransform(xd, "MW_RICHIESTE_to_ACCERTAMENTI.xsl");
            // Throws only when both lists are absent and the flag is exactly the string "false".
            // Any other flag value, including an empty one, lets a free-text prescription through.
            if (Utility.Tools.GetOccurrences(xd, rootNodeName + "/Elenco_prescrizioni_accertamenti") == 0 && Utility.Tools.GetOccurrences(xd, rootNodeName + "/Elenco_prescrizioni_farmaci") == 0 && inviaRicetteATestoLibero == "false")
            {
                toolsLogger.Error($"{MethodBase.GetCurrentMethod().Name}: ricetta a testo libero");
                throw new CDACommonDataException("ricetta a testo libero");
            }
            ManagerProxy.getInstance().DebugLogManager.Log(xd.InnerXml, "CdaVeneto_mw_prescription_post.xml");
            // The CDA transform runs on the enriched document. The regional step then only adds
            // processing instructions ahead of the root element.
            xd = Utility.Tools.XsltTransform(xd, "MW_PUBL_IMPEGNATIVA_to_CDA2_X1V1.xsl");
            xd = RegionalizzaCdaVeneto(xd, idProgetto, servizio);
            ManagerProxy.getInstance().DebugLogManager.Log(xd.InnerXml, "CdaVeneto_external_prescription.xml");
            // OuterXml is returned so the xml-stylesheet instructions inserted before the root are
            // part of the string.
            return xd.OuterXml;
        }
        /// <summary>
        /// Adds one or two xml-stylesheet processing instructions pointing at the display
        /// stylesheets configured for the project and service. Any failure, including an unknown
        /// service or a missing registry value, is caught and logged, and the document is returned
        /// as it stands. If the print lookup succeeded and the view lookup failed, the print
        /// instruction stays.
        /// </summary>
        public static XmlDocument RegionalizzaCdaVeneto(XmlDocument xmlEndDoc, string idProgetto, string servizio)
        {
            try
            {
                if (idProgetto != "SICILIA")
                {
                    // Outside SICILIA a single instruction is added, whose registry value name has
                    // no suffix.
                    string XslFile = GetXsltPerCda(idProgetto, servizio, string.Empty);
                    if (!string.IsNullOrEmpty(XslFile))
                    {
                        XmlProcessingInstruction xsl = xmlEndDoc.CreateProcessingInstruction("xml-stylesheet", "type=\"text/xsl\" href=\"" + XslFile + "\"");
                        xmlEndDoc.InsertBefore(xsl, xmlEndDoc.DocumentElement);
                    }
                }
                else
                {
                    string modalitaStampa = "PRINT";
                    string modalitaVisualizzazione = "VIEW";
                    string separatoreSuffisso = "_";
                    string suffissoStampa = separatoreSuffisso + modalitaStampa;
                    string suffissoVisualizzazione = separatoreSuffisso + modalitaVisualizzazione;
                    // For SATPE the suffix also carries the document's code, read from the child
                    // named code of the root by local name regardless of namespace. Code 57833-6
                    // gives _57833-6_PRINT and _57833-6_VIEW.
                    if (servizio == "SATPE")
                    {
                        string idTypeCode = Utility.Tools.GetValue(xmlEndDoc, "/*/*[local-name()='code']/@code");
                        suffissoStampa = separatoreSuffisso + idTypeCode + suffissoStampa;
                        suffissoVisualizzazione = separatoreSuffisso + idTypeCode + suffissoVisualizzazione;
                    }

                    // The print instruction is inserted first and the view instruction second,
                    // both immediately before the root. The final order is print, view, root. Each
                    // has a title attribute so a viewer can tell the two modes apart.
                    string XslFileSiciliaPrintMode = GetXsltPerCda(idProgetto, servizio, suffissoStampa);
                    if (!string.IsNullOrEmpty(XslFileSiciliaPrintMode))
                    {
                        XmlProcessingInstruction xsl = xmlEndDoc.CreateProcessingInstruction("xml-stylesheet", "type=\"text/xsl\" href=\"" + XslFileSiciliaPrintMode + $"\" title=\"{modalitaStampa}\"");
                        xmlEndDoc.InsertBefore(xsl, xmlEndDoc.DocumentElement);
                    }

                    string XslFileSiciliaViewMode = GetXsltPerCda(idProgetto, servizio, suffissoVisualizzazione);
                    if (!string.IsNullOrEmpty(XslFileSiciliaViewMode))
                    {
                        XmlProcessingInstruction xsl = xmlEndDoc.CreateProcessingInstruction("xml-stylesheet", "type=\"text/xsl\" href=\"" + XslFileSiciliaViewMode + $"\" title=\"{modalitaVisualizzazione}\"");
                        xmlEndDoc.InsertBefore(xsl, xmlEndDoc.DocumentElement);
                    }
                }
            }
            catch (Exception)
            {
                // Swallowing the exception here means the caller still gets a usable document;
                // only the stylesheet reference is missing.
                toolsLogger.Error($"{MethodBase.GetCurrentMethod().Name}: xslt di visualizzazione non trovato");
            }
            return xmlEndDoc;
        }

        /// <summary>
        /// Returns the lowercased stylesheet path stored in the registry under a value named
        /// &lt;idProgetto&gt;_xsl_path_&lt;service code&gt;&lt;suffix&gt;. It throws for an unknown
        /// service and when the key or value is missing.
        /// </summary>
        private static string GetXsltPerCda(string idProgetto, string servizio, string suffisso)
        {
            string XslPath = null;

            String tipoServizio = null;
            // Only these four service names are mapped to short codes. Anything else throws before
            // the registry is touched.
            if (servizio == "SATPS")
            {
                tipoServizio = "ps";
            }
            else if (servizio == "SATSSI")
            {
                tipoServizio = "ssi";
            }
            else if (servizio == "SATPE")
            {
                tipoServizio = "pe";
            }
            else if (servizio == "SATCER")
            {
                tipoServizio = "cer";
            }
            else
            {
                toolsLogger.Error($"{MethodBase.GetCurrentMethod().Name}: tipo servizio ({servizio}) non previsto");
                throw new Exception("tipo servizio (" + servizio + ") non previsto");
            }
            // The key is opened read-only. If it does not exist, Myreg is null and the GetValue
            // call below throws inside the try, so a missing key is reported the same way as a
            // missing value.
            using (RegistryKey Myreg = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Millennium-Teltaza\mw_gate", false))
            {
                try
                {
                    // For example idProgetto SICILIA, servizio SATPE and suffix _57833-6_PRINT
                    // read the value SICILIA_xsl_path_pe_57833-6_PRINT. The result is lowercased,
                    // so a case-sensitive path is changed.
                    XslPath = Myreg.GetValue(idProgetto + "_xsl_path_" + tipoServizio + suffisso).ToString().ToLower();
                }
                catch (Exception)
                {
                    toolsLogger.Error($"{MethodBase.GetCurrentMethod().Name}: eccezione");
                    // The error message names the value without its suffix, so for the SICILIA
                    // print and view lookups it does not show the exact value name that was
                    // missing.
                    throw new Exception("errore di configurazione: xslt (" + idProgetto + "_xsl_path_" + tipoServizio + ") non trovato nei registri");
                }
            }
            return XslPath;
        }

        /// <summary>
        /// Fills the MEDICO_INVIANTE block of a document with the doctor identified by
        /// idFirmatario.
        /// </summary>
        private static void AddFirmatario(XmlDocument cdaXd, Beans.IdMwUser idFirmatario, Millennium.Millewin.Contract.IMillewin millewin)
        {
            String rootNodeName = cdaXd.DocumentElement.Name;
            string noteMedicoFirmatario = "medico firmatario (nel caso di utenti collaboratori è il medico che appare nel timbro, negli altri casi è l''utente corrente)";
            Beans.IUser professionistaCorrenteUser = new Beans.User();
            // When the id matches the logged-in user, the in-memory user is used and no
            // professional lookup is made. Ids are compared by IdEsa only.
            if (idFirmatario.IdEsa.Equals(millewin.User.IdMw.IdEsa))
            {
                professionistaCorrenteUser = millewin.User;
            }
            else
            {
                professionistaCorrenteUser = millewin.GetProfessionista(idFirmatario);
            }
            // Each SetValue writes into the existing document in place, under the root element
            // read above.
            Utility.Tools.SetValue(cdaXd, rootNodeName + "/Intestazione/MEDICO_INVIANTE/@nota", noteMedicoFirmatario);
            Utility.Tools.SetValue(cdaXd, rootNodeName + "/Intestazione/MEDICO_INVIANTE/MMG/codice_regionale_mmg", professionistaCorrenteUser.CodiceRegionale);
            Utility.Tools.SetValue(cdaXd, rootNodeName + "/Intestazione/MEDICO_INVIANTE/MMG/PERSONA/codice_fiscale", professionistaCorrenteUser.CodiceFiscale);
            Utility.Tools.SetValue(cdaXd, rootNodeName + "/Intestazione/MEDICO_INVIANTE/MMG/PERSONA/cognome", professionistaCorrenteUser.Cognome);
            Utility.Tools.SetValue(cdaXd, rootNodeName + "/Intestazione/MEDICO_INVIANTE/MMG/PERSONA/nome_persona", professionistaCorrenteUser.Nome);
            Utility.Tools.SetValue(cdaXd, rootNodeName + "/Intestazione/MEDICO_INVIANTE/MMG/ASL_DI_CONVENZIONE/ASL/codice_asl", professionistaCorrenteUser.CodiceAsl);
            Utility.Tools.SetValue(cdaXd, rootNodeName + "/Intestazione/MEDICO_INVIANTE/MMG/ASL_DI_CONVENZIONE/ASL/codice_regione", professionistaCorrenteUser.CodiceRegione);
        }
        /// <summary>
        /// Same as AddFirmatario but fills the MEDICO_INTESTATARIO block, using the same IdEsa
        /// shortcut for the logged-in user.
        /// </summary>
        private static void AddIntestatario(XmlDocument cdaXd, Beans.IdMwUser idIntestatarioMw, Millennium.Millewin.Contract.IMillewin millewin)
        {
            String rootNodeName = cdaXd.DocumentElement.Name;
            string noteMedicoIntestatario = "medico censito dalla ASL, INTESTATARIO dei lotti NRE (coincide con firmatario tranne che nel caso di sostituti ''puri'')";
            Beans.IUser professionistaCorrenteUser = new Beans.User();

            if (idIntestatarioMw.IdEsa.Equals(millewin.User.IdMw.IdEsa))
            {
                professionistaCorrenteUser = millewin.User;
            }
            else
            {
                professionistaCorrenteUser = millewin.GetProfessionista(idIntestatarioMw);
            }

            Utility.Tools.SetValue(cdaXd, rootNodeName + "/Intestazione/MEDICO_INTESTATARIO/@nota", noteMedicoIntestatario);
            Utility.Tools.SetValue(cdaXd, rootNodeName + "/Intestazione/MEDICO_INTESTATARIO/MMG/codice_regionale_mmg", professionistaCorrenteUser.CodiceRegionale);
            Utility.Tools.SetValue(cdaXd, rootNodeName + "/Intestazione/MEDICO_INTESTATARIO/MMG/PERSONA/codice_fiscale", professionistaCorrenteUser.CodiceFiscale);
            Utility.Tools.SetValue(cdaXd, rootNodeName + "/Intestazione/MEDICO_INTESTATARIO/MMG/PERSONA/cognome", professionistaCorrenteUser.Cognome);
            Utility.Tools.SetValue(cdaXd, rootNodeName + "/Intestazione/MEDICO_INTESTATARIO/MMG/PERSONA/nome_persona", professionistaCorrenteUser.Nome);
            Utility.Tools.SetValue(cdaXd, rootNodeName + "/Intestazione/MEDICO_INTESTATARIO/MMG/ASL_DI_CONVENZIONE/ASL/codice_asl", professionistaCorrenteUser.CodiceAsl);
            Utility.Tools.SetValue(cdaXd, rootNodeName + "/Intestazione/MEDICO_INTESTATARIO/MMG/ASL_DI_CONVENZIONE/ASL/codice_regione", professionistaCorrenteUser.CodiceRegione);
        }

        /// <summary>
        /// Builds the ebXML registry submission that goes with a document, in nine stages. Each
        /// stage is wrapped in a try that logs a numbered message and rethrows, so the log shows
        /// which stage failed. It throws when the intestatario is null, when the template has no
        /// XDSSubmissionSet.uniqueId identifier, or when the project is not handled.
        /// </summary>
        public static string GetMetadatiIHE(string idAssistitoMw, Beans.IdMwUser idIntestatarioMw, string idProgetto, string servizio, string document, DocumentTypes documentTypes, Millennium.Millewin.Contract.IMillewin millewin)
        {
            XmlDocument cdaXd;
            XmlNamespaceManager nsmgr;
            Beans.IUser intestatarioUser = new Beans.User();
            string anagraficaXmlAssistitoFromMw = string.Empty;
            string codiceRegioneIntestatario;
            string codiceAslIntestatario;
            string codiceRegionaleIntestatario;
            string defaultId;
            string idTypeCode;
            string ownerRoot;
            string nodeRepresentationTypeCode = string.Empty;
            string prefissoCodici;
            string prefissoSchema;
            string nodeRepresentationClassCode = string.Empty;
            string localizedStringNameValueClassCode = string.Empty;
            string nameValueClassCode = string.Empty;
            string localizedStringNameValueTypeCode = string.Empty;
            string nameValueTypeCode = string.Empty;
            string nodeRepresentationContentTypeCode = string.Empty;
            string localizedStringNameValueContentTypeCode = string.Empty;
            string nameValueContentTypeCode = string.Empty;

            try
            {
                // Stage 1: patient demographics as XML. The patient id first goes through
                // ConvertToHexIfNeeded with width 22.
                anagraficaXmlAssistitoFromMw = millewin.GeneraXmlAnagraficaString(Utility.Tools.ConvertToHexIfNeeded(idAssistitoMw, 22));
            }
            catch (Exception e1)
            {
                toolsLogger.Error($"{MethodBase.GetCurrentMethod().Name}: eccezione 1 ({e1.Message})");
                throw e1;
            }

            try
            {
                // Stage 2: demographics are transformed, stamped with sending-software data and
                // the project id, then transformed again into the registry template whose ids and
                // codes the later stages overwrite.
                string xsltRelFileName = ManagerProxy.getInstance().XsltManager.getResource("MW_PUBL_PAZIENTE_to_ANAGRAFICA.xsl");
                string anagraficaXmlAssistito = Utility.GenericUtils.TransformXml(anagraficaXmlAssistitoFromMw, xsltRelFileName, ManagerProxy.getInstance().XmlResolver);
                cdaXd = new XmlDocument();
                cdaXd.LoadXml(anagraficaXmlAssistito);
                cdaXd = AddSoftwareInvianteToXdMwPrescription(cdaXd);
                Utility.Tools.SetValue(cdaXd, Utility.Tools.DocumentElement(cdaXd) + "/Intestazione/SOFTWARE_INVIANTE/id_progetto", idProgetto);
                xsltRelFileName = ManagerProxy.getInstance().XsltManager.getResource("TODO_ABRUZZO_MW_to_SATCPR.xsl");
                anagraficaXmlAssistito = Utility.GenericUtils.TransformXml(cdaXd.OuterXml, xsltRelFileName, ManagerProxy.getInstance().XmlResolver);
                cdaXd = new XmlDocument();
                cdaXd.LoadXml(anagraficaXmlAssistito);
            }
            catch (Exception e2)
            {
                toolsLogger.Error($"{MethodBase.GetCurrentMethod().Name}: eccezione 2 ({e2.Message})");
                throw e2;
            }

            try
            {
                // Stage 3: the intestatario supplies the regional and ASL codes used in the
                // submission set source id. A null id is turned into an exception here.
                if (idIntestatarioMw != null)
                {
                    if (idIntestatarioMw.Equals(millewin.User.IdMw))
                    {
                        intestatarioUser = millewin.User;
                    }
                    else
                    {
                        intestatarioUser = millewin.GetProfessionista(idIntestatarioMw);
                    }
                    // Leading zeros are dropped from both codes, so CodiceRegione 050 becomes 50
                    // and CodiceRegionale 00123 becomes 123. The ASL code is kept as is.
                    codiceRegioneIntestatario = intestatarioUser.CodiceRegione.TrimStart('0');
                    codiceRegionaleIntestatario = intestatarioUser.CodiceRegionale.TrimStart('0');
                    codiceAslIntestatario = intestatarioUser.CodiceAsl;
                }
                else
                {
                    toolsLogger.Error($"{MethodBase.GetCurrentMethod().Name}: intestatario invio non definito");
                    throw new Exception("intestatario invio non definito");
                }
            }
            catch (Exception e3)
            {
                toolsLogger.Error($"{MethodBase.GetCurrentMethod().Name}: eccezione 3 ({e3.Message})");
                throw e3;
            }

            try
            {
                // Stage 4: the lcm and rim prefixes must be registered on the document's own
                // NameTable before any rim: XPath below is evaluated.
                nsmgr = new XmlNamespaceManager(cdaXd.NameTable);
                nsmgr.AddNamespace("lcm", "urn:oasis:names:tc:ebxml-regrep:xsd:lcm:3.0");
                nsmgr.AddNamespace("rim", "urn:oasis:names:tc:ebxml-regrep:xsd:rim:3.0");
                // ownerRoot is the root element's qualified name followed by
                // rim:RegistryObjectList, and every later path is built from it.
                ownerRoot = cdaXd.DocumentElement.Name + "/rim:RegistryObjectList";
            }
            catch (Exception e4)
            {
                toolsLogger.Error($"{MethodBase.GetCurrentMethod().Name}: eccezione 4 ({e4.Message})");
                throw e4;
            }

            try
            {
                // Stage 5: fresh urn:uuid identifiers are generated for the RegistryPackage and
                // the ExtrinsicObject, and every reference to them in the template is rewritten so
                // each call produces a self-consistent submission.
                string uuidRegistryPackage = "urn:uuid:" + Guid.NewGuid().ToString();
                Utility.Tools.SetValue(cdaXd, nsmgr, ownerRoot + "/rim:RegistryPackage/@id", uuidRegistryPackage);
                int occurrences = Utility.Tools.GetOccurrences(cdaXd, nsmgr, ownerRoot + "/rim:RegistryPackage/rim:Classification");
                // XPath positions start at 1, so the loop runs from 1 to the count inclusive. With
                // no Classification children it does nothing.
                for (int i = 1; i <= occurrences; i++)
                {
                    Utility.Tools.SetValue(cdaXd, nsmgr, ownerRoot + "/rim:RegistryPackage/rim:Classification[" + i + "]/@classifiedObject", uuidRegistryPackage);
                }

                int indiceExternalIdentifierXDSSubmissionSet = 0;
                int occurrencesExternalIdentifier = Utility.Tools.GetOccurrences(cdaXd, nsmgr, ownerRoot + "/rim:RegistryPackage/rim:ExternalIdentifier");
                for (int i = 1; i <= occurrencesExternalIdentifier; i++)
                {
                    Utility.Tools.SetValue(cdaXd, nsmgr, ownerRoot + "/rim:RegistryPackage/rim:ExternalIdentifier[" + i + "]/@registryObject", uuidRegistryPackage);
                    // Remembers which ExternalIdentifier is the submission set uniqueId. If
                    // several match, the last one wins. Zero means none was found.
                    if (Utility.Tools.GetValue(cdaXd, nsmgr, ownerRoot + "/rim:RegistryPackage/rim:ExternalIdentifier[" + i + "]/rim:Name/rim:LocalizedString/@value") == "XDSSubmissionSet.uniqueId")
                    {
                        indiceExternalIdentifierXDSSubmissionSet = i;
                    }
                }

                // The top-level classification and the association source both point at the
                // package, while the association target set below points at the document entry.
                Utility.Tools.SetValue(cdaXd, nsmgr, ownerRoot + "/rim:Classification/@classifiedObject", uuidRegistryPackage);
                Utility.Tools.SetValue(cdaXd, nsmgr, ownerRoot + "/rim:Association/@sourceObject", uuidRegistryPackage);

                string uuidExtrinsicObject = "urn:uuid:" + Guid.NewGuid().ToString();
                Utility.Tools.SetValue(cdaXd, nsmgr, ownerRoot + "/rim:ExtrinsicObject/@id", uuidExtrinsicObject);
                occurrences = Utility.Tools.GetOccurrences(cdaXd, nsmgr, ownerRoot + "/rim:ExtrinsicObject/rim:Classification");
                for (int i = 1; i <= occurrences; i++)
                {
                    Utility.Tools.SetValue(cdaXd, nsmgr, ownerRoot + "/rim:ExtrinsicObject/rim:Classification[" + i + "]/@classifiedObject", uuidExtrinsicObject);
                }

                occurrencesExternalIdentifier = Utility.Tools.GetOccurrences(cdaXd, nsmgr, ownerRoot + "/rim:ExtrinsicObject/rim:ExternalIdentifier");
                for (int i = 1; i <= occurrencesExternalIdentifier; i++)
                {
                    Utility.Tools.SetValue(cdaXd, nsmgr, ownerRoot + "/rim:ExtrinsicObject/rim:ExternalIdentifier[" + i + "]/@registryObject", uuidExtrinsicObject);
                }

                Utility.Tools.SetValue(cdaXd, nsmgr, ownerRoot + "/rim:Association/@targetObject", uuidExtrinsicObject);

                string uniqueIdGenerato = Utility.Tools.GetNumericalId(15);
                String codiceNazione = "2";
                String sourceIdDaConfigurare = String.Empty;

                // AOSTA_FSE builds its source id from the patient tax code and the current local
                // time in yyyyMMdd.HHmmss form.
                if (idProgetto.Equals("AOSTA_FSE"))
                {
                    string dataFormattataPerAosta = DateTime.Now.ToString("yyyyMMdd.HHmmss");
                    string codiceFiscaleAssistitoPerAosta;
                    Beans.Paziente paziente = millewin.GetPaziente(idAssistitoMw);
                    if ((paziente != null) && !string.IsNullOrEmpty(paziente.CodiceFiscale))
                    {
                        codiceFiscaleAssistitoPerAosta = paziente.CodiceFiscale;
                    }
                    else
                    {
                        // With no patient or no tax code, a number from 0 to 999 stands in for the
                        // tax code. Two submissions in the same second can then share a source id.
                        codiceFiscaleAssistitoPerAosta = new Random().Next(0, 1000).ToString();
                    }
                    sourceIdDaConfigurare = "2.16.840.1.113883.2.9.2.020.4.3^" + codiceFiscaleAssistitoPerAosta + "." + dataFormattataPerAosta;
                }
                else if (idProgetto.Equals("UMBRIA"))
                {
                    // UMBRIA appends the fixed digits 1 and 2, the intestatario's tax code, then
                    // date and time, each as a separate dotted part.
                    string laRegioneEUmbria = "1";
                    string laNazioneEItalia = "2";
                    sourceIdDaConfigurare = "2.16.840.1.113883.2.9.2.100.4.5." + laRegioneEUmbria + "." + laNazioneEItalia + "." + intestatarioUser.CodiceFiscale + "." + DateTime.Now.ToString("yyyyMMdd") + "." + DateTime.Now.ToString("HHmmss");
                }
                else
                {
                    // For example regione 50, ASL 201 and regionale 123 give
                    // 2.16.840.1.113883.2.9.50.4.21.201.2.123 followed by a dot and the value from
                    // GetNumericalId(15).
                    sourceIdDaConfigurare = "2.16.840.1.113883.2.9." + codiceRegioneIntestatario + ".4.21." + codiceAslIntestatario + "." + codiceNazione + "." + codiceRegionaleIntestatario + "." + uniqueIdGenerato;
                }

                // Only the identifier found in the loop above receives the source id. Without it
                // the whole method fails.
                if (indiceExternalIdentifierXDSSubmissionSet != 0)
                {
                    Utility.Tools.SetValue(cdaXd, nsmgr, ownerRoot + "/rim:RegistryPackage/rim:ExternalIdentifier[" + indiceExternalIdentifierXDSSubmissionSet + "]/@value", sourceIdDaConfigurare);
                }
                else
                {
                    toolsLogger.Error($"{MethodBase.GetCurrentMethod().Name}: SubmissionSet_uniqueId non definito");
                    throw new Exception("SubmissionSet_uniqueId non definito");
                }
            }
            catch (Exception e5)
            {
                toolsLogger.Error($"{MethodBase.GetCurrentMethod().Name}: eccezione 5 ({e5.Message})");
                throw e5;
            }

            try
            {
                // Stage 6: for a CDA, the document code and id are read from the HL7 v3 header
                // under the dns prefix. The code drives the type mapping in stage 7.
                if (documentTypes == DocumentTypes.CDA)
                {
                    XmlDocument documentDecodedXd = new XmlDocument();
                    documentDecodedXd.LoadXml(document);
                    XmlNamespaceManager namespaceDocument = new XmlNamespaceManager(documentDecodedXd.NameTable);
                    namespaceDocument.AddNamespace("dns", "urn:hl7-org:v3");
                    namespaceDocument.AddNamespace("xsi", "http://www.w3.org/2001/XMLSchemainstance");
                    string percorsoDocumento = "dns:" + documentDecodedXd.DocumentElement.Name;
                    idTypeCode = Utility.Tools.GetValue(documentDecodedXd, namespaceDocument, percorsoDocumento + "/dns:code/@code");
                    string cdaId = Utility.Tools.GetValue(documentDecodedXd, namespaceDocument, percorsoDocumento + "/dns:id/@root");
                    string cdaExtension = Utility.Tools.GetValue(documentDecodedXd, namespaceDocument, percorsoDocumento + "/dns:id/@extension");

                    // The entry uniqueId is root^extension when an extension exists, otherwise
                    // root alone. For example root 1.2.3 with extension ABC gives 1.2.3^ABC.
                    // ABRUZZO takes the extension alone, even if it is empty.
                    if (idProgetto == "ABRUZZO")
                    {
                        defaultId = cdaExtension;
                    }
                    else if (!string.IsNullOrEmpty(cdaExtension))
                    {
                        defaultId = cdaId + "^" + cdaExtension;
                    }
                    else
                    {
                        defaultId = cdaId;
                    }

                    // AOSTA_FSE copies the document's confidentiality code and display name into
                    // the matching ExtrinsicObject classification and fixes its coding scheme
                    // value.
                    if (idProgetto == "AOSTA_FSE")
                    {
                        string confidentialityCode = Utility.Tools.GetValue(documentDecodedXd, namespaceDocument, percorsoDocumento + "/dns:confidentialityCode/@code");
                        string confidentialityCodeDisplayName = Utility.Tools.GetValue(documentDecodedXd, namespaceDocument, percorsoDocumento + "/dns:confidentialityCode/@displayName");

                        Utility.Tools.SetValue(cdaXd, nsmgr, ownerRoot + "/rim:ExtrinsicObject/rim:Classification[@classificationScheme=\"urn:uuid:f4f85eac-e6cb-4883-b524-f2705394840f\"]/@nodeRepresentation", confidentialityCode);
                        Utility.Tools.SetValue(cdaXd, nsmgr, ownerRoot + "/rim:ExtrinsicObject/rim:Classification[@classificationScheme=\"urn:uuid:f4f85eac-e6cb-4883-b524-f2705394840f\"]/rim:Name/rim:LocalizedString/@value", confidentialityCodeDisplayName);
                        Utility.Tools.SetValue(cdaXd, nsmgr, ownerRoot + "/rim:ExtrinsicObject/rim:Classification[@classificationScheme=\"urn:uuid:f4f85eac-e6cb-4883-b524-f2705394840f\"]/rim:Slot[@name=\"codingScheme\"]/rim:ValueList/rim:Value", "2.16.840.1.113883.5.25");
                    }
                }
                else
                {
                    defaultId = "TODO";
                    idTypeCode = "TODO";
                }
            }
            catch (Exception e6)
            {
                toolsLogger.Error($"{MethodBase.GetCurrentMethod().Name}: eccezione 6 ({e6.Message})");
                throw e6;
            }

            try
            {
                // Stage 7: chooses the codes and display names for class, type and content type by
                // project, service and document code. A combination not covered leaves the values
                // at their empty defaults, and stage 8 writes those empty strings.
                if (idProgetto == "ABRUZZO")
                {
                    prefissoCodici = "RMMG_130";
                    prefissoSchema = "RMMG_130";
                    localizedStringNameValueClassCode = "Clinical Patient Record";
                    nodeRepresentationClassCode = "Clinical Patient Record";
                    nameValueClassCode = prefissoSchema + " classCodes";
                    if (servizio == "SATPS")
                    {
                        localizedStringNameValueTypeCode = "Patient Summary";
                        nodeRepresentationTypeCode = "MMG-PatientSummary";
                        nameValueTypeCode = prefissoSchema + " typeCodes";
                        localizedStringNameValueContentTypeCode = localizedStringNameValueTypeCode;
                        nodeRepresentationContentTypeCode = prefissoCodici + "_ctc001";
                        nameValueContentTypeCode = prefissoSchema + " contentTypeCodes";
                    }
                    else if (servizio == "SATSSI")
                    {
                        localizedStringNameValueTypeCode = "Scheda Sanitaria Individuale";
                        nodeRepresentationTypeCode = "MMG-SSI";
                        nameValueTypeCode = prefissoSchema + " typeCodes";
                        localizedStringNameValueContentTypeCode = localizedStringNameValueTypeCode;
                        nodeRepresentationContentTypeCode = prefissoCodici + "_ctc002";
                        nameValueContentTypeCode = prefissoSchema + " contentTypeCodes";
                    }
                    else if (servizio == "SATPE")
                    {
                        // For ABRUZZO prescriptions the type code is the document's own code, and
                        // each recognised code also picks the numbered content-type code after the
                        // prefix.
                        nodeRepresentationTypeCode = idTypeCode;
                        if (idTypeCode == "57833-6")
                        {
                            localizedStringNameValueTypeCode = "Prescrizione Farmaceutica";
                            nameValueTypeCode = "LOINC";
                            localizedStringNameValueContentTypeCode = localizedStringNameValueTypeCode;
                            nodeRepresentationContentTypeCode = prefissoCodici + "_ctc003";
                            nameValueContentTypeCode = prefissoSchema + " contentTypeCodes";
                        }
                        else if (idTypeCode == "57832-8")
                        {
                            localizedStringNameValueTypeCode = "Prescrizione Specialistica";
                            nameValueTypeCode = "LOINC";
                            localizedStringNameValueContentTypeCode = localizedStringNameValueTypeCode;
                            nodeRepresentationContentTypeCode = prefissoCodici + "_ctc004";
                            nameValueContentTypeCode = prefissoSchema + " contentTypeCodes";
                        }
                        else if (idTypeCode == "57831-0")
                        {
                            localizedStringNameValueTypeCode = "Prescrizione Riabilitativa";
                            nameValueTypeCode = "LOINC";
                            localizedStringNameValueContentTypeCode = localizedStringNameValueTypeCode;
                            nodeRepresentationContentTypeCode = prefissoCodici + "_ctc005";
                            nameValueContentTypeCode = prefissoSchema + " contentTypeCodes";
                        }
                        else if (idTypeCode == "57830-2")
                        {
                            localizedStringNameValueTypeCode = "Prescrizione di Ricovero";
                            nameValueTypeCode = "LOINC";
                            localizedStringNameValueContentTypeCode = localizedStringNameValueTypeCode;
                            nodeRepresentationContentTypeCode = prefissoCodici + "_ctc006";
                            nameValueContentTypeCode = prefissoSchema + " contentTypeCodes";
                        }
                        else if (idTypeCode == "57829-4")
                        {
                            localizedStringNameValueTypeCode = "Presidi e Ausili";
                            nameValueTypeCode = "LOINC";
                            localizedStringNameValueContentTypeCode = localizedStringNameValueTypeCode;
                            nodeRepresentationContentTypeCode = prefissoCodici + "_ctc007";
                            nameValueContentTypeCode = prefissoSchema + " contentTypeCodes";
                        }
                        else if (idTypeCode == "57834-4")
                        {
                            localizedStringNameValueTypeCode = "Richiesta Trasporto";
                            nameValueTypeCode = "LOINC";
                            localizedStringNameValueContentTypeCode = localizedStringNameValueTypeCode;
                            nodeRepresentationContentTypeCode = prefissoCodici + "_ctc008";
                            nameValueContentTypeCode = prefissoSchema + " contentTypeCodes";
                        }
                    }
                }
                else if (idProgetto == "DOGE" || idProgetto == "DOGE_INSIEL" || idProgetto == "DOGE_SOLINFO" || idProgetto == "DOGE_SIGMA" || idProgetto == "PD_ULSS16" || idProgetto == "PD_ULSS15" || idProgetto == "INTEROSP" || idProgetto == "VI_ULSS5" || idProgetto == "TORTONA" || idProgetto == "BOLZANO")
                {
                    prefissoSchema = "DOGE";
                    prefissoCodici = "doge";
                    if (servizio == "SATPS")
                    {
                        localizedStringNameValueContentTypeCode = "MMG";
                        nodeRepresentationContentTypeCode = prefissoCodici + "_ctc_0130";
                        nameValueContentTypeCode = prefissoSchema + " contentTypeCodes v1";
                        localizedStringNameValueTypeCode = "Patient Summary";
                        nodeRepresentationTypeCode = "MMG-PatientSummary";
                        nameValueTypeCode = prefissoSchema + " typeCodes";
                    }
                    else if (servizio == "SATSSI")
                    {
                        localizedStringNameValueContentTypeCode = "MMG";
                        nodeRepresentationContentTypeCode = prefissoCodici + "_ctc_0130";
                        nameValueContentTypeCode = prefissoSchema + " contentTypeCodes v1";
                        localizedStringNameValueTypeCode = "Scheda Sanitaria Individuale";
                        nodeRepresentationTypeCode = "MMG-SSI";
                        nameValueTypeCode = prefissoSchema + " typeCodes";
                    }
                    else if (servizio == "SATPE")
                    {
                        localizedStringNameValueContentTypeCode = "Prescrizione Elettronica";
                        nodeRepresentationContentTypeCode = prefissoCodici + "_ctc003";
                        nameValueContentTypeCode = prefissoSchema + " contentTypeCodes";
                        if (idTypeCode == "57833-6")
                        {
                            localizedStringNameValueTypeCode = "Prescrizione Farmaceutica";
                            nodeRepresentationTypeCode = prefissoCodici + "_tc004";
                            nameValueTypeCode = prefissoSchema + " typeCodes";
                            localizedStringNameValueClassCode = "Prescrizione Farmaceutica";
                            nodeRepresentationClassCode = prefissoCodici + "_cc003";
                            nameValueClassCode = prefissoSchema + " classCodes";
                        }
                        else if (idTypeCode == "57832-8")
                        {
                            localizedStringNameValueTypeCode = "Prescrizione Specialistica";
                            nodeRepresentationTypeCode = prefissoCodici + "_tc003";
                            nameValueTypeCode = prefissoSchema + " typeCodes";
                            localizedStringNameValueClassCode = "Prescrizione Specialistica";
                            nodeRepresentationClassCode = prefissoCodici + "_cc002";
                            nameValueClassCode = prefissoSchema + " classCodes";
                        }
                        else if (idTypeCode == "57831-0")
                        {
                            localizedStringNameValueTypeCode = "Prescrizione Riabilitativa";
                            nodeRepresentationTypeCode = prefissoCodici + "_tc007";
                            nameValueTypeCode = prefissoSchema + " typeCodes";
                            localizedStringNameValueClassCode = "Prescrizione Riabilitativa";
                            nodeRepresentationClassCode = prefissoCodici + "_cc007";
                            nameValueClassCode = prefissoSchema + " classCodes";
                        }
                        else if (idTypeCode == "57830-2")
                        {
                            localizedStringNameValueTypeCode = "Prescrizione di Ricovero";
                            nodeRepresentationTypeCode = prefissoCodici + "_tc008";
                            nameValueTypeCode = prefissoSchema + " typeCodes";
                            localizedStringNameValueClassCode = "Prescrizione di Ricovero";
                            nodeRepresentationClassCode = prefissoCodici + "_cc008";
                            nameValueClassCode = prefissoSchema + " classCodes";
                        }
                        else if (idTypeCode == "57829-4")
                        {
                            localizedStringNameValueTypeCode = "Prescrizione Presidi Ausili";
                            nodeRepresentationTypeCode = prefissoCodici + "_tc009";
                            nameValueTypeCode = prefissoSchema + " typeCodes";
                            localizedStringNameValueClassCode = "Prescrizione Presidi Ausili";
                            nodeRepresentationClassCode = prefissoCodici + "_cc009";
                            nameValueClassCode = prefissoSchema + " classCodes";
                        }
                        else if (idTypeCode == "57834-4")
                        {
                            localizedStringNameValueTypeCode = "Richiesta di Trasporto";
                            nodeRepresentationTypeCode = prefissoCodici + "_tc010";
                            nameValueTypeCode = prefissoSchema + " typeCodes";
                            localizedStringNameValueClassCode = "Richiesta di Trasporto";
                            nodeRepresentationClassCode = prefissoCodici + "_cc010";
                            nameValueClassCode = prefissoSchema + " classCodes";
                        }
                    }
                }
                else if (idProgetto == "UMBRIA" || idProgetto == "SICILIA" || idProgetto == "CALEIDO" || idProgetto == "MILLEBRIDGE" || idProgetto == "AGRIGENTO" || idProgetto == "AOSTA_FSE" || idProgetto == "MARCHE")
                {
                    if (idProgetto == "UMBRIA")
                    {
                        prefissoSchema = "Regione Umbria";
                        prefissoCodici = "100";
                    }
                    else
                    {
                        prefissoSchema = "X1V1";
                        prefissoCodici = "x1v1";
                    }

                    localizedStringNameValueContentTypeCode = "MMG";
                    nodeRepresentationContentTypeCode = prefissoCodici + "_ctc_0130";
                    nameValueContentTypeCode = prefissoSchema + " contentTypeCodes v1";
                    if (servizio == "SATPS")
                    {
                        // UMBRIA and MARCHE replace class, type and content-type codes with fixed
                        // values, and each writes its own values straight into a further
                        // ExtrinsicObject classification instead of leaving it to stage 8.
                        if (idProgetto == "UMBRIA" || idProgetto == "MARCHE")
                        {
                            localizedStringNameValueClassCode = "Sommario";
                            nodeRepresentationClassCode = "SUM";
                            nameValueClassCode = "2.16.840.1.113883.2.9.3.3.6.1.5";
                            localizedStringNameValueTypeCode = "Profilo Sanitario Sintetico";
                            nodeRepresentationTypeCode = "60591-5";
                            nameValueTypeCode = "2.16.840.1.113883.6.1";
                            localizedStringNameValueContentTypeCode = "Consulto";
                            nodeRepresentationContentTypeCode = "CON";
                            nameValueContentTypeCode = "2.16.840.1.113883.2.9.3.3.6.1.4";
                            if (idProgetto == "UMBRIA")
                            {
                                Utility.Tools.SetValue(cdaXd, nsmgr, ownerRoot + "/rim:ExtrinsicObject/rim:Classification[@classificationScheme=\"urn:uuid:a09d5840-386c-46f2-b5ad-9c3699a4309d\"]/@nodeRepresentation", "2.16.840.1.113883.2.9.10.2.4.1.1");
                                Utility.Tools.SetValue(cdaXd, nsmgr, ownerRoot + "/rim:ExtrinsicObject/rim:Classification[@classificationScheme=\"urn:uuid:a09d5840-386c-46f2-b5ad-9c3699a4309d\"]/rim:Name/rim:LocalizedString/@value", "Profilo Sanitario Sintetico");
                                Utility.Tools.SetValue(cdaXd, nsmgr, ownerRoot + "/rim:ExtrinsicObject/rim:Classification[@classificationScheme=\"urn:uuid:a09d5840-386c-46f2-b5ad-9c3699a4309d\"]/rim:Slot[@name=\"codingScheme\"]/rim:ValueList/rim:Value", "2.16.840.1.113883.2.9.3.3.6.1.6");
                            }
                            else if (idProgetto == "MARCHE")
                            {
                                Utility.Tools.SetValue(cdaXd, nsmgr, ownerRoot + "/rim:ExtrinsicObject/rim:Classification[@classificationScheme=\"urn:uuid:a09d5840-386c-46f2-b5ad-9c3699a4309d\"]/@nodeRepresentation", "CDAR2/IHE 1.0");
                                Utility.Tools.SetValue(cdaXd, nsmgr, ownerRoot + "/rim:ExtrinsicObject/rim:Classification[@classificationScheme=\"urn:uuid:a09d5840-386c-46f2-b5ad-9c3699a4309d\"]/rim:Name/rim:LocalizedString/@value", "CDAR2");
                                Utility.Tools.SetValue(cdaXd, nsmgr, ownerRoot + "/rim:ExtrinsicObject/rim:Classification[@classificationScheme=\"urn:uuid:a09d5840-386c-46f2-b5ad-9c3699a4309d\"]/rim:Slot[@name=\"codingScheme\"]/rim:ValueList/rim:Value", "RegioneMarche");
                            }
                        }
                        else
                        {
                            // The remaining projects in the group only set the type for SATPS and
                            // keep the MMG content type set above.
                            localizedStringNameValueTypeCode = "Patient Summary";
                            nodeRepresentationTypeCode = "60591-5";
                            nameValueTypeCode = "2.16.840.1.113883.6.1";
                        }
                    }
                    else if (servizio == "SATSSI")
                    {
                        localizedStringNameValueTypeCode = "Profilo Sanitario Sintetico";
                        nodeRepresentationTypeCode = "60591-3";
                        nameValueTypeCode = "2.16.840.1.113883.6.1";
                    }
                    else if (servizio == "SATCER")
                    {
                        localizedStringNameValueTypeCode = "Certificato di Malattia";
                        nodeRepresentationTypeCode = prefissoCodici + "_tc_030001";
                        nameValueTypeCode = prefissoSchema + " typeCodes v1";
                    }
                    else if (servizio == "SATPE")
                    {
                        localizedStringNameValueClassCode = "Prescrizione";
                        nodeRepresentationClassCode = prefissoCodici + "_cc_2001";
                        nameValueClassCode = prefissoSchema + " classCodes v1";
                        nodeRepresentationTypeCode = idTypeCode;
                        // AOSTA_FSE sends a reminder form: the extra classification is set to PDF.
                        // Any code other than 57833-6, even an unknown one, is labelled as the
                        // specialist reminder.
                        if (idProgetto == "AOSTA_FSE")
                        {
                            Utility.Tools.SetValue(cdaXd, nsmgr, ownerRoot + "/rim:ExtrinsicObject/rim:Classification[@classificationScheme=\"urn:uuid:a09d5840-386c-46f2-b5ad-9c3699a4309d\"]/@nodeRepresentation", "PDF");
                            Utility.Tools.SetValue(cdaXd, nsmgr, ownerRoot + "/rim:ExtrinsicObject/rim:Classification[@classificationScheme=\"urn:uuid:a09d5840-386c-46f2-b5ad-9c3699a4309d\"]/rim:Name/rim:LocalizedString/@value", "PDF");
                            Utility.Tools.SetValue(cdaXd, nsmgr, ownerRoot + "/rim:ExtrinsicObject/rim:Classification[@classificationScheme=\"urn:uuid:a09d5840-386c-46f2-b5ad-9c3699a4309d\"]/rim:Slot[@name=\"codingScheme\"]/rim:ValueList/rim:Value", "2.16.840.1.113883.2.9.3.3.6.1.6");

                            if (idTypeCode == "57833-6")
                            {
                                localizedStringNameValueTypeCode = "Promemoria Prescrizione Farmaceutica";
                                nodeRepresentationTypeCode = "x1v1_tc_700000";
                            }
                            else
                            {
                                localizedStringNameValueTypeCode = "Promemoria Prescrizione Specialistica";
                                nodeRepresentationTypeCode = "x1v1_tc_700001";
                            }

                            nameValueTypeCode = "X1V1 typeCodes v1";
                        }
                        else
                        {
                            // The other projects keep the document code as the type code and only
                            // pick a display name. An unrecognised code leaves that name empty.
                            nameValueTypeCode = "2.16.840.1.113883.6.1";
                            if (idTypeCode == "57833-6")
                            {
                                localizedStringNameValueTypeCode = "Prescrizione farmaceutica";
                            }
                            else if (idTypeCode == "57832-8")
                            {
                                localizedStringNameValueTypeCode = "Prescrizione specialistica";
                            }
                            else if (idTypeCode == "57831-0")
                            {
                                localizedStringNameValueTypeCode = "Prescrizione riabilitativa";
                            }
                            else if (idTypeCode == "57830-2")
                            {
                                localizedStringNameValueTypeCode = "Prescrizione ricovero";
                            }
                            else if (idTypeCode == "57829-4")
                            {
                                localizedStringNameValueTypeCode = "Prescrizione presidi/ausili";
                            }
                            else if (idTypeCode == "57834-4")
                            {
                                localizedStringNameValueTypeCode = "Prescrizione di trasporto";
                            }
                        }
                    }
                }
                else
                {
                    // Projects outside the three groups are rejected before any code is written.
                    toolsLogger.Error($"{MethodBase.GetCurrentMethod().Name}: progetto ({idProgetto}) non implementato");
                    throw new Exception("progetto (" + idProgetto + ") non implementato");
                }
            }
            catch (Exception e7)
            {
                toolsLogger.Error($"{MethodBase.GetCurrentMethod().Name}: eccezione 7 ({e7.Message})");
                throw e7;
            }

            try
            {
                // Stage 8: writes the entry uniqueId and the three code triples (code, display
                // name, coding scheme) into the classifications selected by their scheme UUIDs.
                // Class and type go on the ExtrinsicObject, content type on the RegistryPackage.
                Utility.Tools.SetValue(cdaXd, nsmgr, ownerRoot + "/rim:ExtrinsicObject/rim:ExternalIdentifier[rim:Name/rim:LocalizedString/@value=\"XDSDocumentEntry.uniqueId\"]/@value", defaultId);
                Utility.Tools.SetValue(cdaXd, nsmgr, ownerRoot + "/rim:ExtrinsicObject/rim:Classification[@classificationScheme=\"urn:uuid:41a5887f-8865-4c09-adf7-e362475b143a\"]/@nodeRepresentation", nodeRepresentationClassCode);
                Utility.Tools.SetValue(cdaXd, nsmgr, ownerRoot + "/rim:ExtrinsicObject/rim:Classification[@classificationScheme=\"urn:uuid:41a5887f-8865-4c09-adf7-e362475b143a\"]/rim:Name/rim:LocalizedString/@value", localizedStringNameValueClassCode);
                Utility.Tools.SetValue(cdaXd, nsmgr, ownerRoot + "/rim:ExtrinsicObject/rim:Classification[@classificationScheme=\"urn:uuid:41a5887f-8865-4c09-adf7-e362475b143a\"]/rim:Slot[@name=\"codingScheme\"]/rim:ValueList/rim:Value", nameValueClassCode);
                Utility.Tools.SetValue(cdaXd, nsmgr, ownerRoot + "/rim:ExtrinsicObject/rim:Classification[@classificationScheme=\"urn:uuid:f0306f51-975f-434e-a61c-c59651d33983\"]/@nodeRepresentation", nodeRepresentationTypeCode);
                Utility.Tools.SetValue(cdaXd, nsmgr, ownerRoot + "/rim:ExtrinsicObject/rim:Classification[@classificationScheme=\"urn:uuid:f0306f51-975f-434e-a61c-c59651d33983\"]/rim:Name/rim:LocalizedString/@value", localizedStringNameValueTypeCode);
                Utility.Tools.SetValue(cdaXd, nsmgr, ownerRoot + "/rim:ExtrinsicObject/rim:Classification[@classificationScheme=\"urn:uuid:f0306f51-975f-434e-a61c-c59651d33983\"]/rim:Slot[@name=\"codingScheme\"]/rim:ValueList/rim:Value", nameValueTypeCode);
                Utility.Tools.SetValue(cdaXd, nsmgr, ownerRoot + "/rim:RegistryPackage/rim:Classification[@classificationScheme=\"urn:uuid:aa543740-bdda-424e-8c96-df4873be8500\"]/@nodeRepresentation", nodeRepresentationContentTypeCode);
                Utility.Tools.SetValue(cdaXd, nsmgr, ownerRoot + "/rim:RegistryPackage/rim:Classification[@classificationScheme=\"urn:uuid:aa543740-bdda-424e-8c96-df4873be8500\"]/rim:Name/rim:LocalizedString/@value", localizedStringNameValueContentTypeCode);
                Utility.Tools.SetValue(cdaXd, nsmgr, ownerRoot + "/rim:RegistryPackage/rim:Classification[@classificationScheme=\"urn:uuid:aa543740-bdda-424e-8c96-df4873be8500\"]/rim:Slot[@name=\"codingScheme\"]/rim:ValueList/rim:Value", nameValueContentTypeCode);
            }
            catch (Exception e8)
            {
                toolsLogger.Error($"{MethodBase.GetCurrentMethod().Name}: eccezione 8 ({e8.Message})");
                throw e8;
            }

            try
            {
                // Stage 9, UMBRIA only: a process state is added. SATPE gets code 3, every other
                // service gets code 4 with the cancelled-by-prescriber description.
                if (idProgetto.Equals("UMBRIA"))
                {
                    string codiceStatoProcesso = servizio == "SATPE" ? "3" : "4";
                    string descrizioneStatoProcesso = servizio == "SATPE" ? "Ricetta da erogare" : "Ricetta annullata dal prescrittore";
                    string schemaStatoProcesso = "XDSDocumentEntry.statoProcesso";
                    Utility.Tools.SetValue(cdaXd, nsmgr, ownerRoot + "/rim:ExtrinsicObject/rim:Classification[@classificationScheme=\"urn:uuid:8caa0d47-e7b0-41c2-b49a-1e273d48966f\"]/@nodeRepresentation", codiceStatoProcesso);
                    Utility.Tools.SetValue(cdaXd, nsmgr, ownerRoot + "/rim:ExtrinsicObject/rim:Classification[@classificationScheme=\"urn:uuid:8caa0d47-e7b0-41c2-b49a-1e273d48966f\"]/rim:Name/rim:LocalizedString/@value", descrizioneStatoProcesso);
                    Utility.Tools.SetValue(cdaXd, nsmgr, ownerRoot + "/rim:ExtrinsicObject/rim:Classification[@classificationScheme=\"urn:uuid:8caa0d47-e7b0-41c2-b49a-1e273d48966f\"]/rim:Slot[@name=\"codingScheme\"]/rim:ValueList/rim:Value", schemaStatoProcesso);
                }
            }
            catch (Exception e9)
            {
                toolsLogger.Error($"{MethodBase.GetCurrentMethod().Name}: eccezione 8 ({e9.Message})");
                throw e9;
            }

            // Returns the filled submission as a string, and the caller sends it with the
            // document.
            return cdaXd.OuterXml;
        }

        /// <summary>
        /// Only CDA makes GetMetadatiIHE parse the document. The other values skip that parsing.
        /// </summary>
        public enum DocumentTypes
        {
            CDA,
            XML_ANNULLAMENTO_DEMAT,
            XML_ANNULLAMENTO_DPCM
        }

        /// <summary>
        /// Selects the rule GetIntestatarioCorrente applies. Only INTESTATARIO_INVIO_FROM_PDS and
        /// the two CREDENZIALI values are resolved; the others produce null with a warning.
        /// </summary>
        public enum IntestatarioTypes
        {
            UNDEFINED,
            INTESTATARIO_FIRMA,
            INTESTATARIO_GATE,
            INTESTATARIO_MEF,
            INTESTATARIO_INVIO_FROM_PDS,
            INTESTATARIO_CREDENZIALI_EFFETTIVO,
            INTESTATARIO_CREDENZIALI_POTENZIALE
        }

        /// <summary>
        /// Decides on whose behalf a request is made. The sending doctor is returned when they
        /// count as titolare or can act in their own name; otherwise
        /// GetIntestatarioPerSostitutoNonIntestatario finds a substitute holder, which may be null.
        /// Callers must allow for a null result.
        /// </summary>
        public static Beans.User GetIntestatarioCorrente(IntestatarioTypes intestatarioType, Beans.User medicoInviante, Beans.User titolareAssistito, string codiceFonteCredenziali, Millennium.Millewin.Contract.IMillewin millewin, bool isPinRequired = false, string idAssistitoMw = "")
        {
            Beans.User intestatarioCorrente = null;

            // Both medicoInviante and titolareAssistito are dereferenced before the switch, so
            // neither may be null, even for types that do not use them.
            Beans.IdMwUser idTitolareAssistitoMw = titolareAssistito.IdMw;
            // Any user whose type is MEDICO counts as titolare here. Substitutes and other user
            // types go through the per-mode checks below.
            bool sonoTitolareDellAssistito = medicoInviante.Tipo == Beans.TipoUtente.MEDICO;
            bool hoMieiNre = false;
            bool credenzialiComplete = false;


            switch (intestatarioType)
            {

                case IntestatarioTypes.INTESTATARIO_FIRMA:
                    ManagerProxy.getInstance().DebugMessageManager.MsgDbg(@"ATTENZIONE: tipo intestatario " + intestatarioType.ToString() + " non gestito.", Utility.Tools.ErrorLevelTypes.WARNING, "GetIntestatarioCorrente");
                    break;

                case IntestatarioTypes.INTESTATARIO_GATE:
                    ManagerProxy.getInstance().DebugMessageManager.MsgDbg(@"ATTENZIONE: tipo intestatario " + intestatarioType.ToString() + " non gestito.", Utility.Tools.ErrorLevelTypes.WARNING, "GetIntestatarioCorrente");
                    break;

                case IntestatarioTypes.INTESTATARIO_MEF:
                    ManagerProxy.getInstance().DebugMessageManager.MsgDbg(@"ATTENZIONE: tipo intestatario " + intestatarioType.ToString() + " non gestito.", Utility.Tools.ErrorLevelTypes.WARNING, "GetIntestatarioCorrente");
                    break;

                // A doctor who is not titolare still sends in their own name if the per-associate
                // option ho_miei_nre is exactly "true", meaning they have their own NRE.
                case IntestatarioTypes.INTESTATARIO_INVIO_FROM_PDS:
                    if (sonoTitolareDellAssistito)
                    {
                        intestatarioCorrente = medicoInviante;
                    }
                    else
                    {
                        hoMieiNre = millewin.GetOpzionePerAssociante(medicoInviante.CodiceFiscale, "ho_miei_nre") == "true";
                        intestatarioCorrente = (sonoTitolareDellAssistito || hoMieiNre) ? medicoInviante : GetIntestatarioPerSostitutoNonIntestatario(titolareAssistito, millewin, idAssistitoMw);
                    }
                    break;


                // Without a credentials source code, no decision is made and null is returned.
                case IntestatarioTypes.INTESTATARIO_CREDENZIALI_EFFETTIVO:
                    if (string.IsNullOrEmpty(codiceFonteCredenziali))
                    {
                        ManagerProxy.getInstance().DebugMessageManager.MsgDbg(@"Impossibile recuperare INTESTATARIO_CREDENZIALI in assenza del codice fonte", Utility.Tools.ErrorLevelTypes.WARNING, "GetIntestatarioCorrente");
                        break;
                    }
                    else
                    {
                        // The stored credentials of the sending doctor for that source decide.
                        // Username and password, plus PIN when isPinRequired is set, must all be
                        // non-empty for the doctor to act in their own name.
                        credenzialiComplete = IsCredenzialiComplete(GetCredenziali(codiceFonteCredenziali, medicoInviante.CodiceFiscale, isPinRequired, millewin), isPinRequired);
                        intestatarioCorrente = (sonoTitolareDellAssistito || credenzialiComplete) ? medicoInviante : GetIntestatarioPerSostitutoNonIntestatario(titolareAssistito, millewin, idAssistitoMw);
                    }
                    break;

                case IntestatarioTypes.INTESTATARIO_CREDENZIALI_POTENZIALE:

                    // The potential holder depends only on whether the doctor is a substitute
                    // registered with the ASL, not on stored credentials.
                    bool isSostitutoCensitoAsl = medicoInviante.IsSostitutoCensitoAsl;

                    intestatarioCorrente = (sonoTitolareDellAssistito || isSostitutoCensitoAsl) ? medicoInviante : GetIntestatarioPerSostitutoNonIntestatario(titolareAssistito, millewin, idAssistitoMw);
                    break;
                default:
                    ManagerProxy.getInstance().DebugMessageManager.MsgDbg(@"ATTENZIONE: tipo intestatario " + intestatarioType.ToString() + " non gestito.", Utility.Tools.ErrorLevelTypes.WARNING, "GetIntestatarioCorrente");
                    break;                    
            }
            return intestatarioCorrente;
        }
        /// <summary>
        /// Picks the holder for a doctor who cannot act in their own name. It uses the patient's
        /// titolare, the titolare of reference when that titolare is a guest, or the master
        /// titolare for operator users. It returns null when none applies, for example a
        /// non-operator user and a titolare without IdEsa.
        /// </summary>
        private static Beans.User GetIntestatarioPerSostitutoNonIntestatario(Beans.User titolareAssistito, Millennium.Millewin.Contract.IMillewin millewin, string idAssistitoMw)
        {
            Beans.User userConsiderato = null;
            Beans.User userTitolareAssistitoRiferimento = null;

            // Only for a guest titolare is the patient selected and its reference titolare looked
            // up. The lookup happens before the choice below because that branch uses its result.
            if (!String.IsNullOrEmpty(titolareAssistito.IdMw.IdEsa) && titolareAssistito.SonoOspite)
            {
                if (!String.IsNullOrEmpty(idAssistitoMw))
                {
                    // Selecting the patient comes first so the attribute read next relates to that
                    // patient. With an empty id no selection is made and the attribute is read as
                    // the interface currently holds it.
                    millewin.SelectSingleLight(new Beans.IdMwPatient(idAssistitoMw));
                    
                }

                string idTitolareRiferimento = millewin.LeggiAttributo("id_titolare_riferimento");
                userTitolareAssistitoRiferimento = millewin.GetProfessionista(Beans.IdMwUser.GetIdMw(idTitolareRiferimento));
            }

            // A titolare with an IdEsa who is not a guest is used directly.
            if (!String.IsNullOrEmpty(titolareAssistito.IdMw.IdEsa) && (titolareAssistito.SonoOspite == false))
            {
                userConsiderato = titolareAssistito;
            }
            else if (!String.IsNullOrEmpty(titolareAssistito.IdMw.IdEsa) && titolareAssistito.SonoOspite)
            {
                userConsiderato = userTitolareAssistitoRiferimento;                
            }

            else if (millewin.User.Tipo == Beans.TipoUtente.OPERATORE)
            {
                // With no titolare id, an operator user falls back to the master titolare stored
                // in the administration option userid_titolare_master.
                Beans.IdMwUser idTitolareMasterMw = new Beans.IdMwUser(millewin.GetOpzione(Beans.TipoOpzione.Amministrazione, "userid_titolare_master"));
                userConsiderato = millewin.GetProfessionista(idTitolareMasterMw);                
            }

            return userConsiderato;                      
        }

        /// <summary>
        /// Maps a six-character district code to its name. An unknown or null code returns an empty
        /// string after a warning.
        /// </summary>
        public static string GetDescrizioneStrutturaDaCodiceStruttura(string codiceStruttura)
        {
            string descrizioneAsl = string.Empty;
            switch (codiceStruttura)
            {
                case "100102":
                    descrizioneAsl = "Distretto Alto Tevere Umbro";
                    break;
                case "100103":
                    descrizioneAsl = "Distretto Alto Chiascio";
                    break;
                case "100203":
                    descrizioneAsl = "Distretto di Perugia";
                    break;
                case "100204":
                    descrizioneAsl = "Distretto di Assisi";
                    break;
                case "100206":
                    descrizioneAsl = "Distretto Trasimeno";
                    break;
                case "100207":
                    descrizioneAsl = "Distretto Todi-Marsciano";
                    break;
                case "100301":
                    descrizioneAsl = "Distretto Valnerina";
                    break;
                case "100303":
                    descrizioneAsl = "Distretto di Foligno";
                    break;
                case "100304":
                    descrizioneAsl = "Distretto di Spoleto";
                    break;
                case "100410":
                    descrizioneAsl = "Distretto di Orvieto";
                    break;
                case "100411":
                    descrizioneAsl = "Distretto Narni-Amelia";
                    break;
                case "100412":
                    descrizioneAsl = "Distretto di Terni";
                    break;

                default:
                    ManagerProxy.getInstance().DebugMessageManager.MsgDbg(@"ATTENZIONE: codice struttura " + codiceStruttura + " non gestito.", Utility.Tools.ErrorLevelTypes.WARNING, "GetDescrizioneStrutturaDaCodiceStruttura");
                    break;
            }
            return descrizioneAsl;
        }
        /// <summary>
        /// Reads stored credentials from administration options. The keys depend on whether they
        /// belong to the logged-in user or to another holder. The PIN is read only when requested;
        /// otherwise Pincode keeps the Credenziali default.
        /// </summary>
        public static Beans.Credenziali GetCredenziali(string projectId, string codiceFiscaleIntestatario, bool isPinRequired, Millennium.Millewin.Contract.IMillewin millewin)
        {
            Beans.Credenziali credenziali = new Beans.Credenziali();
            // The comparison is exact and case-sensitive. A tax code that matches the logged-in
            // user only after case folding is treated as another holder.
            string cfAltroIntestatario = (codiceFiscaleIntestatario == millewin.User.CodiceFiscale) ? string.Empty : codiceFiscaleIntestatario;
            // For the logged-in user with project SOLE the keys are SOLE_uid and SOLE_pwd. For
            // another holder with tax code X they become X_SOLE_uid and X_SOLE_pwd.
            string tipoDatoSalvato = (string.IsNullOrEmpty(cfAltroIntestatario) ? string.Empty : cfAltroIntestatario + "_") + projectId;
            credenziali.Username = millewin.GetOpzione(Beans.TipoOpzione.Amministrazione, tipoDatoSalvato + "_uid");
            credenziali.Password = millewin.GetOpzione(Beans.TipoOpzione.Amministrazione, tipoDatoSalvato + "_pwd");
            if (isPinRequired)
            {
                credenziali.Pincode = millewin.GetOpzione(Beans.TipoOpzione.Amministrazione, tipoDatoSalvato + "_pin");
            }
            return credenziali;
        }
        /// <summary>
        /// Resolves the effective credential holder for the project, then reads that holder's
        /// credentials.
        /// </summary>
        public static Beans.Credenziali GetCredenziali(string projectId, Beans.User utenteCorrenteMw, Beans.IdMwUser idTitolareAssistitoMw, bool isPinRequired, Millennium.Millewin.Contract.IMillewin millewin)
        {
            Beans.User titolareAssistitoUser = null;
            // A titolare is looked up only when the id has an IdEsa. Otherwise null is passed on,
            // and GetIntestatarioCorrente needs a non-null titolare.
            if (!string.IsNullOrEmpty(idTitolareAssistitoMw.IdEsa))
            {
                titolareAssistitoUser = millewin.GetProfessionista(idTitolareAssistitoMw);
            }
            // The holder's tax code is taken straight from the result, so a null holder makes this
            // line throw.
            string intestatarioCorrente = DaoTools.GetIntestatarioCorrente(DaoTools.IntestatarioTypes.INTESTATARIO_CREDENZIALI_EFFETTIVO, utenteCorrenteMw, titolareAssistitoUser, projectId, millewin).CodiceFiscale;
            return DaoTools.GetCredenziali(projectId, intestatarioCorrente, isPinRequired, millewin);
        }
        /// <summary>
        /// Stores credentials under the same key scheme as GetCredenziali and returns the object it
        /// was given.
        /// </summary>
        public static Beans.Credenziali SetCredenziali(string projectId, string codiceFiscaleIntestatario, Beans.Credenziali credenziali, Millennium.Millewin.Contract.IMillewin millewin)
        {
            string cfAltroIntestatario = (codiceFiscaleIntestatario == millewin.User.CodiceFiscale) ? string.Empty : codiceFiscaleIntestatario;
            string tipoDatoSalvato = (string.IsNullOrEmpty(cfAltroIntestatario) ? string.Empty : cfAltroIntestatario + "_") + projectId;
            // A null credenziali clears username and password by writing empty strings. The PIN is
            // left as it was.
            string usernameInput = credenziali != null ? credenziali.Username : string.Empty;
            string passwordInput = credenziali != null ? credenziali.Password : string.Empty;
            string pincodeInput = credenziali != null ? credenziali.Pincode : string.Empty;

            millewin.SetOpzione(Beans.TipoOpzione.Amministrazione, tipoDatoSalvato+ "_uid", usernameInput);
            millewin.SetOpzione(Beans.TipoOpzione.Amministrazione, tipoDatoSalvato + "_pwd", passwordInput);
            // The PIN is written only when non-empty, so it cannot be cleared through this method.
            if (!string.IsNullOrEmpty(pincodeInput))
            {
                millewin.SetOpzione(Beans.TipoOpzione.Amministrazione, tipoDatoSalvato + "_pin", pincodeInput);
            }
            return credenziali;
        }
        /// <summary>
        /// For example username u, password p and an empty PIN is complete when isPinRequired is
        /// false and incomplete when it is true. A null credenziali throws.
        /// </summary>
        public static bool IsCredenzialiComplete(Beans.Credenziali credenziali, bool isPinRequired)
        {
            return !string.IsNullOrEmpty(credenziali.Username) && !string.IsNullOrEmpty(credenziali.Password) && (!isPinRequired || !string.IsNullOrEmpty(credenziali.Pincode));
        }
        /// <summary>
        /// Parses the prescription XML and stamps the project, sending-software data, transmission
        /// date and time, and the titolare, firmatario and intestatario blocks with their
        /// structures. The order matters only in that every write targets the root read at the
        /// start.
        /// </summary>
        public static XmlDocument GetMwPrescriptionPost(string xmlMwPrescriptionPre, Dictionary<string, QueueParameter> parametri, Beans.User titolare, Beans.User firmatario, Beans.User intestatario)
        {
            //*** GESTORI Titolare, Firmatario, Intestatario ***

            XmlDocument xdMwPieSoftinv = new XmlDocument();
            xdMwPieSoftinv.LoadXml(xmlMwPrescriptionPre);
            string rootNodeName = xdMwPieSoftinv.DocumentElement.Name;
            string progetto = QueueUtils.GetParametro(parametri, "Progetto");
            // Progetto comes from the queue parameters, not from the idProgetto the caller may
            // hold.
            xdMwPieSoftinv = Utility.Tools.SetValue(xdMwPieSoftinv, rootNodeName + "/Intestazione/Progetto", progetto);
            xdMwPieSoftinv = AddSoftwareInvianteToXdMwPrescription(xdMwPieSoftinv);
            // Date and time come from two separate clock reads, so a call made right at midnight
            // can pair one day's date with the next day's time.
            xdMwPieSoftinv = Utility.Tools.SetValue(xdMwPieSoftinv, rootNodeName + "/Intestazione/data_trasmissione", System.DateTime.Now.ToString("yyyy-MM-dd"));
            xdMwPieSoftinv = Utility.Tools.SetValue(xdMwPieSoftinv, rootNodeName + "/Intestazione/ora_trasmissione", System.DateTime.Now.ToString("HH:mm:ss"));
            string tagProfessionista = "MEDICO_TITOLARE";
            string notaProfessionista = "medico titolare del paziente";
            // The boolean result of AddProfessionistaToXdMwPrescription is ignored, so a failed
            // write only leaves a warning in the debug log.
            AddProfessionistaToXdMwPrescription(xdMwPieSoftinv, titolare, tagProfessionista, notaProfessionista);
            xdMwPieSoftinv = AddCodiceStrutturaToXdMwPrescription(xdMwPieSoftinv, parametri, tagProfessionista, "CodiceStrutturaTitolare", "DescrizioneStrutturaTitolare");
            tagProfessionista = "MEDICO_INVIANTE";
            notaProfessionista = "medico firmatario (nel caso di utenti collaboratori è il medico che appare nel timbro, negli altri casi è l'utente corrente)";
            AddProfessionistaToXdMwPrescription(xdMwPieSoftinv, firmatario, tagProfessionista, notaProfessionista);
            xdMwPieSoftinv = AddCodiceStrutturaToXdMwPrescription(xdMwPieSoftinv, parametri, tagProfessionista, "CodiceStrutturaFirmatarioPrescrizioneMw", "DescrizioneStrutturaFirmatarioPrescrizioneMw");
            tagProfessionista = "MEDICO_INTESTATARIO";
            notaProfessionista = "medico censito dalla ASL, INTESTATARIO dei lotti NRE (coincide con firmatario tranne che nel caso di sostituti ''puri'' privi di NRE propri) (NB: è calcolato al momento attuale, per i sostituti potrebbe non essere attendibile su prescrizioni dei giorni precedenti)";
            // A null intestatario skips both the doctor block and its structure, so the structure
            // parameters for the intestatario are not used.
            if (intestatario != null)
            {
                AddProfessionistaToXdMwPrescription(xdMwPieSoftinv, intestatario, tagProfessionista, notaProfessionista);
                xdMwPieSoftinv = AddCodiceStrutturaToXdMwPrescription(xdMwPieSoftinv, parametri, tagProfessionista, "CodiceStrutturaIntestatarioPrescrizioneMw", "DescrizioneStrutturaIntestatarioPrescrizioneMw");
            }
            else
            {
                ManagerProxy.getInstance().DebugMessageManager.MsgDbg(@"intestatario invio non definito", Utility.Tools.ErrorLevelTypes.WARNING, "GetMwPrescriptionPost");
            }
            return xdMwPieSoftinv;
        }
        /// <summary>
        /// Writes a doctor's identity, contract, structure and ASL data under the given header tag.
        /// It returns false only when a write throws. Writes made before the failure stay in the
        /// document. A null doctor is a no-op that returns true.
        /// </summary>
        public static bool AddProfessionistaToXdMwPrescription(XmlDocument xdMwPrescription, Beans.User professionista, string tagProfessionista, string notaProfessionista)
        {
            try
            {
                if (professionista != null)
                {
                    string rootNodeName = xdMwPrescription.DocumentElement.Name;
                    Utility.Tools.SetValue(xdMwPrescription, rootNodeName + "/Intestazione/" + tagProfessionista + "/@nota", notaProfessionista);
                    Utility.Tools.SetValue(xdMwPrescription, rootNodeName + "/Intestazione/" + tagProfessionista + "/MMG/codice_regionale_mmg", professionista.CodiceRegionale);
                    // Contratto and CodiceStrutturaSanitaria are written through ToString, unlike
                    // the string fields around them.
                    Utility.Tools.SetValue(xdMwPrescription, rootNodeName + "/Intestazione/" + tagProfessionista + "/MMG/contratto", professionista.Contratto.ToString());
                    Utility.Tools.SetValue(xdMwPrescription, rootNodeName + "/Intestazione/" + tagProfessionista + "/MMG/codice_struttura_sanitaria", professionista.CodiceStrutturaSanitaria.ToString());
                    Utility.Tools.SetValue(xdMwPrescription, rootNodeName + "/Intestazione/" + tagProfessionista + "/MMG/PERSONA/codice_fiscale", professionista.CodiceFiscale);
                    Utility.Tools.SetValue(xdMwPrescription, rootNodeName + "/Intestazione/" + tagProfessionista + "/MMG/PERSONA/cognome", professionista.Cognome);
                    Utility.Tools.SetValue(xdMwPrescription, rootNodeName + "/Intestazione/" + tagProfessionista + "/MMG/PERSONA/nome_persona", professionista.Nome);
                    Utility.Tools.SetValue(xdMwPrescription, rootNodeName + "/Intestazione/" + tagProfessionista + "/MMG/ASL_DI_CONVENZIONE/ASL/codice_asl", professionista.CodiceAsl);

                    Utility.Tools.SetValue(xdMwPrescription, rootNodeName + "/Intestazione/" + tagProfessionista + "/MMG/ASL_DI_CONVENZIONE/ASL/codice_regione", professionista.CodiceRegione);
                }
            }
            catch (Exception e3)
            {
                ManagerProxy.getInstance().DebugMessageManager.MsgDbg(@"eccezione nel recupero dati professionista: " + e3.Message, Utility.Tools.ErrorLevelTypes.WARNING, "AddProfessionistaToXdMwPrescription");
                return false;
            }

            return true;
        }
        /// <summary>
        /// Writes the structure code and description for a doctor block from two named queue
        /// parameters. Nothing is written when the code parameter is empty; when the code is
        /// present, the description is written even if empty.
        /// </summary>
        public static XmlDocument AddCodiceStrutturaToXdMwPrescription(XmlDocument xd, Dictionary<string, QueueParameter> parametri, string tagProfessionista, string nomeParametroCodice, string nomeParametroDescrizione)
        {
            string rootNodeName = xd.DocumentElement.Name;
            string codiceStuttura = QueueUtils.GetParametro(parametri, nomeParametroCodice);
            string descrizioneStruttura = QueueUtils.GetParametro(parametri, nomeParametroDescrizione);
            if (!codiceStuttura.Equals(string.Empty))
            {
                xd = Utility.Tools.SetValue(xd, rootNodeName + "/Intestazione/" + tagProfessionista + "/MMG/PERSONA/codice_struttura", codiceStuttura);
                xd = Utility.Tools.SetValue(xd, rootNodeName + "/Intestazione/" + tagProfessionista + "/MMG/PERSONA/descrizione_struttura", descrizioneStruttura);
            }
            return xd;
        }
        /// <summary>
        /// Writes a fixed product name, the product and build versions, a MAC address and the
        /// workstation id under SOFTWARE_INVIANTE. Each helper returns an empty string on failure,
        /// so this method does not fail on missing version files or network data.
        /// </summary>
        public static XmlDocument AddSoftwareInvianteToXdMwPrescription(XmlDocument xd)
        {
            string rootNodeName = xd.DocumentElement.Name;
            xd = Utility.Tools.SetValue(xd, rootNodeName + "/Intestazione/SOFTWARE_INVIANTE/nome_prodotto", "millewin");
            xd = Utility.Tools.SetValue(xd, rootNodeName + "/Intestazione/SOFTWARE_INVIANTE/versione_prodotto", GetVersionMw());
            xd = Utility.Tools.SetValue(xd, rootNodeName + "/Intestazione/SOFTWARE_INVIANTE/versione_rc", GetVersionRC());
            xd = Utility.Tools.SetValue(xd, rootNodeName + "/Intestazione/SOFTWARE_INVIANTE/mac_address", GetMacAddress());
            xd = Utility.Tools.SetValue(xd, rootNodeName + "/Intestazione/SOFTWARE_INVIANTE/postazione_mw", GetMwPcIdentifier());
            return xd;
        }
        /// <summary>
        /// String form of the method above: it parses, fills and reserialises the XML.
        /// </summary>
        public static string AddSoftwareInvianteToXdMwPrescription(string xmlMwPrescriptionString)
        {
            XmlDocument Xml = new XmlDocument();
            Xml.LoadXml(xmlMwPrescriptionString);
            return AddSoftwareInvianteToXdMwPrescription(Xml).OuterXml;
        }
        /// <summary>
        /// Maps a project id to a one-character code. The letters are assigned one by one and do
        /// not follow the names' initials, for example SISS gives R and SARDEGNA gives J. An
        /// unknown id yields an empty string and a warning.
        /// </summary>
        public static string GetShortProjectIdByProjectId(string projectId)
        {
            string shortProjectId = string.Empty;
            try
            {
                if (projectId == "PD_ULSS15")
                {
                    shortProjectId = "5";
                }
                else if (projectId == "PD_ULSS16")
                {
                    shortProjectId = "6";
                }
                else if (projectId == "APSS")
                {
                    shortProjectId = "A";
                }
                else if (projectId == "BOLZANO")
                {
                    shortProjectId = "B";
                }
                else if (projectId == "LAZIO")
                {
                    shortProjectId = "C";
                }
                else if (projectId == "DOGE")
                {
                    shortProjectId = "D";
                }
                else if (projectId == "VENETO")
                {
                    shortProjectId = "F";
                }
                else if (projectId == "FVG")
                {
                    shortProjectId = "G";
                }
                else if (projectId == "INTEROSP")
                {
                    shortProjectId = "I";
                }
                else if (projectId == "LIGURIA")
                {
                    shortProjectId = "L";
                }
                else if (projectId == "MEF")
                {
                    shortProjectId = "M";
                }
                else if (projectId == "PIEMONTE")
                {
                    shortProjectId = "P";
                }
                else if (projectId == "SOLE")
                {
                    shortProjectId = "S";
                }
                else if (projectId == "SISS")
                {
                    shortProjectId = "R";
                }
                else if (projectId == "DEMAT_PUGLIA")
                {
                    shortProjectId = "W";
                }
                else if (projectId == "TOSCANA")
                {
                    shortProjectId = "T";
                }
                else if (projectId == "UMBRIA")
                {
                    shortProjectId = "U";
                }
                else if (projectId == "VI_ULSS5")
                {
                    shortProjectId = "V";
                }
                else if (projectId == "DOGE_INSIEL")
                {
                    shortProjectId = "X";
                }
                else if (projectId == "DOGE_SIGMA")
                {
                    shortProjectId = "Y";
                }
                else if (projectId == "DOGE_SOLINFO")
                {
                    shortProjectId = "Z";
                }
                else if (projectId == "SARDEGNA")
                {
                    shortProjectId = "J";
                }
                else
                {
                    ManagerProxy.getInstance().DebugMessageManager.MsgDbg(@"projectId (" + projectId + ") non codificato", Utility.Tools.ErrorLevelTypes.WARNING, "GetShortProjectIdByProjectId");
                }


            }
            catch (Exception e)
            {
                // Any exception, which can only come from the warning call, still leaves an empty
                // result.
                shortProjectId = string.Empty;
                ManagerProxy.getInstance().DebugMessageManager.MsgDbg(@"projectId (" + projectId + ") non codificato: " + e.Message, Utility.Tools.ErrorLevelTypes.WARNING, "GetShortProjectIdByProjectId");
            }

            return shortProjectId;
        }
        /// <summary>
        /// Looks up a professional by id and caches the result in the caller's GateParameters under
        /// professionista_by_id_mw_&lt;IdEsa&gt;. The cache lasts as long as that object. A null
        /// result from the lookup is cached too, so later calls for that id also get null.
        /// </summary>
        public static Beans.User GetProfessionistaFromParamsByIdMw(Utility.GateParameters gateParameters, Millennium.Millewin.Contract.IMillewin millewin, Beans.IdMwUser idMwProfessionista)
        {
            Beans.User professionistaUser = null;
            string nomeChiaveUser = "professionista_by_id_mw_" + (idMwProfessionista != null ? idMwProfessionista.IdEsa : string.Empty);

            // A null id returns null and caches nothing.
            if (idMwProfessionista != null)
            {
                if (!gateParameters.Parameter.ContainsKey(nomeChiaveUser))
                {
                    professionistaUser = millewin.GetProfessionista(idMwProfessionista);
                    gateParameters.Parameter.Add(nomeChiaveUser, professionistaUser);
                }
                else
                {
                    professionistaUser = (Beans.User)gateParameters.Parameter[nomeChiaveUser];
                }
            }
            return professionistaUser;
        }
        /// <summary>
        /// Looks up a professional by tax code through the id cache and caches it again under
        /// professionista_by_cf_&lt;tax code&gt;, so one doctor can occupy two cache entries.
        /// </summary>
        public static Beans.User GetProfessionistaFromParamsByCf(Utility.GateParameters gateParameters, Millennium.Millewin.Contract.IMillewin millewin, string cfProfessionista)
        {
            Beans.User professionistaUser = null;
            string nomeChiaveUser = "professionista_by_cf_" + cfProfessionista;
            if (!string.IsNullOrEmpty(cfProfessionista))
            {
                if (!gateParameters.Parameter.ContainsKey(nomeChiaveUser))
                {
                    Beans.IdMwUser idMwProfessionista = millewin.GetIdMwProfessionistaByCodiceFiscale(cfProfessionista);
                    // When the tax code resolves to no id, nothing is cached, so each later call
                    // repeats the lookup.
                    if (idMwProfessionista != null)
                    {
                        professionistaUser = GetProfessionistaFromParamsByIdMw(gateParameters, millewin, idMwProfessionista);
                        gateParameters.Parameter.Add(nomeChiaveUser, professionistaUser);
                    }
                }
                else
                {
                    professionistaUser = (Beans.User)gateParameters.Parameter[nomeChiaveUser];
                }
            }
            return professionistaUser;
        }
        /// <summary>
        /// Convenience form of GetXmlInternalResponseEx with no custom parameters.
        /// </summary>
        public static string GetXmlInternalResponse(string codiceAutenticazioneDaServer, string nreDaServer, System.DateTime dateTimeOfTransaction, string printStream, string doctorSurname, string doctorName)
        {
            Dictionary<string, string> customParameters = new Dictionary<string, string>();
            return GetXmlInternalResponseEx(codiceAutenticazioneDaServer, nreDaServer, dateTimeOfTransaction, printStream, doctorSurname, doctorName, customParameters);
        }
        /// <summary>
        /// Packs the server's reply fields into the encoded queue-parameter string used internally.
        /// Custom parameters are added after the six standard ones.
        /// </summary>
        public static string GetXmlInternalResponseEx(string codiceAutenticazioneDaServer, string nreDaServer, System.DateTime dateTimeOfTransaction, string printStream, string doctorSurname, string doctorName, Dictionary<string, string> customParameters)
        {
            Dictionary<string, QueueParameter> parametri = new Dictionary<string, QueueParameter>();
            QueueUtils.AddParameter(parametri, "AuthenticationCode", codiceAutenticazioneDaServer);
            QueueUtils.AddParameter(parametri, "Nre", nreDaServer);
            // Only the date part of the transaction time is kept, as yyyy-MM-dd.
            QueueUtils.AddParameter(parametri, "DateTimeOfTransaction", dateTimeOfTransaction.ToString("yyyy-MM-dd"));
            QueueUtils.AddParameter(parametri, "PrintStream", printStream);
            QueueUtils.AddParameter(parametri, "DoctorSurname", doctorSurname);
            QueueUtils.AddParameter(parametri, "DoctorName", doctorName);
            foreach (KeyValuePair<string, string> p in customParameters)
            {
                QueueUtils.AddParameter(parametri, p.Key, p.Value);
            }
            return QueueUtils.EncodeParameters(parametri);
        }
        /// <summary>
        /// Passes straight through to the token manager, which holds tokens per name and holder tax
        /// code.
        /// </summary>
        public static void RemoveTokenFromDictionary(string tokenName, string cfIntestatario)
        {
            ManagerProxy.getInstance().TokenManager.RemoveToken(tokenName, cfIntestatario);
        }
        public static string GetVersionMwGate()
        {
            string fileVersion = string.Empty;
            try
            {
                FileVersionInfo fvi = FileVersionInfo.GetVersionInfo("mw_gate.ocx");
                fileVersion = fvi.FilePrivatePart.ToString();
            }
            catch (Exception e)
            {
                ManagerProxy.getInstance().DebugMessageManager.MsgDbg(@"recupero versione mw_gate.ocx fallito (" + e.Message + ")", Utility.Tools.ErrorLevelTypes.WARNING, "GetVersionMwGate");
            }
            return fileVersion;
        }
        public static string GetVersionRC()
        {
            string fileVersion = string.Empty;
            try
            {
                string fileBuildPart = FileVersionInfo.GetVersionInfo("mw_gate.ocx").FileBuildPart.ToString();
                string filePrivatePart = FileVersionInfo.GetVersionInfo("mw_gate.ocx").FilePrivatePart.ToString();
                if (filePrivatePart == "0")
                {
                    fileVersion = "RC" + fileBuildPart;
                }
                else
                {
                    fileVersion = "RC" + fileBuildPart + "." + filePrivatePart;
                }
            }
            catch (Exception e)
            {
                ManagerProxy.getInstance().DebugMessageManager.MsgDbg(@"recupero versione RC fallito (" + e.Message + ")", Utility.Tools.ErrorLevelTypes.WARNING, "GetVersionRC");
            }
            return fileVersion;
        }
        /// <summary>
        /// Returns the main executable's full file version string. The relative name is resolved
        /// against the current directory.
        /// </summary>
        public static string GetVersionMw()
        {
            string fileVersion = string.Empty;
            try
            {
                fileVersion = FileVersionInfo.GetVersionInfo("millewin.exe").FileVersion;
            }
            catch (Exception e)
            {
                ManagerProxy.getInstance().DebugMessageManager.MsgDbg(@"recupero versione MW fallito (" + e.Message + ")", Utility.Tools.ErrorLevelTypes.WARNING, "GetVersionMw");
            }
            return fileVersion;
        }
        public static string GetVersionMwWithRC()
        {
            string fileVersion = string.Empty;
            try
            {
                string versioneMilleWin = FileVersionInfo.GetVersionInfo("millewin.exe").FileVersion;
                string versioneRC = GetVersionRC();
                fileVersion = versioneMilleWin + " " + versioneRC;
            }
            catch (Exception e)
            {
                ManagerProxy.getInstance().DebugMessageManager.MsgDbg(@"recupero versione MW con RC fallito (" + e.Message + ")", Utility.Tools.ErrorLevelTypes.WARNING, "GetVersionMwWithRC");
            }
            return fileVersion;
        }
        /// <summary>
        /// Returns the address of the first interface that is up and has a non-empty physical
        /// address. If there is none, it returns the first interface with any physical address,
        /// whatever its state. Bytes are written as uppercase hex joined by dashes, so 00, 1A, 2B
        /// becomes 00-1A-2B.
        /// </summary>
        public static string GetMacAddress()
        {
            string macAddress = string.Empty;
            try
            {
                foreach (NetworkInterface thisNic in
                  NetworkInterface.GetAllNetworkInterfaces())
                {
                    // The string is reset for each interface, so it is non-empty after the loop
                    // only if the break was reached.
                    macAddress = string.Empty;
                    if (thisNic.OperationalStatus == OperationalStatus.Up)
                    {
                        byte[] macArray = thisNic.GetPhysicalAddress().GetAddressBytes();
                        // Interfaces with no physical address, such as loopback, are skipped
                        // without ending the search.
                        if (macArray.Length != 0)
                        {
                            for (int i = 0; i < macArray.Length; i++)
                            {
                                // Format each byte as hexadecimal, with a dash after each value except the last
                                macAddress +=
                                  macArray[i].ToString("X2");
                                if (i != macArray.Length - 1)
                                {
                                    macAddress += "-";
                                }
                            }
                            break;
                        }
                    }
                }
                // The second pass ignores the operational state, so a disconnected adapter still
                // gives a value when no adapter is up.
                if (macAddress == string.Empty)
                {
                    foreach (NetworkInterface thisNic in
                  NetworkInterface.GetAllNetworkInterfaces())
                    {
                        macAddress = string.Empty;
                        byte[] macArray = thisNic.GetPhysicalAddress().GetAddressBytes();
                        if (macArray.Length != 0)
                        {
                            for (int i = 0; i < macArray.Length; i++)
                            {
                                // Format each byte as hexadecimal, with a dash after each value except the last
                                macAddress +=
                                  macArray[i].ToString("X2");
                                if (i != macArray.Length - 1)
                                {
                                    macAddress += "-";
                                }
                            }
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                ManagerProxy.getInstance().DebugMessageManager.MsgDbg(@"recupero MAC address fallito (" + e.Message + ")", Utility.Tools.ErrorLevelTypes.WARNING, "GetMacAddress");
            }
            return macAddress;
        }
        /// <summary>
        /// Reads the workstation identifier from the OPZIONI resources. Any failure, including a
        /// value that is not a string, returns an empty string.
        /// </summary>
        public static string GetMwPcIdentifier()
        {
            string mwPcIdentifier = string.Empty;
            try
            {
                mwPcIdentifier = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForNation("OPZIONI", "mcchn_idntfctr");
            }
            catch (Exception e)
            {
                ManagerProxy.getInstance().DebugMessageManager.MsgDbg(@"recupero PC identifier fallito (" + e.Message + ")", Utility.Tools.ErrorLevelTypes.WARNING, "GetMwPcIdentifier");
            }
            return mwPcIdentifier;
        }
        /// <summary>
        /// Reads the setup and patch versions once and formats them as "Setup: S - Patch: P". A
        /// missing key or value leaves the cache empty, so the registry is read again on the next
        /// call.
        /// </summary>
        public static string GetSetupVersion()
        {
            if (setupVersion == string.Empty)
            {
                try
                {
                    using (RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Millennium-Teltaza\VERSIONI", false))
                    {
                        // A missing key returns an empty string immediately and does not update
                        // the cache.
                        if (key == null)
                        {
                            return "";
                        }
                        // A missing value makes ToString throw. The empty catch below swallows it
                        // and the empty cache is returned.
                        string PatchMW = key.GetValue("Patch_MW").ToString();
                        string SetupMW = key.GetValue("Setup_MW").ToString();
                        setupVersion = "Setup: " + SetupMW + " - Patch: " + PatchMW;
                    }
                }
                catch (Exception)
                {
                }
            }
            return setupVersion;
        }
        /// <summary>
        /// Wraps the shared transform so that input and output are saved to the debug log. Every
        /// call uses the same two file names.
        /// </summary>
        public static XmlDocument XsltTransform(XmlDocument inputXdom, string xsltRelFileName)
        {
            ManagerProxy.getInstance().DebugLogManager.Log(inputXdom, "pds_xml_input.xml");
            XmlDocument xDestinationDoc = Utility.Tools.XsltTransform(inputXdom, xsltRelFileName);
            ManagerProxy.getInstance().DebugLogManager.Log(xDestinationDoc, "pds_xml_output.xml");
            return xDestinationDoc;
        }
        /// <summary>
        /// Same as XsltTransform, but the stylesheet may use the XSLT document() function.
        /// </summary>
        public static XmlDocument XsltTransformWithEnableDocumentFunction(XmlDocument inputXdom, string xsltRelFileName)
        {
            ManagerProxy.getInstance().DebugLogManager.Log(inputXdom, "pds_xml_input.xml");
            XmlDocument xDestinationDoc = Utility.Tools.XsltTransformWithEnableDocumentFunction(inputXdom, xsltRelFileName);
            ManagerProxy.getInstance().DebugLogManager.Log(xDestinationDoc, "pds_xml_output.xml");
            return xDestinationDoc;
        }
        public static XmlDocument XsltTransformWithEnableDocumentFunction(XmlDocument inputXdom, XmlReader xslt)
        {
            ManagerProxy.getInstance().DebugLogManager.Log(inputXdom, "pds_xml_input.xml");
            XmlDocument xDestinationDoc = Utility.Tools.XsltTransformWithEnableDocumentFunction(inputXdom, xslt);
            ManagerProxy.getInstance().DebugLogManager.Log(xDestinationDoc, "pds_xml_output.xml");
            return xDestinationDoc;
        }

        /// <summary>
        /// String form of the logged transform. The optional flag enables document() in the same
        /// way.
        /// </summary>
        public static string XsltTransform(string xml, string xsltRelFileName, bool enableDocumentFunction = false)
        {
            ManagerProxy.getInstance().DebugLogManager.Log(xml, "pds_xml_input.xml");
            string xmlDestinationString = Utility.Tools.XsltTransform(xml, xsltRelFileName, enableDocumentFunction);
            ManagerProxy.getInstance().DebugLogManager.Log(xmlDestinationString, "pds_xml_output.xml");
            return xmlDestinationString;
        }

        /// <summary>
        /// Gets a SAML token for the logged-in user acting for the titolare with the given tax
        /// code. It resolves the effective credential holder for the credentials source, then
        /// delegates. Errors are reported to the optional log delegate and rethrown.
        /// </summary>
        public static SoapSecurityToken GetSamlAssertionByCF(string idRegistry, string idCredenziali, string cfTitolare, Millennium.Millewin.Contract.IMillewin millewin, SoapBaseClient.LogFunction _delegateLog = null, SoapBaseClient.LogRequestFunction _delegateLogRequest = null, SoapBaseClient.LogResponseFunction _delegateLogResponse = null)
        {
            try
            {
                // Operatore corrente
                Beans.User loggedUser = (Beans.User)millewin.User;

                // Medico titolare
                Beans.User doctorUser = millewin.GetProfessionistaByCf(cfTitolare);

                // Intestatario delle credenziali SAML
                Beans.User intestatario = GetIntestatarioCorrente(DaoTools.IntestatarioTypes.INTESTATARIO_CREDENZIALI_EFFETTIVO, loggedUser, doctorUser, idCredenziali, millewin);

                // Get SAML assertion by configuration and intestatario
                return GetSamlAssertionByIntestatarioCredenzialiSAML(idRegistry, idCredenziali, null, intestatario, doctorUser, millewin, _delegateLog, _delegateLogRequest, _delegateLogResponse);
            }
            catch (Exception ex)
            {
                if (_delegateLog != null)
                {
                    _delegateLog(MethodBase.GetCurrentMethod().Name, "Failed to request a valid token " + ex.Message, Utility.Tools.ErrorLevelTypes.WARNING);
                }
                throw ex;
            }
        }
        /// <summary>
        /// Requests a SAML assertion for the given credential holder. It loads credentials when
        /// none are passed, adds proxy settings, swaps in a pre-merger ASL code when one is
        /// configured, and picks the role by comparing the logged-in user with the patient's
        /// titolare.
        /// </summary>
        public static SoapSecurityToken GetSamlAssertionByIntestatarioCredenzialiSAML(string idRegistry, string idCredenziali, Beans.Credenziali credenzialiSAML, Beans.User intestatarioCredenzialiSAML, Beans.User titolareAssistito, Millennium.Millewin.Contract.IMillewin millewin, SoapBaseClient.LogFunction _delegateLog = null, SoapBaseClient.LogRequestFunction _delegateLogRequest = null, SoapBaseClient.LogResponseFunction _delegateLogResponse = null)
        {
            try
            {
                // Get credentials SAML if not passed
                if (credenzialiSAML == null)
                {
                    // Credentials loaded here never include a PIN, because isPinRequired is passed
                    // as false.
                    credenzialiSAML = GetCredenziali(idCredenziali, intestatarioCredenzialiSAML.CodiceFiscale, false, millewin);
                }

                // Get proxy setting
                credenzialiSAML.ProxyEnabled = millewin.GetOpzione(Beans.TipoOpzione.Preferenza, "OPZIONI\\proxydisabled") == "no";
                // The proxy is enabled only when the proxydisabled option is exactly "no". Proxy
                // server and login are copied only in that case.
                if (credenzialiSAML.ProxyEnabled)
                {
                    credenzialiSAML.ProxyServer = millewin.GetOpzione(Beans.TipoOpzione.Preferenza, "OPZIONI\\proxyserver");
                    credenzialiSAML.ProxyUsername = millewin.GetOpzione(Beans.TipoOpzione.Preferenza, "OPZIONI\\proxyusername");
                    credenzialiSAML.ProxyPassword = millewin.GetOpzione(Beans.TipoOpzione.Preferenza, "OPZIONI\\proxypassword");
                }

                // Intestatario delle credenziali SAML
                string codiceAslPreAccorpamento = millewin.GetOpzionePerAssociante(intestatarioCredenzialiSAML.CodiceFiscale, "codice_asl_pre_accorpamento");
                if (!String.IsNullOrEmpty(codiceAslPreAccorpamento))
                {
                    // This changes the CodiceAsl of the User object passed in, so the caller sees
                    // the pre-merger code after the call.
                    intestatarioCredenzialiSAML.CodiceAsl = codiceAslPreAccorpamento;
                }

                // Operatore corrente
                Beans.User loggedUser = (Beans.User)millewin.User;

                // Ruolo (C.1.1) titolare assistito, (C.1.2) sostituto operatore
                string ruolo = loggedUser.CodiceFiscale.ToLower().Trim() == titolareAssistito.CodiceFiscale.ToLower().Trim() ? "C.1.1" : "C.1.2";

                // Get SAML assertion by configuration
                return DAO_BASE.SoapConfigurationManager.GetSamlAssertion(idRegistry, ruolo, loggedUser.CodiceFiscale, credenzialiSAML, intestatarioCredenzialiSAML, _delegateLog, _delegateLogRequest, _delegateLogResponse);
            }
            catch (Exception ex)
            {
                if (_delegateLog != null)
                {
                    _delegateLog(MethodBase.GetCurrentMethod().Name, "Failed to request a valid token " + ex.Message, Utility.Tools.ErrorLevelTypes.WARNING);
                }
                throw ex;
            }
        }
    }
}
