// Stand-in for Microsoft.Web.Administration.Application and ApplicationCollection (IIS
// configuration API, Windows only): views of the <application> elements of a site in the XML
// file that ServerManager keeps.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public sealed class ApplicationCollection : IEnumerable<Application>
    {
        private readonly XElement _site;

        internal ApplicationCollection(XElement site)
        {
            _site = site;
        }

        /// <summary>
        /// Null when the site has no application with that path.
        /// </summary>
        public Application this[string path]
        {
            get
            {
                XElement application = Find(path);
                return application == null ? null : new Application(application);
            }
        }

        /// <summary>
        /// The new application gets its root virtual directory "/" on the physical path.
        /// </summary>
        public Application Add(string path, string physicalPath)
        {
            if (Find(path) != null)
            {
                throw new InvalidOperationException("Cannot add duplicate collection entry of type 'application' with unique key attribute 'path' set to '" + path + "'.");
            }
            XElement application = new XElement("application",
                new XAttribute("path", path),
                new XElement("virtualDirectory",
                    new XAttribute("path", "/"),
                    new XAttribute("physicalPath", physicalPath)));
            _site.Add(application);
            return new Application(application);
        }

        public void Remove(Application application)
        {
            XElement element = Find(application.Path);
            if (element != null)
            {
                element.Remove();
            }
        }

        public IEnumerator<Application> GetEnumerator()
        {
            return _site.Elements("application").Select(a => new Application(a)).ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        private XElement Find(string path)
        {
            return _site.Elements("application").FirstOrDefault(a => string.Equals((string)a.Attribute("path"), path, StringComparison.OrdinalIgnoreCase));
        }
    }

    public sealed class Application
    {
        private readonly XElement _application;

        internal Application(XElement application)
        {
            _application = application;
        }

        public string Path
        {
            get { return (string)_application.Attribute("path"); }
        }

        /// <summary>
        /// Empty when the application runs in the default pool of the site.
        /// </summary>
        public string ApplicationPoolName
        {
            get { return (string)_application.Attribute("applicationPool") ?? string.Empty; }
            set { _application.SetAttributeValue("applicationPool", value); }
        }

        public VirtualDirectoryCollection VirtualDirectories
        {
            get { return new VirtualDirectoryCollection(_application); }
        }
    }
}
