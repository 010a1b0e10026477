/*
 * Creates one set of managers when the class is first used and hands that same set to every
 * caller. Callers therefore share the registry properties, the in-memory tokens, the file
 * certificates and resources, and one XmlUrlResolver.
 */
using System.Xml;
using Millennium.Millewin.Contract;

namespace DAO.Sylenor
{
    public class ManagerProxy
    {
        private static readonly ManagerProxy instance = new ManagerProxy();

        public IPropertiesManager PropertiesManager { get; } = new DAO_BASE.RegistryPropertiesManager();
        public IDebugLogManager DebugLogManager { get; } = new DAO_BASE.DebugLogManager();
        public IDebugMessageManager DebugMessageManager { get; } = new DAO_BASE.DebugMessageManager();
        public ITokenManager TokenManager { get; } = new DAO_BASE.MemoryTokenManager();
        public ICertificateManager CertManager { get; } = new DAO_BASE.FileCertificateManager();
        public IResourceManager XsltManager { get; } = new DAO_BASE.FileResourceManager();
        public XmlResolver XmlResolver { get; } = new XmlUrlResolver();

        /// <summary>
        /// This returns the object held by the static readonly field, so every call gets the same
        /// instance and the same manager objects.
        /// </summary>
        public static ManagerProxy getInstance()
        {
            return instance;
        }
    }
}
