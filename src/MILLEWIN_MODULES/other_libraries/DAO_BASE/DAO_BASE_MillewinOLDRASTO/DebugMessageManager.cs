/*
 * Shows debug and warning dialogs and offers developer aids, all driven by registry flags read
 * through ManagerProxy's PropertiesManager. The public MsgDbg overloads filter by the configured
 * debug_level, format a text block, and pass it to a private MsgDbg. That method shows a topmost
 * message box only when the root debug flag is set. ShowWarningAndAskConfirmationToExit and
 * GetForcedExchangeFile use the mw_gate develop and forced flags, so a development machine can
 * continue past an error or replay a chosen XML file. Every flag check treats only a
 * case-insensitive "yes" as true and returns false on error.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Millennium.Millewin.Contract;
using System.IO;
using Utility;
using System.Threading;
using DAO.Sylenor;

namespace DAO_BASE
{
    class DebugMessageManager : IDebugMessageManager
    {
        /// <summary>
        /// A message shows only when its level is at or above debug_level, which defaults to ERR.
        /// Levels from ERR up get the Hand icon and lower levels the Asterisk icon.
        /// </summary>
        public void MsgDbg(string functionName, string message, Utility.Tools.ErrorLevelTypes erroLevelType)
        {
            try
            {
                if (erroLevelType >= GetMillewinDebugLevel())
                {
                    MessageBoxIcon messageBoxIconType;
                    if (erroLevelType >= Utility.Tools.ErrorLevelTypes.ERR)
                    {
                        messageBoxIconType = MessageBoxIcon.Hand;
                    }
                    else
                    {
                        messageBoxIconType = MessageBoxIcon.Asterisk;
                    }
                    MsgDbg("Tipo messaggio:  " + erroLevelType + "\r\n" + "\r\n" +
                            "Applicazione:      PDS" + "\r\n" +
                            "Funzione:             " + functionName + "\r\n" + "\r\n" + "\r\n" +
                            "MESSAGGIO: " + "\r\n" +
                            message + "\r\n" + "\r\n" + "\r\n", messageBoxIconType);
                }
            }
            catch (Exception)
            {
                //Se non riesco a loggare non faccio nulla
            }
        }
        /// <summary>
        /// Builds the label from file name, function and line: "C:\src\Foo.cs", "Bar" and 12 give
        /// "Foo.Bar() (riga 12)", and all defaults give ".() (riga 0)". Here the message comes
        /// first, unlike the other public overload.
        /// </summary>
        public void MsgDbg(string message, Utility.Tools.ErrorLevelTypes erroLevelType, string functionName = "", string sourceFilePath = "", int sourceLineNumber = 0)
        {
            try
            {
                string fileName = Path.GetFileNameWithoutExtension(sourceFilePath);
                MsgDbg(fileName + "." + functionName + "() (riga " + sourceLineNumber.ToString() + ")", message, erroLevelType);
            }
            catch (Exception)
            {
                //Se non riesco a loggare non faccio nulla
            }
        }

        /// <summary>
        /// Returns true when the caller should stop, and false only when a developer answers Yes to
        /// continue. An exception leaves the initial true.
        /// </summary>
        public bool ShowWarningAndAskConfirmationToExit(string messageHeader, string messageBody, string title, bool isDebugMessage)
        {
            //Se ritorno true -> esco (il chiamante ha la responsabilità di fare exit per terminare applicazione o stornare la transazione)
            bool exitProgram = true;
 
            try
            {
                #region Input Init
                // A debug message always replaces the caller's title; an empty title or body gets
                // an Italian default text.
                if (isDebugMessage)
                {
                    title = "PDS DEVELOP SYSTEM"; //NB
                }
                if (String.IsNullOrEmpty(title))
                {
                    title = "ATTENZIONE!";
                }
                if (String.IsNullOrEmpty(messageBody))
                {
                    messageBody = "Impossibile proseguire l'operazione";
                }
                #endregion

                // Outside a development machine, the body is not shown. A normal warning shows
                // only the header, a debug one goes through the level-filtered MsgDbg at ERR, and
                // the result is to exit.
                if (!IsGateDeveloping())
                {
                    if (!isDebugMessage)
                    {
                        TopMostMessageBox.Show(messageHeader, title);
                    }
                    else
                    {
                        MsgDbg(messageHeader, Utility.Tools.ErrorLevelTypes.ERR);
                    }

                    exitProgram = true;
                }
                else
                {

                    // On a development machine, the header, the body and a note about the develop
                    // flag are joined, and the user is asked Yes or No.
                    messageHeader = messageHeader + "\r\n" + "\r\n" +
                                    messageBody + "\r\n" + "\r\n" + "                                   ------------------------------" + "\r\n" + "\r\n" +
                                    "                                      MACCHINA DI SVILUPPO" + "\r\n  (HKLM/SOFTWARE/Millennium-Teltaza/mw_gate/develop = yes)" + "\r\n" + "\r\n" +
                                    "          PROSEGUIRE UGUALMENTE L''OPERAZIONE PER DEBUG?   ";

                    if (TopMostMessageBox.Show(messageHeader, title, MessageBoxButtons.YesNo) == DialogResult.Yes)
                    {
                        exitProgram = false;
                    }
                    else
                    {
                        exitProgram = true;
                    }
                }
            }
            catch (Exception)
            {
                //Se non riesco a eseguire la funzione di visualizzazione messaggio -> esco!
            }

            return exitProgram;
        }


        /// <summary>
        /// Returns the contents of a developer-chosen XML file to simulate a service exchange. It
        /// returns null when the flag is off, the dialog is cancelled, or reading fails. The flag
        /// name is built from the project: projectId "abc" with getResponseType true reads
        /// abc_forced_response under mw_gate.
        /// </summary>
        public string GetForcedExchangeFile(string projectId, string servizio, bool getResponseType = true)
        {
            string fileName = string.Empty;

            string xml = null;

            string key = getResponseType ? "response" : "request";
            string txt = getResponseType ? "risposta" : "invio";

            try
            {
                string gateForcedExchange = ((string)ManagerProxy.getInstance().PropertiesManager.getResourceForNation("mw_gate", projectId + "_forced_" + key));
                if (!string.IsNullOrEmpty(gateForcedExchange) && gateForcedExchange.ToLower().Equals("yes"))
                {
                    fileName = DialogOpen("Seleziona xml_" + key + " per simulare " + txt + " del servizio " + servizio, "file XML (*.xml)|*.xml");

                    if (!string.IsNullOrEmpty(fileName))
                    {
                        xml = System.IO.File.ReadAllText(fileName);
                    }
                }
            }
            catch (Exception exc)
            {
                // The error goes to the level-filtered debug dialog, and xml stays null if the
                // read did not finish.
                MsgDbg("eccezione nella forced " + key + ": " + exc.Message, Utility.Tools.ErrorLevelTypes.ERR);
            }

            return xml;
        }

        /// <summary>
        /// Reads debug from the root key (empty subKey) rather than mw_gate; this flag switches the
        /// debug dialogs on.
        /// </summary>
        public bool IsMwDebugging()
        {
            try
            {
                string gateDebug = ((string)ManagerProxy.getInstance().PropertiesManager.getResourceForNation("", "debug"));
                if (!string.IsNullOrEmpty(gateDebug) && gateDebug.ToLower().Equals("yes"))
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
        /// Same check against the debug value under mw_gate; the request and response logging in
        /// DebugLogManager depends on it.
        /// </summary>
        public bool IsGateDebugging()
        {
            try
            {
                string gateDebug = ((string)ManagerProxy.getInstance().PropertiesManager.getResourceForNation("mw_gate", "debug"));
                if (!string.IsNullOrEmpty(gateDebug) && gateDebug.ToLower().Equals("yes"))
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
        /// The develop value under mw_gate marks a development machine, where warnings offer to
        /// continue.
        /// </summary>
        public bool IsGateDeveloping()
        {
            try
            {
                string gateDeveloping = ((string)ManagerProxy.getInstance().PropertiesManager.getResourceForNation("mw_gate", "develop"));
                if (!string.IsNullOrEmpty(gateDeveloping) && gateDeveloping.ToLower().Equals("yes"))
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
        /// Final step of both public MsgDbg overloads: the dialog appears only when IsMwDebugging
        /// is true, and its title carries the setup version from DaoTools.
        /// </summary>
        private void MsgDbg(string message, MessageBoxIcon messageBoxIcon)
        {
            try
            {
                if (IsMwDebugging())
                {
                    string Title = "PDS DEBUG SYSTEM" + " - " + DaoTools.GetSetupVersion();
                    TopMostMessageBox.Show(message, Title, MessageBoxButtons.OK, messageBoxIcon);
                }
            }
            catch (Exception)
            {
                //Se non riesco a loggare non faccio nulla
            }
        }

        /// <summary>
        /// Returns "ERR" only when the registry read throws. A missing value comes back as null,
        /// and GetMillewinDebugLevel then keeps ERR as well.
        /// </summary>
        private string GetMillewinDebugLevelString()
        {
            string strErroLevelType = "ERR";
            try
            {
                strErroLevelType = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForNation("", "debug_level");
            }
            catch (Exception)
            {
            }
            return strErroLevelType;
        }
        /// <summary>
        /// Enum.Parse is case-sensitive and accepts a member name or number of ErrorLevelTypes;
        /// anything else throws, and the ERR default is kept.
        /// </summary>
        private Utility.Tools.ErrorLevelTypes GetMillewinDebugLevel()
        {
            Utility.Tools.ErrorLevelTypes erroLevelType = Utility.Tools.ErrorLevelTypes.ERR;
            try
            {
                string strMillewinDebugLevel = GetMillewinDebugLevelString();
                if (!String.IsNullOrEmpty(strMillewinDebugLevel))
                {
                    erroLevelType = (Utility.Tools.ErrorLevelTypes)Enum.Parse(typeof(Utility.Tools.ErrorLevelTypes), strMillewinDebugLevel);
                }
            }
            catch (Exception)
            {
                //Usa defualt ERR se non riesce a leggere il registro di sistema
            }

            return erroLevelType;
        }


        /// <summary>
        /// OpenFileDialog needs a single-threaded apartment, so the dialog runs on its own STA
        /// thread and Join blocks the caller until it closes. The lambda writes the chosen path
        /// into retValue, which stays empty on cancel or error.
        /// </summary>
        private string DialogOpen(string title, string filter)
        {
            string retValue = string.Empty;

            var t = new Thread(() =>
            {
                try
                {
                    OpenFileDialog openDlg = new OpenFileDialog();
                    openDlg.Title = title;
                    if (!String.IsNullOrEmpty(filter))
                    {
                        openDlg.Filter = filter;
                    }
                    else
                    {
                        openDlg.Filter = "All files (*.*)|*.*";
                    }
                    openDlg.FilterIndex = 2;
                    openDlg.RestoreDirectory = true;

                    if (openDlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        retValue = openDlg.FileName;
                    }
                }
                catch (Exception)
                {
                    retValue = string.Empty;
                }
            });

            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            t.Join();

            return retValue;
        }
    }
}
