// Stand-in for Millennium.Millewin.Contract, the contract assembly of the host program Millewin:
// the interfaces through which DAO_BASE's managers are reached, and IMillewin/Globals, the host's side.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Xml;

namespace Millennium.Millewin.Contract
{
    public interface IPropertiesManager
    {
        Dictionary<string, object> getResource(string subKey, string region, string asl);
        Dictionary<string, object> getResource(string subKey, string region, string asl, string prefix);
        object getResourceForASL(string subKey, string key, string region, string asl);
        object getResourceForASL(string subKey, string key, string region, string asl, string prefix);
        object getResourceForRegion(string subKey, string key, string region);
        object getResourceForRegion(string subKey, string key, string region, string prefix);
        object getResourceForNation(string subKey, string key, string prefix);
        object getResourceForNation(string subKey, string key);
        bool setResourceForNation(string subKey, string key, object value, string prefix);
        bool setResourceForNation(string subKey, string key, object value);
        bool setResourceForRegion(string subKey, string key, string region, object value, string prefix);
        bool setResourceForRegion(string subKey, string key, string region, object value);
        bool setResourceForASL(string subKey, string key, string region, string asl, object value);
        bool setResourceForASL(string subKey, string key, string region, string asl, object value, string prefix);
    }

    public interface IDebugLogManager
    {
        void Log(XmlDocument logXmlDocument, string relFileName, bool bGetUniqueFilename = false);
        void Log(byte[] logByteArray, string relFileName, bool bGetUniqueFilename = false);
        void Log(string logString, string relFileName, bool bGetUniqueFilename = false);
        void LogRequest(string logString, string project, string service, bool bGetUniqueFilename, string fileExt = ".xml");
        void LogResponse(string logString, string project, string service, bool bGetUniqueFilename, string fileExt = ".xml");
    }

    public interface IDebugMessageManager
    {
        void MsgDbg(string functionName, string message, Utility.Tools.ErrorLevelTypes erroLevelType);
        void MsgDbg(string message, Utility.Tools.ErrorLevelTypes erroLevelType, string functionName = "", [CallerFilePath] string sourceFilePath = "", [CallerLineNumber] int sourceLineNumber = 0);
        bool ShowWarningAndAskConfirmationToExit(string messageHeader, string messageBody, string title, bool isDebugMessage);
        string GetForcedExchangeFile(string projectId, string servizio, bool getResponseType = true);
        bool IsMwDebugging();
        bool IsGateDebugging();
        bool IsGateDeveloping();
    }

    public interface ICertificateManager
    {
        X509Certificate2 getResourceForRegion(string keyName, string region);
        X509Certificate2 getResourceForNation(string keyName);
        X509Certificate2 getResourceForAsl(string keyName, string region, string asl);
        bool remove(string keyName, string region, string asl);
        bool add(string keyName, string region, string asl, X509Certificate2 value, bool replace = false);
        X509Certificate2 getResourceFromStore(string SerialNumber);
    }

    public interface IResourceManager
    {
        string getResource(string key);
        bool remove(string key);
        bool add(string key, string value, bool replace = false);
    }

    public interface ITokenManager
    {
        T GetToken<T>(string tokenName, string cf);
        bool PutToken<T>(T token, string tokenName, string cf, DateTime Expires);
        bool RemoveToken(string tokenName, string cf);
    }

    public interface IMillewin
    {
        Beans.IUser User { get; }
        Beans.User GetProfessionista(Beans.IdMwUser idMw);
        Beans.User GetProfessionistaByCf(string codiceFiscale);
        Beans.IdMwUser GetIdMwProfessionistaByCodiceFiscale(string codiceFiscale);
        Beans.Paziente GetPaziente(string idPaziente);
        string GeneraXmlAnagraficaString(string idPaziente);
        string GeneraPublImpegnativaString(string idPaziente, string idImpegnativa);
        string GetOpzione(Beans.TipoOpzione tipo, string nome);
        void SetOpzione(Beans.TipoOpzione tipo, string nome, string valore);
        string GetOpzionePerAssociante(string codiceFiscale, string nome);
        void SelectSingleLight(Beans.IdMwPatient idPaziente);
        string LeggiAttributo(string nome);
    }

    public static class Globals
    {
        public static IMillewin Millewin { get; set; }
    }
}
