/*
 * Tests how DaoTools.GetIntestatarioCorrente chooses the doctor a send goes out under, from the
 * holder kind, the operating user, the patient's doctor and the project. It also tests how
 * credentials are kept as administration options of the millewin fake. Each test changes one
 * condition, such as an option, a credential set or a flag, and checks by reference which TestBase
 * doctor comes back.
 */
using Beans;
using DAO.Sylenor;
using Xunit;

namespace DAO_BASE.Tests
{
    public class HolderAndCredentialsTests : TestBase
    {
        private const string Progetto = "ABRUZZO";

        [Fact]
        public void InvioFromPds_TheDoctorSendsForHimselfTheSubstituteForThePatientsDoctor()
        {
            // For sends from the PDS the result is the doctor passed third, whichever of the two
            // operates.
            Assert.Same(titolare, DaoTools.GetIntestatarioCorrente(DaoTools.IntestatarioTypes.INTESTATARIO_INVIO_FROM_PDS, titolare, titolare, string.Empty, millewin));
            Assert.Same(titolare, DaoTools.GetIntestatarioCorrente(DaoTools.IntestatarioTypes.INTESTATARIO_INVIO_FROM_PDS, sostituto, titolare, string.Empty, millewin));

            // Once ho_miei_nre is true for the substitute, he is the holder of his own sends.
            millewin.SetOpzionePerAssociante(sostituto.CodiceFiscale, "ho_miei_nre", "true");
            Assert.Same(sostituto, DaoTools.GetIntestatarioCorrente(DaoTools.IntestatarioTypes.INTESTATARIO_INVIO_FROM_PDS, sostituto, titolare, string.Empty, millewin));
        }

        [Fact]
        public void CredenzialiEffettivo_TheSubstituteWithCompleteCredentials()
        {
            // With no ABRUZZO credentials stored for the substitute, the holder is returned.
            Assert.Same(titolare, DaoTools.GetIntestatarioCorrente(DaoTools.IntestatarioTypes.INTESTATARIO_CREDENZIALI_EFFETTIVO, sostituto, titolare, Progetto, millewin));

            DaoTools.SetCredenziali(Progetto, sostituto.CodiceFiscale, new Credenziali { Username = "bianchi", Password = "segreta" }, millewin);
            Assert.Same(sostituto, DaoTools.GetIntestatarioCorrente(DaoTools.IntestatarioTypes.INTESTATARIO_CREDENZIALI_EFFETTIVO, sostituto, titolare, Progetto, millewin));
            // The stored set has no pin, so a required pin sends it back to the holder. With an
            // empty project the result is null, not the holder.
            Assert.Same(titolare, DaoTools.GetIntestatarioCorrente(DaoTools.IntestatarioTypes.INTESTATARIO_CREDENZIALI_EFFETTIVO, sostituto, titolare, Progetto, millewin, isPinRequired: true));
            Assert.Null(DaoTools.GetIntestatarioCorrente(DaoTools.IntestatarioTypes.INTESTATARIO_CREDENZIALI_EFFETTIVO, sostituto, titolare, string.Empty, millewin));
        }

        [Fact]
        public void CredenzialiPotenziale_TheSubstituteCensitoDallaAsl()
        {
            Assert.Same(titolare, DaoTools.GetIntestatarioCorrente(DaoTools.IntestatarioTypes.INTESTATARIO_CREDENZIALI_POTENZIALE, sostituto, titolare, string.Empty, millewin));
            sostituto.IsSostitutoCensitoAsl = true;
            Assert.Same(sostituto, DaoTools.GetIntestatarioCorrente(DaoTools.IntestatarioTypes.INTESTATARIO_CREDENZIALI_POTENZIALE, sostituto, titolare, string.Empty, millewin));
        }

