using System;

namespace DAO_BASE
{
    /// <summary>
    /// Static shortcuts to the DebugLogManager held by ManagerProxy, so the same mw_gate "debug"
    /// gate and file naming apply. The Obsolete attribute makes every caller get a compiler
    /// warning.
    /// </summary>
    public static class DematLogManager
    {
        //Funzione provvisoria -> salva solo lato millewin! Implementare log4net per salvataggio anche su milleLight
        [Obsolete("Funzione provvisoria -> salva solo lato millewin! Implementare log4net per salvataggio anche su milleLight")]
        public static void LogRequest(string logString, string project, string service, bool bGetUniqueFilename, string fileExt = ".xml")
        {
            DAO.Sylenor.ManagerProxy.getInstance().DebugLogManager.LogRequest(logString, project, service, bGetUniqueFilename, fileExt);
        }

        //Funzione provvisoria -> salva solo lato millewin! Implementare log4net per salvataggio anche su milleLight
        [Obsolete("Funzione provvisoria -> salva solo lato millewin! Implementare log4net per salvataggio anche su milleLight")]
        public static void LogResponse(string logString, string project, string service, bool bGetUniqueFilename, string fileExt = ".xml")
        {
            DAO.Sylenor.ManagerProxy.getInstance().DebugLogManager.LogResponse(logString, project, service, bGetUniqueFilename, fileExt);
        }
    }
}
