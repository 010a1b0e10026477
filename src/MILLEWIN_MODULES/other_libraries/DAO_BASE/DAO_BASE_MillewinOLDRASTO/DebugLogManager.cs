/*
 * Writes diagnostic text to files through two log4net repositories: FILE_PRESERVE is used when a
 * unique file name is requested, and FILE_OVERWRITE otherwise. The static constructor builds both
 * repositories and their loggers once. The public Log, LogRequest and LogResponse methods check
 * registry flags read through ManagerProxy, then hand the text to LogCore. LogCore splits the
 * relative name into a name and an extension, which it passes to log4net as thread-context
 * properties. It optionally writes a plain copy under DEVELOP_LOG, then writes the encrypted text.
 * Each public method catches every exception, so a logging failure does not reach its caller.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml;
using System.IO;

using log4net;
using log4net.Appender;
using log4net.Layout;
using log4net.Repository;
using log4net.Repository.Hierarchy;
using Millennium.Millewin.Contract;
using DAO.Sylenor;

namespace DAO_BASE
{
    class DebugLogManager : IDebugLogManager
    {
        /// <summary>
        /// Loggers, repositories and config paths are static and are set once in the static
        /// constructor, so every instance shares the same two log4net setups.
        /// </summary>
        static ILog overwriteFileLogger = null;
        static ILog preserveFileLogger = null;

        static ILoggerRepository overwriteFileRepository = null;
        static ILoggerRepository preserveFileRepository = null;

        static string overwriteFileConfPath = null;
        static string preserveFileConfPath = null;

        /// <summary>
        /// The relative folder is prefixed to the log name for the plain develop copy; the absolute
        /// form points to Temp\Log\DEVELOP_LOG next to the executable.
        /// </summary>
        static string relDevelopPath = null;
        static string absDevelopPath = null;
        static DebugLogManager()
        {
            relDevelopPath = "DEVELOP_LOG";
            absDevelopPath = Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath) + "\\" + "Temp" + "\\" + "Log" + "\\" + relDevelopPath;

            string overwriteFileBaseName = "FILE_OVERWRITE";
            string preserveFileBaseName = "FILE_PRESERVE";

            // Both XML configurations are read from a logCfg folder under the application base
            // directory, for example logCfg\FILE_OVERWRITE.log.xml.
            overwriteFileConfPath = Path.Combine(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logCfg"), overwriteFileBaseName + ".log.xml");
            preserveFileConfPath = Path.Combine(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logCfg"), preserveFileBaseName + ".log.xml");

            // A repository must exist before GetLogger is called with its name, so the
            // repositories are obtained first.
            overwriteFileRepository = InternalGetRepo(overwriteFileBaseName, overwriteFileConfPath);
            preserveFileRepository = InternalGetRepo(preserveFileBaseName, preserveFileConfPath);

            overwriteFileLogger = LogManager.GetLogger(overwriteFileBaseName, overwriteFileBaseName + ".Logger");
            preserveFileLogger = LogManager.GetLogger(preserveFileBaseName, preserveFileBaseName + ".Logger");
        }

        public void Log(XmlDocument logXmlDocument, string relFileName, bool bGetUniqueFilename)
        {
            try
            {
                if (IsGateLogging())
                {
                    // The document is logged as its OuterXml; a null document throws here and the
                    // catch swallows it.
                    LogCore(logXmlDocument.OuterXml, relFileName, bGetUniqueFilename);
                }
            }
            catch (Exception)
            {
                //Se non riesco a loggare non faccio nulla
            }
        }

        public void Log(byte[] logByteArray, string relFileName, bool bGetUniqueFilename)
        {
            try
            {
                // Unlike the other overloads, this one skips logging for a null or empty name
                // before any bytes are decoded.
                if (IsGateLogging() && !String.IsNullOrEmpty(relFileName))
                {
                    Encoding encoding;
                    // Only a name ending exactly in .pdf is decoded as Windows-1252; any other
                    // name, including one ending in .PDF, is decoded as UTF-8.
                    if (Path.GetExtension(relFileName) == ".pdf")
                    {
                        encoding = Encoding.GetEncoding("Windows-1252");
                    }
                    else
                    {
                        encoding = Encoding.UTF8;
                    }
                    LogCore(encoding.GetString(logByteArray), relFileName, bGetUniqueFilename);
                }
            }
            catch (Exception)
            {
                //Se non riesco a loggare non faccio nulla
            }
        }

        public void Log(string logString, string relFileName, bool bGetUniqueFilename)
        {
            try
            {
                if (IsGateLogging())
                {
                    LogCore(logString, relFileName, bGetUniqueFilename);
                }
            }
            catch (Exception)
            {
                //Se non riesco a loggare non faccio nulla
            }
        }


        /// <summary>
        /// Gated by the mw_gate debug flag through DebugMessageManager, not by the log flag the Log
        /// overloads use. Every invalid file-name character in the service name becomes an
        /// underscore, so "a/b:c" becomes "a_b_c", and the text goes to
        /// "&lt;project&gt;_request/&lt;service&gt;_request&lt;fileExt&gt;".
        /// </summary>
        public void LogRequest(string logString, string project, string service, bool bGetUniqueFilename, string fileExt = ".xml")
        {
            try
            {
                if (ManagerProxy.getInstance().DebugMessageManager.IsGateDebugging())
                {
                    service = String.Join("_", service.Split(System.IO.Path.GetInvalidFileNameChars()));
                    LogCore(logString, project + "_request/" + service + "_request" + fileExt, bGetUniqueFilename);
                }
            }
            catch (Exception)
            {
                //Se non riesco a loggare non faccio nulla
            }
        }

        /// <summary>
        /// Same path as LogRequest, with _response in the folder and file names.
        /// </summary>
        public void LogResponse(string logString, string project, string service, bool bGetUniqueFilename, string fileExt = ".xml")
        {
            try
            {
                if (ManagerProxy.getInstance().DebugMessageManager.IsGateDebugging())
                {
                    service = String.Join("_", service.Split(System.IO.Path.GetInvalidFileNameChars()));
                    LogCore(logString, project + "_response/" + service + "_response" + fileExt, bGetUniqueFilename);
                }
            }
            catch (Exception)
            {
                //Se non riesco a loggare non faccio nulla
            }
        }

        /// <summary>
        /// Returns the log4net repository with the given name and creates one only when none
        /// exists. CreateRepository fails for a name that is already defined, so the search runs
        /// first, and a repeated setup in the same process reuses the existing repository.
        /// </summary>
        private static ILoggerRepository InternalGetRepo(string repName, string confPath)
        {
            ILoggerRepository logRepository = null;

            foreach (ILoggerRepository rep in LogManager.GetAllRepositories())
            {
                if (rep.Name == repName)
                {
                    logRepository = rep;
                    break;
                }
            }

            if (logRepository == null)
            {
                logRepository = LogManager.CreateRepository(repName);
            }

            return logRepository;
        }

        /// <summary>
        /// Splits relFileName into name and extension: "p_request/s_request.xml" gives
        /// "p_request/s_request" and ".xml". A name with no extension or an empty name part is
        /// skipped. For a null name, GetExtension returns null, the Length call throws, and the
        /// catch absorbs it.
        /// </summary>
        private static void LogCore(string logString, string relFileName, bool bGetUniqueFilename)
        {
            try
            {
                #region Log Setting
                string logExt = Path.GetExtension(relFileName);
                string logFileName = relFileName.Substring(0, relFileName.Length - logExt.Length);

                if (!String.IsNullOrEmpty(logFileName)
                    && !String.IsNullOrEmpty(logExt))
                {
                    // IsGdprActive returns true, so this branch runs. With develop logging on, the
                    // plain text is written once under DEVELOP_LOG; the text is then replaced by
                    // its encrypted form for the main write below.
                    if (IsGdprActive())
                    {
                        //write on develop folder
                        if (IsGateDevelopLogging())
                        {
                            // log4net exposes these thread-context properties to the appenders of
                            // both repositories, so the XML config can build the file path from
                            // them. They are set on the current thread just before each write.
                            log4net.ThreadContext.Properties["LogName"] = relDevelopPath + "\\" + logFileName; //non in chiaro (no dati personali) ma crypt con segreto anonimato
                            log4net.ThreadContext.Properties["LogExt"] = logExt;
                            // A true bGetUniqueFilename selects the FILE_PRESERVE setup; false
                            // selects FILE_OVERWRITE.
                            if (bGetUniqueFilename)
                            {
                                //Logger Preserve
                                LogCore(logString, preserveFileLogger, preserveFileRepository, preserveFileConfPath);
                            }
                            else
                            {
                                //Logger Overwrite
                                LogCore(logString, overwriteFileLogger, overwriteFileRepository, overwriteFileConfPath);
                            }
                        }
                        //Encrypt Logging
                        logString = Utility.Crypto.LicenseKeyLib.Crypto.EncryptText(logString);
                    }
        
                    // The name is set again without the DEVELOP_LOG prefix, so the encrypted copy
                    // goes to the normal location.
                    log4net.ThreadContext.Properties["LogName"] = logFileName; //in chiaro (crypt con segreto anonimato)
                    log4net.ThreadContext.Properties["LogExt"] = logExt;

                    if (bGetUniqueFilename)
                    {
                        //Logger Preserve
                        LogCore(logString, preserveFileLogger, preserveFileRepository, preserveFileConfPath);
                    }
                    else
                    {
                        //Logger Overwrite
                        LogCore(logString, overwriteFileLogger, overwriteFileRepository, overwriteFileConfPath);
                    }
                }
                #endregion
            }
            catch (Exception)
            {
                //Se non riesco a loggare non faccio nulla
            }
        }

        /// <summary>
        /// Re-applies the XML configuration to the repository on every call, so edits to the file
        /// take effect on the next write; the text is written at Info level. With flush set, all
        /// appenders are detached from this logger after the write.
        /// </summary>
        private static void LogCore(string logString, ILog logger, ILoggerRepository repo, string confPath, bool flush = false)
        {
            //NB!!! dovrebbe essere fatto una volta sola all'avvio con watch per poi eventualemente chiamare un force refresh in caso di modifica intervenuta
            log4net.Config.XmlConfigurator.ConfigureAndWatch(repo, new FileInfo(confPath));

            logger.Info(logString);

            if (flush)
            {
                //SIMULO un terminate chiudendo similmente il logger
                ((Logger)(logger.Logger)).RemoveAllAppenders();
            }
        }
        
        #region Utility
        /// <summary>
        /// Reads the log value under mw_gate. Only a case-insensitive "yes" enables logging; a
        /// missing or non-string value, or any error, gives false.
        /// </summary>
        private static bool IsGateLogging()
        {
            try
            {
                string gateLog = ((string)ManagerProxy.getInstance().PropertiesManager.getResourceForNation("mw_gate", "log"));
                if (!string.IsNullOrEmpty(gateLog) && gateLog.ToLower().Equals("yes"))
                {
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Same rule for develop_log, which controls the extra plain copy under DEVELOP_LOG.
        /// </summary>
        private static bool IsGateDevelopLogging()
        {
            try
            {
                string gateDevelopLog = ((string)ManagerProxy.getInstance().PropertiesManager.getResourceForNation("mw_gate", "develop_log"));
                if (!string.IsNullOrEmpty(gateDevelopLog) && gateDevelopLog.ToLower().Equals("yes"))
                {
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static bool IsGdprActive()
        {
            try
            {
                //Sempre attivato -> non esiste play-off private/anonymize
                return true;   
            }
            catch (Exception)
            {
                return false;
            }
        }
        #endregion

    }
}
