// Stand-in for Beans, Millewin's data classes: users, ids, patients and credentials.
namespace Beans
{
    public enum TipoUtente
    {
        MEDICO,
        OPERATORE
    }

    public enum TipoOpzione
    {
        Amministrazione,
        Preferenza
    }

    public class IdMwUser
    {
        public string IdEsa { get; private set; }

        public IdMwUser(string idEsa)
        {
            IdEsa = idEsa ?? string.Empty;
        }

        public static IdMwUser GetIdMw(string idEsa)
        {
            return new IdMwUser(idEsa);
        }

        public override bool Equals(object obj)
        {
            IdMwUser other = obj as IdMwUser;
            return other != null && other.IdEsa == IdEsa;
        }

        public override int GetHashCode()
        {
            return IdEsa.GetHashCode();
        }
    }

    public class IdMwPatient
    {
        public string IdEsa { get; private set; }

        public IdMwPatient(string idEsa)
        {
            IdEsa = idEsa;
        }
    }

    public interface IUser
    {
        IdMwUser IdMw { get; }
        TipoUtente Tipo { get; }
        string CodiceFiscale { get; }
        string CodiceRegionale { get; }
        string CodiceRegione { get; }
        string CodiceAsl { get; }
        string Cognome { get; }
        string Nome { get; }
    }

    public class User : IUser
    {
        public IdMwUser IdMw { get; set; } = new IdMwUser(string.Empty);
        public TipoUtente Tipo { get; set; }
        public string CodiceFiscale { get; set; }
        public string CodiceRegionale { get; set; }
        public string CodiceRegione { get; set; }
        public string CodiceAsl { get; set; }
        public string Cognome { get; set; }
        public string Nome { get; set; }
        public bool IsSostitutoCensitoAsl { get; set; }
        public bool SonoOspite { get; set; }
        public int Contratto { get; set; }
        public int CodiceStrutturaSanitaria { get; set; }
    }

    public class Paziente
    {
        public string CodiceFiscale { get; set; }
    }

    public class Credenziali
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public string Pincode { get; set; }
        public bool ProxyEnabled { get; set; }
        public string ProxyServer { get; set; }
        public string ProxyUsername { get; set; }
        public string ProxyPassword { get; set; }
    }
}
