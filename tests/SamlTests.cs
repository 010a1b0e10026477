/*
 * Tests SAML token retrieval, password change and certificate lookup against a SignOnServer.
 * Before each test the constructor copies the test certificate to SOGEI\cert.cer, writes the
 * project's _aut.tmp file, sets the project registry values and stored credentials, and removes
 * any cached tokens. Token wraps the main lookup and appends each request and response text to
 * scambi, which the tests read by position. Dispose stops the server and deletes the copied
 * certificate before the base class wipes the registry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using Beans;
using DAO.Sylenor;
using SignOnService;
using Utility.SoapClient;
using Xunit;

namespace DAO_BASE.Tests
{
    // Each test starts the sign-in service stand-in on a free loopback port and points mw_gate\ABRUZZO at it.
    public class SamlTests : TestBase
    {
        /// <summary>
        /// Used both as the registry subkey suffix under mw_gate and as the folder name under PDS.
        /// </summary>
        private const string Progetto = "ABRUZZO";
        private static readonly string Base = AppDomain.CurrentDomain.BaseDirectory;
        private readonly SignOnServer server;
        private readonly string url;
        /// <summary>
        /// Loaded from the data folder so tests can compare its serial number and thumbprint with
        /// what the code under test loads from SOGEI.
        /// </summary>
        private readonly X509Certificate2 certificato = new X509Certificate2(Path.Combine(Base, "data", "cert.cer"));
        /// <summary>
        /// Filled by the request and response callbacks in call order: a request is followed by its
        /// response.
        /// </summary>
        private readonly List<string> scambi = new List<string>();

        public SamlTests()
        {
            // Binding to port 0 lets the operating system choose a free port. The listener is
            // stopped as soon as the port is read, so SignOnServer can bind the same port.
            TcpListener libero = new TcpListener(IPAddress.Loopback, 0);
            libero.Start();
            url = "http://127.0.0.1:" + ((IPEndPoint)libero.LocalEndpoint).Port + "/";
            libero.Stop();
            server = new SignOnServer(url);

            // Overwrite is true, so a copy left by a test that ended before Dispose does not make
            // File.Copy throw.
            File.Copy(Path.Combine(Base, "data", "cert.cer"), Path.Combine(Base, @"SOGEI\cert.cer"), true);
            Directory.CreateDirectory(Path.Combine(Base, @"PDS\" + Progetto));
            // With this content GetX509Certificate is expected to return null; the certificate
            // test replaces it with a real serial number.
            File.WriteAllText(Path.Combine(Base, @"PDS\" + Progetto, "_aut.tmp"), "00");
            SetRegistry(@"mw_gate\" + Progetto, "use_saml_auth", "1");
            SetRegistry(@"mw_gate\" + Progetto, "url", url);
            SetRegistry(@"mw_gate\" + Progetto, "ntp_url", url);
            DaoTools.SetCredenziali(Progetto, titolare.CodiceFiscale, new Credenziali { Username = "rossi", Password = "segreta" }, millewin);
            // A token cached under either name by an earlier test would be returned without
            // contacting the server, and scambi would stay empty.
            DaoTools.RemoveTokenFromDictionary("secToken_ABRUZZO_C.1.1", titolare.CodiceFiscale);
            DaoTools.RemoveTokenFromDictionary("secToken_ABRUZZO_C.1.2", titolare.CodiceFiscale);
        }

        /// <summary>
        /// The server is stopped and the certificate removed first; base.Dispose then deletes the
        /// registry tree.
        /// </summary>
        public override void Dispose()
        {
            server.Dispose();
            File.Delete(Path.Combine(Base, @"SOGEI\cert.cer"));
            base.Dispose();
        }

        private SoapSecurityToken Token()
        {
            // Both callbacks ignore their first argument and store the text, so a call that
            // reaches the server adds exactly two entries.
            return DaoTools.GetSamlAssertionByCF(Progetto, Progetto, titolare.CodiceFiscale, millewin, null, (f, richiesta) => scambi.Add(richiesta), (f, risposta) => scambi.Add(risposta));
        }

        [Fact]
        public void SamlToken_FromTheSignInServiceCachedUntilRemoved()
        {
            SoapSecurityToken token = Token();

            Assert.Equal("C.1.1", token.RequestContext);
            Assert.Contains("<saml:Issuer>" + titolare.CodiceFiscale + "</saml:Issuer>", token.Assertion);
            // The default validity is expected to be about 240 minutes; the one-minute margin
            // either side covers the time between the call and the assertion.
            Assert.InRange(token.Expires, DateTime.Now.AddMinutes(239), DateTime.Now.AddMinutes(241));
            Assert.Contains("<wsse:Username>rossi</wsse:Username>", scambi[0]);
            // The request carries the username, and the test checks only that the clear password
            // text does not appear in it.
            Assert.DoesNotContain("segreta", scambi[0]);
            Assert.Equal(2, scambi.Count);

            // A second call returns the very same cached object; once it is removed from the
            // dictionary, a new token is fetched.
            Assert.Same(token, Token());
            DaoTools.RemoveTokenFromDictionary("secToken_ABRUZZO_C.1.1", titolare.CodiceFiscale);
            Assert.NotSame(token, Token());
        }

        [Fact]
        public void SamlToken_ForASubstituteWithThePreMergerAsl()
        {
            // With the substitute logged in, the assertion's NameID carries the substitute's
            // fiscal code. The option set for the holder is expected to overwrite
            // titolare.CodiceAsl with "105", and the request context becomes C.1.2.
            millewin.User = sostituto;
            millewin.SetOpzionePerAssociante(titolare.CodiceFiscale, "codice_asl_pre_accorpamento", "105");

            SoapSecurityToken token = DaoTools.GetSamlAssertionByIntestatarioCredenzialiSAML(Progetto, Progetto, new Credenziali { Username = "bianchi", Password = "pwd" }, titolare, titolare, millewin);

            Assert.Equal("C.1.2", token.RequestContext);
            Assert.Contains(">" + sostituto.CodiceFiscale + "</saml:NameID>", token.Assertion);
            Assert.Equal("105", titolare.CodiceAsl);
        }

        [Fact]
        public void SamlToken_NullWithoutSamlAuthAndErrorsFromServiceAndCertificate()
        {
            // With use_saml_auth at 0 the lookup returns null instead of throwing.
            SetRegistry(@"mw_gate\" + Progetto, "use_saml_auth", "0");
            Assert.Null(Token());

            SetRegistry(@"mw_gate\" + Progetto, "use_saml_auth", "1");
            DaoTools.SetCredenziali(Progetto, titolare.CodiceFiscale, new Credenziali { Username = "rossi", Password = "" }, millewin);
            Assert.Equal("Password vuota", Assert.Throws<Exception>(() => Token()).Message);

            // Order matters: a cert_file naming a missing file gives the "certificato non trovato"
            // message. Deleting SOGEI\cert.cer as well, with cert_file still set, gives an error
            // starting with AUTENTICAZIONE FALLITA.
            SetRegistry(@"mw_gate\" + Progetto, "cert_file", @"SOGEI\altro.cer");
            Assert.Contains(@"certificato non trovato (""SOGEI\altro.cer"")", Assert.Throws<Exception>(() => Token()).Message);
            File.Delete(Path.Combine(Base, @"SOGEI\cert.cer"));
            Assert.StartsWith("AUTENTICAZIONE FALLITA", Assert.Throws<Exception>(() => Token()).Message);
        }

        [Fact]
        public void SamlConfiguration_TestValuesContextAndValidity()
        {
            SetRegistry(@"mw_gate\" + Progetto, "test_audiencerestriction", "http://prova");
            SetRegistry(@"mw_gate\" + Progetto, "request_context", "C.9");
            SetRegistry(@"mw_gate\" + Progetto, "auth_valid_min", "30");
            RegValuesForGetSamlAssertion valori = SoapConfigurationManager.LoadConfigurationForGetSamlAssertion(Progetto, "050", "112");
            // use_test_values is not set yet, so TestAudienceRestriction and RequestContext stay
            // null even though their registry values exist, while auth_valid_min is read as 30.
            Assert.Equal((url, "https://access.bit4id.org:8006/ws", true, 30, null, null), (valori.Url, valori.SecurityUrl, valori.UseSAMLAuth, valori.AuthenticationValidMinutes, valori.TestAudienceRestriction, valori.RequestContext));
            Assert.Equal(certificato.SerialNumber, valori.CertificateToEncryptPassword.SerialNumber);

            // Once use_test_values is 1, the configured context and audience appear in the token
            // and its validity drops to about 30 minutes.
            SetRegistry(@"mw_gate\" + Progetto, "use_test_values", "1");
            SoapSecurityToken token = Token();
            Assert.Equal("C.9", token.RequestContext);
            Assert.Contains("<saml:Audience>http://prova</saml:Audience>", token.Assertion);
            Assert.InRange(token.Expires, DateTime.Now.AddMinutes(29), DateTime.Now.AddMinutes(31));
            Assert.Equal(url, SoapConfigurationManager.ReadSyncServer(Progetto, "050"));

            SetRegistry(@"mw_gate\" + Progetto, "auth_valid_min", "trenta");
            // A non-numeric auth_valid_min makes the loader throw FormatException.
            Assert.Throws<FormatException>(() => SoapConfigurationManager.LoadConfigurationForGetSamlAssertion(Progetto, "050", "112"));
        }

        [Fact]
        public void PasswordChange_ReachesTheServiceAtThePasswordRenewUrl()
        {
            SetRegistry(@"mw_gate\" + Progetto, "password_renew_url", url);
            // The url argument points at port 1, yet the exchange reaches the service, which shows
            // that password_renew_url takes precedence over that argument.
            SoapConfigurationManager.UpdatePassword(Progetto, "http://localhost:1/", null, "rossi", "vecchia", "nuova", "050", "112", null, null, null, null, (f, richiesta) => scambi.Add(richiesta), (f, risposta) => scambi.Add(risposta));

            Assert.Contains("<ChangePassword>", scambi[0]);
            Assert.Contains("<Esito>OK</Esito>", scambi[1]);
            Assert.Equal(url, SoapConfigurationManager.LoadConfigurationForUpdatePassword(Progetto, "050", "112"));

            // Each empty argument is rejected with its own message; these calls pass no callbacks.
            Assert.Equal("Utente Vuoto!", Assert.Throws<Exception>(() => SoapConfigurationManager.UpdatePassword(Progetto, url, null, "", "a", "b", "050", "112", null, null, null)).Message);
            Assert.Equal("Vecchia Password Vuota!", Assert.Throws<Exception>(() => SoapConfigurationManager.UpdatePassword(Progetto, url, null, "u", "", "b", "050", "112", null, null, null)).Message);
            Assert.Equal("Nuova Password Vuota!", Assert.Throws<Exception>(() => SoapConfigurationManager.UpdatePassword(Progetto, url, null, "u", "a", null, "050", "112", null, null, null)).Message);
        }

        [Fact]
        public void Certificates_FromTheProgramFolderAndFromTheUserStoreBySerial()
        {
            var certManager = ManagerProxy.getInstance().CertManager;
            // The certificate is read from the program folder by relative path, and a missing file
            // gives null.
            Assert.Equal(certificato.Thumbprint, certManager.getResourceForNation(@"SOGEI\cert.cer").Thumbprint);
            Assert.Null(certManager.getResourceForRegion(@"SOGEI\assente.cer", "050"));
            Assert.Null(SoapConfigurationManager.GetX509Certificate(Progetto));

            // Adding the certificate to CurrentUser\My and writing its serial to _aut.tmp lets
            // GetX509Certificate find it, and the request then includes a BinarySecurityToken. The
            // finally block removes it so the user store is left unchanged.
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            store.Add(certificato);
            try
            {
                File.WriteAllText(Path.Combine(Base, @"PDS\" + Progetto, "_aut.tmp"), certificato.SerialNumber);
                Assert.Equal(certificato.Thumbprint, SoapConfigurationManager.GetX509Certificate(Progetto).Thumbprint);
                Token();
                Assert.Contains("<wsse:BinarySecurityToken", scambi[0]);
            }
            finally
            {
                store.Remove(certificato);
                store.Close();
            }
        }

        [Fact]
        public void TokenCache_KeptPerNameAndFiscalCodeUntilExpiry()
        {
            // Tokens are keyed by name and fiscal code together, and a token that has already
            // expired is read back as null.
            var tokens = ManagerProxy.getInstance().TokenManager;
            tokens.PutToken("t1", "nome", "CF1", DateTime.Now.AddMinutes(5));
            Assert.Equal("t1", tokens.GetToken<string>("nome", "CF1"));
            Assert.Null(tokens.GetToken<string>("nome", "CF2"));
            Assert.True(tokens.RemoveToken("nome", "CF1"));
            Assert.Null(tokens.GetToken<string>("nome", "CF1"));
            tokens.PutToken("t2", "nome", "CF1", DateTime.Now.AddSeconds(-1));
            Assert.Null(tokens.GetToken<string>("nome", "CF1"));
        }
    }
}
