/*
 * Base class for every test class. Construction and disposal each delete the Millennium-Teltaza
 * key under HKEY_LOCAL_MACHINE. The constructor also installs a MemoryMillewin, with the holder
 * logged in and both professionals registered, as Globals.Millewin.
 */
using System;
using Beans;
using Microsoft.Win32;
using Millennium.Millewin.Contract;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DAO_BASE.Tests
{
    // Every test starts from an empty Millewin registry and a Millewin stand-in with a doctor logged in.
    public abstract class TestBase : IDisposable
    {
        protected const string RegistryRoot = @"SOFTWARE\Millennium-Teltaza";

        protected readonly MemoryMillewin millewin = new MemoryMillewin();
        protected readonly User titolare = new User { IdMw = new IdMwUser("00000000000000000000A1"), Tipo = TipoUtente.MEDICO, CodiceFiscale = "RSSMRA60A01H501U", CodiceRegionale = "0123456", CodiceRegione = "050", CodiceAsl = "112", Cognome = "Rossi", Nome = "Mario" };
        protected readonly User sostituto = new User { IdMw = new IdMwUser("00000000000000000000B2"), Tipo = TipoUtente.OPERATORE, CodiceFiscale = "BNCLGU70B02F205X", CodiceRegionale = "0654321", CodiceRegione = "050", CodiceAsl = "113", Cognome = "Bianchi", Nome = "Luigi" };

        protected TestBase()
        {
            // The false argument means no exception is thrown when the key does not exist.
            Registry.LocalMachine.DeleteSubKeyTree(RegistryRoot, false);
            millewin.User = titolare;
            millewin.AddProfessionista(titolare);
            millewin.AddProfessionista(sostituto);
            Globals.Millewin = millewin;
        }

        /// <summary>
        /// Writes at nation level; subKey may be empty, as the mail and cloud tests use it.
        /// </summary>
        protected static void SetRegistry(string subKey, string name, string value)
        {
            DAO.Sylenor.ManagerProxy.getInstance().PropertiesManager.setResourceForNation(subKey, name, value);
        }

        public virtual void Dispose()
        {
            Registry.LocalMachine.DeleteSubKeyTree(RegistryRoot, false);
        }
    }
}
