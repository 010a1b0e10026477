// Replacement of Millennium.Log, Millewin's log4net helper: a named log4net repository configured from a file.
using System.IO;
using System.Linq;
using log4net;
using log4net.Config;
using log4net.Repository;

namespace Millennium.Log
{
    public static class LoggerManager
    {
        public static void AddToLogger(string repositoryName, FileInfo configFile)
        {
            ILoggerRepository repository = LogManager.GetAllRepositories().FirstOrDefault(r => r.Name == repositoryName) ?? LogManager.CreateRepository(repositoryName);
            XmlConfigurator.Configure(repository, configFile);
        }
    }
}
