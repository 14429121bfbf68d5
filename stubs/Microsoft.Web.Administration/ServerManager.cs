// Stand-in for Microsoft.Web.Administration.ServerManager (IIS configuration API, Windows only).
// It keeps sites, applications, virtual directories and application pools in one
// applicationHost.config-shaped XML file, <folder>/applicationHost.config, where <folder> is
// named by the environment variable GALMEZO_IIS_DIR. The appcmd stand-in (stubs/appcmd) reads
// and changes the same file. Only the members that GalmeZo calls are here.
using System;
using System.IO;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public sealed class ServerManager : IDisposable
    {
        public const string ConfigDirectoryVariable = "GALMEZO_IIS_DIR";
        public const string ConfigFileName = "applicationHost.config";

        private readonly string _configFile;
        private readonly XDocument _document;

        private ServerManager(string configFile)
        {
            _configFile = configFile;
            _document = File.Exists(configFile) ? XDocument.Load(configFile) : CreateDefaultConfig();
        }

        /// <summary>
        /// The server name is not used: the configuration of this machine is opened.
        /// </summary>
        public static ServerManager OpenRemote(string serverName)
        {
            string directory = System.Environment.GetEnvironmentVariable(ConfigDirectoryVariable);
            if (string.IsNullOrWhiteSpace(directory))
            {
                throw new InvalidOperationException("IIS is not available: the environment variable " + ConfigDirectoryVariable + " that names the folder of " + ConfigFileName + " is not set.");
            }
            return new ServerManager(Path.Combine(directory, ConfigFileName));
        }

        public SiteCollection Sites
        {
            get { return new SiteCollection(Section("sites")); }
        }

        public ApplicationPoolCollection ApplicationPools
        {
            get { return new ApplicationPoolCollection(Section("applicationPools")); }
        }

        public void CommitChanges()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_configFile));
            _document.Save(_configFile);
        }

        public void Dispose()
        {
        }

        private XElement Section(string name)
        {
            XElement host = _document.Root.Element("system.applicationHost");
            if (host == null)
            {
                host = new XElement("system.applicationHost");
                _document.Root.Add(host);
            }
            XElement section = host.Element(name);
            if (section == null)
            {
                section = new XElement(name);
                host.Add(section);
            }
            return section;
        }

        /// <summary>
        /// A fresh IIS: the site "Default Web Site" with its root application in DefaultAppPool.
        /// </summary>
        private static XDocument CreateDefaultConfig()
        {
            return new XDocument(
                new XElement("configuration",
                    new XElement("system.applicationHost",
                        new XElement("applicationPools",
                            new XElement("add",
                                new XAttribute("name", "DefaultAppPool"),
                                new XAttribute("managedRuntimeVersion", "v4.0"),
                                new XAttribute("managedPipelineMode", ManagedPipelineMode.Integrated.ToString()))),
                        new XElement("sites",
                            new XElement("site",
                                new XAttribute("name", "Default Web Site"),
                                new XAttribute("id", "1"),
                                new XElement("application",
                                    new XAttribute("path", "/"),
                                    new XAttribute("applicationPool", "DefaultAppPool"),
                                    new XElement("virtualDirectory",
                                        new XAttribute("path", "/"),
                                        new XAttribute("physicalPath", @"%SystemDrive%\inetpub\wwwroot"))))))));
        }
    }
}
