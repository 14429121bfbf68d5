// Stand-in for Microsoft.Web.Administration.VirtualDirectory and VirtualDirectoryCollection (IIS
// configuration API, Windows only): views of the <virtualDirectory> elements of an application
// in the XML file that ServerManager keeps.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    /// <summary>
    /// Virtual directories here carry only a path and a physical path.
    /// </summary>
    public sealed class VirtualDirectoryCollection : IEnumerable<VirtualDirectory>
    {
        private readonly XElement _application;

        internal VirtualDirectoryCollection(XElement application)
        {
            _application = application;
        }

        /// <summary>
        /// A path the application already has is added again here, unlike IIS, which rejects a
        /// duplicate path.
        /// </summary>
        public VirtualDirectory Add(string path, string physicalPath)
        {
            XElement virtualDirectory = new XElement("virtualDirectory",
                new XAttribute("path", path),
                new XAttribute("physicalPath", physicalPath));
            _application.Add(virtualDirectory);
            return new VirtualDirectory(virtualDirectory);
        }

        public IEnumerator<VirtualDirectory> GetEnumerator()
        {
            return _application.Elements("virtualDirectory").Select(v => new VirtualDirectory(v)).ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public sealed class VirtualDirectory
    {
        private readonly XElement _virtualDirectory;

        internal VirtualDirectory(XElement virtualDirectory)
        {
            _virtualDirectory = virtualDirectory;
        }

        public string Path
        {
            get { return (string)_virtualDirectory.Attribute("path"); }
            set { _virtualDirectory.SetAttributeValue("path", value); }
        }

        public string PhysicalPath
        {
            get { return (string)_virtualDirectory.Attribute("physicalPath"); }
            set { _virtualDirectory.SetAttributeValue("physicalPath", value); }
        }
    }
}