        [Fact]
        public void GuestDoctor_GivesThePatientsReferenceDoctor()
        {
            User ospite = new User { IdMw = new IdMwUser("00000000000000000000C3"), Tipo = TipoUtente.MEDICO, CodiceFiscale = "VRDGNN80C03L219Y", SonoOspite = true };
            millewin.AddProfessionista(ospite);
            // The patient's extra fields name the holder as id_titolare_riferimento, and the
            // patient id is passed as the last argument below.
            millewin.AddPaziente("00000000000000000000P1", new Paziente(), "<MW_PUBL_PAZIENTE />", new System.Collections.Generic.Dictionary<string, string> { { "id_titolare_riferimento", titolare.IdMw.IdEsa } });

            Assert.Same(titolare, DaoTools.GetIntestatarioCorrente(DaoTools.IntestatarioTypes.INTESTATARIO_CREDENZIALI_POTENZIALE, sostituto, ospite, string.Empty, millewin, false, "00000000000000000000P1"));
        }

        [Fact]
        public void OperatorWithoutPatientsDoctor_FallsBackToTheMasterDoctor()
        {
            // The operating user is the substitute and the master option names the holder, so an
            // empty User as the patient's doctor resolves to that master.
            millewin.User = sostituto;
            millewin.SetOpzione(TipoOpzione.Amministrazione, "userid_titolare_master", titolare.IdMw.IdEsa);

            Assert.Same(titolare, DaoTools.GetIntestatarioCorrente(DaoTools.IntestatarioTypes.INTESTATARIO_CREDENZIALI_POTENZIALE, sostituto, new User(), string.Empty, millewin));
        }

        [Fact]
        public void UnhandledHolderType_GivesNull()
        {
            // INTESTATARIO_FIRMA gives null even with both doctors and a project given.
            Assert.Null(DaoTools.GetIntestatarioCorrente(DaoTools.IntestatarioTypes.INTESTATARIO_FIRMA, titolare, titolare, Progetto, millewin));
        }

        [Fact]
        public void Credentials_KeptAsAdministrationOptionsOfTheProject()
        {
            // The username must land under ABRUZZO_uid, with no fiscal code in front.
            DaoTools.SetCredenziali(Progetto, titolare.CodiceFiscale, new Credenziali { Username = "rossi", Password = "pwd", Pincode = "1234" }, millewin);

            Assert.Equal("rossi", millewin.GetOpzione(TipoOpzione.Amministrazione, "ABRUZZO_uid"));
            Credenziali lette = DaoTools.GetCredenziali(Progetto, titolare.CodiceFiscale, true, millewin);
            Assert.Equal(new[] { "rossi", "pwd", "1234" }, new[] { lette.Username, lette.Password, lette.Pincode });
            // Reading with false leaves Pincode null although one is stored.
            Assert.Null(DaoTools.GetCredenziali(Progetto, titolare.CodiceFiscale, false, millewin).Pincode);
        }

        [Fact]
        public void AnotherDoctorsCredentials_AreKeptUnderHisFiscalCode()
        {
            DaoTools.SetCredenziali(Progetto, sostituto.CodiceFiscale, new Credenziali { Username = "bianchi", Password = "pwd" }, millewin);

            // Another doctor's username sits under his fiscal code plus _ABRUZZO_uid, so the
            // holder's own read returns an empty username.
            Assert.Equal("bianchi", millewin.GetOpzione(TipoOpzione.Amministrazione, sostituto.CodiceFiscale + "_ABRUZZO_uid"));
            Assert.Equal(string.Empty, DaoTools.GetCredenziali(Progetto, titolare.CodiceFiscale, false, millewin).Username);
            Assert.Equal("bianchi", DaoTools.GetCredenziali(Progetto, sostituto, titolare.IdMw, false, millewin).Username);
        }

        [Fact]
        public void CredentialsAreComplete_WithUserPasswordAndThePinWhenRequired()
        {
            Credenziali senzaPin = new Credenziali { Username = "u", Password = "p" };
            // A pin counts only when the flag asks for one, and a username without a password is
            // not complete.
            Assert.True(DaoTools.IsCredenzialiComplete(senzaPin, false));
            Assert.False(DaoTools.IsCredenzialiComplete(senzaPin, true));
            Assert.True(DaoTools.IsCredenzialiComplete(new Credenziali { Username = "u", Password = "p", Pincode = "1" }, true));
            Assert.False(DaoTools.IsCredenzialiComplete(new Credenziali { Username = "u" }, false));
        }
    }
}
