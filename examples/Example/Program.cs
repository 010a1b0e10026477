// The host's part: a doctor and a patient in the Millewin stand-in, the prescription export read from the file
// named on the command line, then the Veneto CDA and its IHE XDS metadata.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Beans;
using DAO.Sylenor;
using Millennium.Millewin.Contract;
using Millennium.Queue.Consumer;

namespace Example
{
    public static class Program
    {
        /// <summary>
        /// Main returns 1 when no file path is given and 0 after printing both outputs. Errors from
        /// reading the file or from the node lookups are not caught here.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("uso: Example.exe <prescrizione.xml> [progetto metadati, default DOGE]");
                return 1;
            }
            // The second argument picks only the project for the IHE metadata, and without it
            // "DOGE" is used. The CDA project stays fixed at "VENETO" for both the parameters and
            // GetCdaVeneto.
            string progetto = args.Length > 1 ? args[1] : "DOGE";

            string prescrizione = File.ReadAllText(args[0]);
            XmlDocument xd = new XmlDocument();
            xd.LoadXml(prescrizione);
            XmlNode paziente = xd.SelectSingleNode("/*/Elenco_pazienti/PAZIENTE");
            string idPaziente = paziente.SelectSingleNode("id_paziente_mw").InnerText;
            string idImpegnativa = xd.SelectSingleNode("/*/Elenco_impegnative/IMPEGNATIVA/id_impegnativa_mw").InnerText;

            // Only the doctor's id comes from the file, taken from the prescription's signing
            // doctor. The other identity fields are literals fixed in the code.
            User medico = new User
            {
                IdMw = new IdMwUser(xd.SelectSingleNode("/*/Elenco_impegnative/IMPEGNATIVA/id_medico_firmatario_impegnativa_mw").InnerText),
                Tipo = TipoUtente.MEDICO,
                CodiceFiscale = "RSSMRA60A01H501U",
                CodiceRegionale = "0123456",
                CodiceRegione = "050",
                CodiceAsl = "116",
                Cognome = "Rossi",
                Nome = "Mario"
            };
            MemoryMillewin millewin = new MemoryMillewin { User = medico };
            millewin.AddProfessionista(medico);
            // The patient is stored with its fiscal code and with its own XML node, copied from
            // the file and wrapped in MW_PUBL_PAZIENTE and Elenco_pazienti elements.
            millewin.AddPaziente(idPaziente, new Paziente { CodiceFiscale = paziente.SelectSingleNode("codice_fiscale").InnerText },
                "<MW_PUBL_PAZIENTE><Elenco_pazienti>" + paziente.OuterXml + "</Elenco_pazienti></MW_PUBL_PAZIENTE>");
            // The whole prescription text is stored under the same patient and prescription ids
            // that go into the queue parameters below.
            millewin.AddImpegnativa(idPaziente, idImpegnativa, prescrizione);
            // The global is set before the DAO calls, so any code that reads Globals.Millewin sees
            // the same filled instance that is also passed in directly.
            Globals.Millewin = millewin;

            Dictionary<string, QueueParameter> parametri = new Dictionary<string, QueueParameter>();
            QueueUtils.AddParameter(parametri, "Servizio", "SATPE");
            QueueUtils.AddParameter(parametri, "Progetto", "VENETO");
            QueueUtils.AddParameter(parametri, "IdAssistitoMw", idPaziente);
            QueueUtils.AddParameter(parametri, "IdImpegnativaMw", idImpegnativa);
            QueueUtils.AddParameter(parametri, "InviaRicetteATestoLibero", "false");
            QueueUtils.AddParameter(parametri, "Nre", "050A01234567890");

            // The CDA must be built first, because its text is an input to the metadata call
            // below.
            string cda = DaoTools.GetCdaVeneto(parametri, "VENETO", millewin);
            Console.WriteLine(cda);
            Console.WriteLine();
            // The metadata call reuses the patient id, the doctor's id and the "SATPE" service
            // also set in the parameters, so both outputs describe the same document.
            Console.WriteLine(DaoTools.GetMetadatiIHE(idPaziente, medico.IdMw, progetto, "SATPE", cda, DaoTools.DocumentTypes.CDA, millewin));
            return 0;
        }
    }
}
