// Plain stand-in for the host program Millewin: an IMillewin kept in memory. It answers only from what its
// caller puts in: the logged-in user, the professionals, the patients (record, export XML, attributes), the
// prescriptions' export XML and the options.
using System.Collections.Generic;
using System.Linq;
using Beans;

namespace Millennium.Millewin.Contract
{
    public class MemoryMillewin : IMillewin
    {
        private readonly List<User> professionisti = new List<User>();
        private readonly Dictionary<string, Paziente> pazienti = new Dictionary<string, Paziente>();
        private readonly Dictionary<string, string> anagrafiche = new Dictionary<string, string>();
        private readonly Dictionary<string, Dictionary<string, string>> attributi = new Dictionary<string, Dictionary<string, string>>();
        private readonly Dictionary<string, string> impegnative = new Dictionary<string, string>();
        private readonly Dictionary<string, string> opzioni = new Dictionary<string, string>();
        private string idPazienteSelezionato;

        public IUser User { get; set; }

        public void AddProfessionista(User professionista)
        {
            professionisti.Add(professionista);
        }

        public void AddPaziente(string idPaziente, Paziente paziente, string xmlAnagrafica, Dictionary<string, string> attributiPaziente = null)
        {
            pazienti[idPaziente] = paziente;
            anagrafiche[idPaziente] = xmlAnagrafica;
            attributi[idPaziente] = attributiPaziente ?? new Dictionary<string, string>();
        }

        public void AddImpegnativa(string idPaziente, string idImpegnativa, string xmlPublImpegnativa)
        {
            impegnative[idPaziente + "|" + idImpegnativa] = xmlPublImpegnativa;
        }

        public void SetOpzionePerAssociante(string codiceFiscale, string nome, string valore)
        {
            opzioni["associante|" + codiceFiscale + "|" + nome] = valore;
        }

        public User GetProfessionista(IdMwUser idMw)
        {
            return professionisti.FirstOrDefault(p => p.IdMw.Equals(idMw));
        }

        public User GetProfessionistaByCf(string codiceFiscale)
        {
            return professionisti.FirstOrDefault(p => p.CodiceFiscale == codiceFiscale);
        }

        public IdMwUser GetIdMwProfessionistaByCodiceFiscale(string codiceFiscale)
        {
            User professionista = GetProfessionistaByCf(codiceFiscale);
            return professionista != null ? professionista.IdMw : null;
        }

        public Paziente GetPaziente(string idPaziente)
        {
            return pazienti.TryGetValue(idPaziente, out Paziente paziente) ? paziente : null;
        }

        public string GeneraXmlAnagraficaString(string idPaziente)
        {
            return anagrafiche.TryGetValue(idPaziente, out string xml) ? xml : "<MW_PUBL_PAZIENTE />";
        }

        public string GeneraPublImpegnativaString(string idPaziente, string idImpegnativa)
        {
            return impegnative.TryGetValue(idPaziente + "|" + idImpegnativa, out string xml) ? xml : "<MW_PUBL_IMPEGNATIVA />";
        }

        public string GetOpzione(TipoOpzione tipo, string nome)
        {
            return opzioni.TryGetValue(tipo + "|" + nome, out string valore) ? valore : string.Empty;
        }

        public void SetOpzione(TipoOpzione tipo, string nome, string valore)
        {
            opzioni[tipo + "|" + nome] = valore;
        }

        public string GetOpzionePerAssociante(string codiceFiscale, string nome)
        {
            return opzioni.TryGetValue("associante|" + codiceFiscale + "|" + nome, out string valore) ? valore : string.Empty;
        }

        public void SelectSingleLight(IdMwPatient idPaziente)
        {
            idPazienteSelezionato = idPaziente.IdEsa;
        }

        public string LeggiAttributo(string nome)
        {
            if (idPazienteSelezionato != null && attributi.TryGetValue(idPazienteSelezionato, out Dictionary<string, string> attributiPaziente) && attributiPaziente.TryGetValue(nome, out string valore))
            {
                return valore;
            }
            return string.Empty;
        }
    }
}
