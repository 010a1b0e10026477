/*
 * Obtains and caches SAML security tokens and changes the password behind them, using settings
 * read per project, region and Asl from the properties resource "mw_gate\" plus the project id.
 * GetSamlAssertion loads settings through LoadConfigurationForGetSamlAssertion and returns null if
 * SAML auth is off. Otherwise it reads a time-source URL with ReadSyncServer and reuses a cached
 * token while it is still valid; if there is none, it loads the signing certificate with
 * GetX509Certificate, builds the request data and calls SamlClient. UpdatePassword follows a
 * similar path through LoadConfigurationForUpdatePassword. Failures are logged through an optional
 * delegate and rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

using Utility;
using static Utility.Tools;
using System.Security.Cryptography.X509Certificates;
using System.IO;

using DAO.Sylenor;
using Utility.SoapClient;

namespace DAO_BASE
{
    public class SoapConfigurationManager
    {        
        public const string SOAP_ACTION_INVIA_DEMAT = "DEMAT_INVIA";
        public const string SOAP_ACTION_ANNULLA_DEMAT = "DEMAT_CANCELLA";
        public const string SOAP_ACTION_VISUALIZZA_DEMAT = "DEMAT_VISALIZZA_PRESCRITTO";

        /// <summary>
        /// Action names handed to SamlClient by GetSamlAssertion and UpdatePassword respectively.
        /// </summary>
        public const string SOAP_ACTION_GET_ASSERTION = "SAML_ASSERTION";
        public const string SOAP_ACTION_UPDATE_PASSWORD = "SAML_UPDATEPWD";

        /// <summary>
        /// A null delegate simply skips logging, which is why every public method here can take the
        /// delegate as an optional argument.
        /// </summary>
        private static void Log(string function, string message, ErrorLevelTypes Level, SoapBaseClient.LogFunction _delegate_log)
        {
            if (_delegate_log != null)
                _delegate_log(function, message, Level);
        }

        /// <summary>
        /// Returns a SAML token for the credentials' holder acting for cfUtenteCorrente, or null
        /// when use_saml_auth is not configured as "1". intestatarioCredenzialiSAML is read at
        /// once, so it must not be null; credentialWithProxy is only read on the SAML path.
        /// </summary>
        public static SoapSecurityToken GetSamlAssertion(string projectId, string requestContext, string cfUtenteCorrente, Beans.Credenziali credentialWithProxy, Beans.User intestatarioCredenzialiSAML, SoapBaseClient.LogFunction _delegateLog = null, SoapBaseClient.LogRequestFunction _delegateLogRequest = null, SoapBaseClient.LogResponseFunction _delegateLogResponse = null)
        {
            SoapSecurityToken ssToken = null;

            try
            {
                Log(MethodBase.GetCurrentMethod().Name, "CF utente mw loggato: " + cfUtenteCorrente, ErrorLevelTypes.Info, _delegateLog);
                Log(MethodBase.GetCurrentMethod().Name, "CF intestatario credenziali: " + intestatarioCredenzialiSAML.CodiceFiscale, ErrorLevelTypes.Info, _delegateLog);

                // Settings are looked up by the holder's region and Asl, not the current user's.
                // This call throws if the password-encryption certificate cannot be found, which
                // ends the method before any token work.
                RegValuesForGetSamlAssertion registry = LoadConfigurationForGetSamlAssertion(projectId, intestatarioCredenzialiSAML.CodiceRegione, intestatarioCredenzialiSAML.CodiceAsl, _delegateLog);

                // A configured request_context is loaded only when use_test_values is "1", and it
                // replaces the caller's value. The resulting context also forms part of the cache
                // key, so changing it changes which cached token is found.
                if (!string.IsNullOrEmpty(registry.RequestContext))
                    requestContext = registry.RequestContext;

                if (registry.UseSAMLAuth)
                {
                    // ReadSyncServer returns null when ntp_url is unset or empty; the same value
                    // goes both to time_sync2 here and to the SamlClient call below.
                    string strTSAUrl = ReadSyncServer(projectId, intestatarioCredenzialiSAML.CodiceRegione);
                    // Token validity is judged against the time returned by time_sync2 rather than
                    // against DateTime.Now directly.
                    DateTime NowTS = SoapBaseClient.time_sync2(strTSAUrl);

                    // Example: project "P1" and context "C" give the key "secToken_P1_C"; the
                    // token manager is also given the holder's CodiceFiscale.
                    string cacheKey = "secToken_" + projectId + "_" + requestContext;
                    ssToken = DAO.Sylenor.ManagerProxy.getInstance().TokenManager.GetToken<SoapSecurityToken>(cacheKey, intestatarioCredenzialiSAML.CodiceFiscale);

                    // A cached token is reused only if isValid accepts this request context at
                    // NowTS; otherwise a new assertion is requested and stored under the same key.
                    if (ssToken != null && ssToken.isValid(requestContext, NowTS))
                        return ssToken;
                    
                    // May prompt the user through a certificate-selection GUI when no serial
                    // number has yet been saved for the project.
                    X509Certificate2 certificatoFirma = GetX509Certificate(projectId, _delegateLog);

                    AuthenticationData userAuthDataToPost = new AuthenticationData();

                    // The nonce is the current local tick count, written as a decimal string.
                    userAuthDataToPost.Nonce = DateTime.Now.Ticks.ToString();
                    userAuthDataToPost.RequestContext = requestContext;

                    // Issuer is the credentials' holder and Subject is the logged-in user, so the
                    // two differ whenever cfUtenteCorrente is not the holder's CodiceFiscale.
                    userAuthDataToPost.SPProvidedID = intestatarioCredenzialiSAML.IdMw.IdEsa;
                    userAuthDataToPost.Issuer = intestatarioCredenzialiSAML.CodiceFiscale;
                    userAuthDataToPost.Subject = cfUtenteCorrente;

                    userAuthDataToPost.ApplicationId = registry.ApplicationId;
                    // Each of the following fields has a built-in default that a non-empty
                    // configured value replaces; the audience override comes only from test
                    // values.
                    userAuthDataToPost.AudienceRestriction = "http://X-ServiceProvider";

                    if (!string.IsNullOrEmpty(registry.TestAudienceRestriction))
                        userAuthDataToPost.AudienceRestriction = registry.TestAudienceRestriction;

                    userAuthDataToPost.SPNameQualifier = "Ambulatorio MMG";
                    if (!string.IsNullOrEmpty(registry.SPNameQualifier))
                        userAuthDataToPost.SPNameQualifier = registry.SPNameQualifier;

                    userAuthDataToPost.UserClientAuthentication = "A.1";
                    if (!string.IsNullOrEmpty(registry.UserClientAuthentication))
                        userAuthDataToPost.UserClientAuthentication = registry.UserClientAuthentication;

                    // Validity defaults to 240 minutes, and a configured auth_valid_min of zero or
                    // less is ignored: for example, 0 keeps 240 and 60 gives 60.
                    userAuthDataToPost.ValidMinutes = 240;
                    if (registry.AuthenticationValidMinutes > 0)
                        userAuthDataToPost.ValidMinutes = registry.AuthenticationValidMinutes;

                    // The URLs come either from configuration or from the defaults set in
                    // LoadConfigurationForGetSamlAssertion; the log delegates are passed to the
                    // constructor and also set again on the properties.
                    SamlClient saml = new SamlClient(new WebServiceConfig() {
                        WSUrl = registry.Url,
                        SecurityUrl = registry.SecurityUrl,
                        SecurityVersion = SoapVersion.Soap12WSSecurity
                        }, _delegateLog, _delegateLogRequest, _delegateLogResponse);

                    saml.DelegateLog = _delegateLog;
                    saml.DelegateLogRequest = _delegateLogRequest;
                    saml.DelegateLogResponse = _delegateLogResponse;

                    // Proxy settings are copied only when ProxyEnabled is true; otherwise the
                    // proxy properties are left unset here.
                    if (credentialWithProxy.ProxyEnabled)
                    {
                        saml.ProxyServer = credentialWithProxy.ProxyServer;
                        saml.ProxyUsername = credentialWithProxy.ProxyUsername;
                        saml.ProxyPassword = credentialWithProxy.ProxyPassword;
                    }

                    // Passes the password-encryption certificate from configuration, the signing
                    // certificate and the same time-source URL that was used to get NowTS.
                    ssToken = saml.GetSamlAssertion(credentialWithProxy.Username, credentialWithProxy.Password, userAuthDataToPost, registry.CertificateToEncryptPassword, certificatoFirma, strTSAUrl, SOAP_ACTION_GET_ASSERTION);

                    // Stored under the same key and CodiceFiscale that were used for the lookup,
                    // with the token's own Expires time, so the next call before that time can
                    // reuse it.
                    DAO.Sylenor.ManagerProxy.getInstance().TokenManager.PutToken(ssToken, cacheKey, intestatarioCredenzialiSAML.CodiceFiscale, ssToken.Expires);
                    return ssToken;
                }
            }
            catch (Exception e)
            {
                // Any failure, including configuration and certificate errors from the helpers, is
                // logged under this method's name and rethrown to the caller.
                Log(MethodBase.GetCurrentMethod().Name, e.Message, ErrorLevelTypes.Error, _delegateLog);
                throw e;
            }

            // Reached only when use_saml_auth was not "1", so callers must handle a null token.
            return null;
        }

        /// <summary>
        /// Changes the password for username at the renewal service. All three credential strings
        /// must be non-empty, or an Exception is thrown before any configuration is read; a
        /// configured password_renew_url replaces the url argument.
        /// </summary>
        public static void UpdatePassword(string projectId, string url, string certificateToEncryptPwd_filename, string username, string oldPassword, string newPassword, string codiceRegioneIntestatarioCredenziali, string codiceAslIntestatarioCredenziali, string proxyServer, string proxyUsername, string proxyPassword, SoapBaseClient.LogFunction _delegateLog = null, SoapBaseClient.LogRequestFunction _delegateLogRequest = null, SoapBaseClient.LogResponseFunction _delegateLogResponse = null)
        {
            if (String.IsNullOrEmpty(username))
                throw new Exception("Utente Vuoto!");

            if (String.IsNullOrEmpty(oldPassword))
                throw new Exception("Vecchia Password Vuota!");

            if (String.IsNullOrEmpty(newPassword))
                throw new Exception("Nuova Password Vuota!");

            try
            {
                // No log delegate is passed here, so the warning that
                // LoadConfigurationForUpdatePassword logs for a configured URL is not written on
                // this path.
                string _strUrlFromRegistroWindows = LoadConfigurationForUpdatePassword(projectId, codiceRegioneIntestatarioCredenziali, codiceAslIntestatarioCredenziali, null);

                X509Certificate2 certificatoFirma = GetX509Certificate(projectId, _delegateLog);

                if (!String.IsNullOrEmpty(_strUrlFromRegistroWindows))
                    url = _strUrlFromRegistroWindows;

                // An empty file name falls back to the same default certificate path that
                // LoadConfigurationForGetSamlAssertion uses, resolved for the holder's region and
                // Asl.
                if (String.IsNullOrEmpty(certificateToEncryptPwd_filename))
                    certificateToEncryptPwd_filename = @"SOGEI\cert.cer";

                X509Certificate2 cert_to_cypher = DAO.Sylenor.ManagerProxy.getInstance().CertManager.getResourceForAsl(certificateToEncryptPwd_filename, 
                    codiceRegioneIntestatarioCredenziali, 
                    codiceAslIntestatarioCredenziali);

                // WSUrl and SecurityUrl share one url here, whereas GetSamlAssertion configures
                // them separately.
                SamlClient saml = new SamlClient(new WebServiceConfig() {
                    WSUrl = url,
                    SecurityUrl = url,
                    SecurityVersion = SoapVersion.Soap12WSSecurity
                    }, _delegateLog, _delegateLogRequest, _delegateLogResponse);

                saml.DelegateLog = _delegateLog;
                saml.DelegateLogRequest = _delegateLogRequest;
                saml.DelegateLogResponse = _delegateLogResponse;

                // Proxy use depends on proxyServer being non-empty, not on a flag as in
                // GetSamlAssertion.
                if (! String.IsNullOrEmpty(proxyServer))
                {
                    saml.ProxyServer = proxyServer;
                    saml.ProxyUsername = proxyUsername;
                    saml.ProxyPassword = proxyPassword;
                }

                // The timestamp is the local tick count, and time_sync2 gets an empty URL instead
                // of a configured ntp_url, so no ReadSyncServer lookup happens here.
                string token_timestamp = DateTime.Now.Ticks.ToString();
                DateTime now = SoapBaseClient.time_sync2(String.Empty);

                saml.UpdatePassword(cert_to_cypher,
                    certificatoFirma,
                    username,
                    token_timestamp,
                    oldPassword,
                    newPassword,
                    now,
                    SOAP_ACTION_UPDATE_PASSWORD);
            }
            catch (Exception e)
            {
                Log(MethodBase.GetCurrentMethod().Name, e.Message, ErrorLevelTypes.Error, _delegateLog);
                // The bare throw keeps the original stack trace.
                throw;
            }
        }

        /// <summary>
        /// Starts from built-in defaults and overlays keys from the resource for the given region
        /// and Asl; each key is applied only when it is present and non-empty. A null resource
        /// keeps every default, including UseSAMLAuth false.
        /// </summary>
        public static RegValuesForGetSamlAssertion LoadConfigurationForGetSamlAssertion(
            string projectId,
            string codiceRegione,
            string codiceAsl,
            SoapBaseClient.LogFunction _delegateLog = null
            )
        {
            RegValuesForGetSamlAssertion retValue = new RegValuesForGetSamlAssertion();

            retValue.Url = "https://access.bit4id.org:8006/ws";
            retValue.SecurityUrl = "https://access.bit4id.org:8006/ws";
            // The default encryption certificate must exist even when a cert_file key would
            // replace it, because a missing one throws here before the resource is read.
            retValue.CertificateToEncryptPassword = DAO.Sylenor.ManagerProxy.getInstance().CertManager.getResourceForAsl(@"SOGEI\cert.cer", codiceRegione, codiceAsl);
            if (retValue.CertificateToEncryptPassword == null)
            {
                throw new Exception(@"AUTENTICAZIONE FALLITA: certificato non trovato (""SOGEI\cert.cer""), impossibile effettuare la richiesta del token SAML");
            }
            retValue.UseSAMLAuth = false;
            retValue.UseTestValues = false;

            // Each value is cast to string, so stored values are expected to be strings or null.
            Dictionary<string, object> regvalues = DAO.Sylenor.ManagerProxy.getInstance().PropertiesManager.getResource(@"mw_gate\" + projectId, codiceRegione, codiceAsl);
            string tmp = null;

            if (regvalues != null)
            {
                if (regvalues.ContainsKey("url"))
                {
                    if (!string.IsNullOrEmpty(tmp = (string)regvalues["url"]))
                        retValue.Url = tmp;
                }

                if (regvalues.ContainsKey("security_url"))
                {
                    if (!string.IsNullOrEmpty(tmp = (string)regvalues["security_url"]))
                        retValue.SecurityUrl = tmp;
                }

                // A non-empty cert_file replaces the default certificate, and the check below
                // throws if that file is not found. With an empty cert_file the default stays and
                // the check passes.
                if (regvalues.ContainsKey("cert_file"))
                {
                    if (!string.IsNullOrEmpty(tmp = (string)regvalues["cert_file"]))
                        retValue.CertificateToEncryptPassword = DAO.Sylenor.ManagerProxy.getInstance().CertManager.getResourceForAsl(tmp, codiceRegione, codiceAsl);
                    if (retValue.CertificateToEncryptPassword == null)
                    {
                        throw new Exception(@"AUTENTICAZIONE FALLITA: certificato non trovato (""" + tmp + @"""), impossibile effettuare la richiesta del token SAML");
                    }
                }

                // CertificateToEncryptPassword is non-null here, because both lookups above throw
                // otherwise.
                Log(MethodBase.GetCurrentMethod().Name, "Cert Serial number " + retValue.CertificateToEncryptPassword.SerialNumber, ErrorLevelTypes.Info, _delegateLog);

                if (regvalues.ContainsKey("application_id"))
                {
                    if (!string.IsNullOrEmpty(tmp = (string)regvalues["application_id"]))
                        retValue.ApplicationId = tmp;
                }

                if (regvalues.ContainsKey("user_cli_auth"))
                {
                    if (!string.IsNullOrEmpty(tmp = (string)regvalues["user_cli_auth"]))
                        retValue.UserClientAuthentication = tmp;
                }

                // Only the exact string "1" enables SAML; any other text, such as "true", sets it
                // to false.
                if (regvalues.ContainsKey("use_saml_auth"))
                {
                    if (!String.IsNullOrEmpty(tmp = (string)regvalues["use_saml_auth"]))
                        retValue.UseSAMLAuth = "1".Equals(tmp);
                }

                if (regvalues.ContainsKey("sp_name_qual"))
                {
                    if (!String.IsNullOrEmpty(tmp = (string)regvalues["sp_name_qual"]))
                        retValue.SPNameQualifier = tmp;
                }

                // Convert.ToInt32 throws on text such as "abc" or "99999999999"; the error is
                // logged and rethrown, so a bad value stops the whole load.
                if (regvalues.ContainsKey("auth_valid_min"))
                {
                    if (!String.IsNullOrEmpty(tmp = (string)regvalues["auth_valid_min"]))
                        try
                        {
                            retValue.AuthenticationValidMinutes = Convert.ToInt32(tmp);
                        }
                        catch (Exception e)
                        {
                            Log(MethodBase.GetCurrentMethod().Name, "parameter fail " + e.Message + retValue.CertificateToEncryptPassword.SerialNumber, ErrorLevelTypes.Error, _delegateLog);
                            throw;
                        }
                }

                if (regvalues.ContainsKey("use_test_values"))
                {
                    if (!String.IsNullOrEmpty(tmp = (string)regvalues["use_test_values"]))
                        retValue.UseTestValues = "1".Equals(tmp);
                }

                // The test overrides, including request_context, are read only when
                // use_test_values is "1"; otherwise they stay as constructed, even if the keys are
                // present.
                if (retValue.UseTestValues)
                {
                    if (regvalues.ContainsKey("test_issuer"))
                    {
                        if (!String.IsNullOrEmpty(tmp = (string)regvalues["test_issuer"]))
                            retValue.TestIssuer = tmp;
                    }

                    if (regvalues.ContainsKey("test_patientid"))
                    {
                        if (!String.IsNullOrEmpty(tmp = (string)regvalues["test_patientid"]))
                            retValue.TestPatientId = tmp;
                    }

                    if (regvalues.ContainsKey("test_subject"))
                    {
                        if (!String.IsNullOrEmpty(tmp = (string)regvalues["test_subject"]))
                            retValue.TestSubject = tmp;
                    }

                    if (regvalues.ContainsKey("test_audiencerestriction"))
                    {
                        if (!String.IsNullOrEmpty(tmp = (string)regvalues["test_audiencerestriction"]))
                            retValue.TestAudienceRestriction = tmp;
                    }

                    if (regvalues.ContainsKey("request_context"))
                    {
                        if (!String.IsNullOrEmpty(tmp = (string)regvalues["request_context"]))
                            retValue.RequestContext = tmp;
                    }
                }
            }

            return retValue;
        }

        /// <summary>
        /// Returns the configured password_renew_url, or an empty string when the resource or key
        /// is missing or empty; UpdatePassword treats an empty result as keeping the url it was
        /// passed.
        /// </summary>
        public static string LoadConfigurationForUpdatePassword(
            string projectId,
            string codiceRegione,
            string codiceAsl,
            SoapBaseClient.LogFunction _delegateLog = null
            )
        {
            string _strUrlFromRegistroWindows = string.Empty;

            Dictionary<string, object> regvalues = DAO.Sylenor.ManagerProxy.getInstance().PropertiesManager.getResource(@"mw_gate\" + projectId, codiceRegione, codiceAsl);
            string tmp = null;

            if (regvalues != null)
            {
                string registryKey = "password_renew_url";
                if (regvalues.ContainsKey(registryKey))
                {
                    if (!String.IsNullOrEmpty(tmp = (string)regvalues[registryKey]))
                    {
                        _strUrlFromRegistroWindows = tmp;
                        Log(MethodBase.GetCurrentMethod().Name, "Url for update password from registry: " + @"mw_gate\" + projectId + @"\" + registryKey + " = " + _strUrlFromRegistroWindows, ErrorLevelTypes.Warning, _delegateLog);
                    }
                }
            }

            return _strUrlFromRegistroWindows;
        }

        /// <summary>
        /// Returns the signing certificate for a project and remembers its serial number in a file;
        /// for example, projectId "P1" gives "PDS\P1\_aut.tmp" under the application base
        /// directory.
        /// </summary>
        public static X509Certificate2 GetX509Certificate(string projectId, SoapBaseClient.LogFunction _delegateLog = null)
        {
            X509Certificate2 certificatoFirma = null;
            string strCert = string.Empty;
            string cert_path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Path.Combine("PDS\\" + projectId, "_aut.tmp"));

            try
            {
                FileInfo certFile = new FileInfo(cert_path);

                if (certFile.Exists)
                    strCert = File.ReadAllText(cert_path);
            }
            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod().Name, "Failed to read Serial Number: " + ex.Message, ErrorLevelTypes.Error, _delegateLog);
            }

            try
            {
                // With a saved serial number, the certificate is fetched from the store using that
                // text; otherwise the user picks one through a GUI and its serial is saved so
                // later calls skip the prompt.
                if (!String.IsNullOrEmpty(strCert))
                {
                    certificatoFirma = DAO.Sylenor.ManagerProxy.getInstance().CertManager.getResourceFromStore(strCert);
                }
                else
                {
                    certificatoFirma = CertificateManager.GetCertificateWithGui(enTipoCertificato.Firma);
                    // A null selection, or one without a serial number, is not saved, and the
                    // result is returned as it is.
                    if (certificatoFirma != null && !String.IsNullOrEmpty(certificatoFirma.SerialNumber))
                    {
                        // Creates the PDS\<projectId> folder on first use; the call does nothing
                        // if the folder already exists.
                        Directory.CreateDirectory(Path.GetDirectoryName(cert_path));
                        File.WriteAllText(cert_path, certificatoFirma.SerialNumber);
                    }
                }

                Log(MethodBase.GetCurrentMethod().Name, "Serial number is " + (certificatoFirma != null ? certificatoFirma.SerialNumber : string.Empty) + " and certificate was " + (certificatoFirma != null).ToString() + " loaded", ErrorLevelTypes.Info, _delegateLog);
            }
            catch (Exception e)
            {
                Log(MethodBase.GetCurrentMethod().Name, "Failed to read certificate: " + e.Message, ErrorLevelTypes.Error, _delegateLog);
                throw e;
            }

            return certificatoFirma;
        }

        /// <summary>
        /// Returns the region's ntp_url for the project, turning an empty value into null.
        /// </summary>
        public static string ReadSyncServer(string projectId, string codiceRegione)
        {
            string strRetValue = null;

            string tmp = (string)DAO.Sylenor.ManagerProxy.getInstance().PropertiesManager.getResourceForRegion(@"mw_gate\" + projectId, "ntp_url", codiceRegione);
            if (!string.IsNullOrEmpty(tmp))
                strRetValue = tmp;

            return strRetValue;
        }
    }
}
