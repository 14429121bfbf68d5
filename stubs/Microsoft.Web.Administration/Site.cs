// Stand-in for Microsoft.Web.Administration.Site and SiteCollection (IIS configuration API,
// Windows only): views of the <site> elements of the XML file that ServerManager keeps.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    /// <summary>
    /// Here a site exposes only its applications. In IIS a Site also has a name, id, bindings and
    /// state; in this stub the name is read only by the string indexer.
    /// </summary>
    public sealed class SiteCollection : IEnumerable<Site>
    {
        private readonly XElement _sites;

        internal SiteCollection(XElement sites)
        {
            _sites = sites;
        }

        public int Count
        {
            get { return _sites.Elements("site").Count(); }
        }

        /// <summary>
        /// Null when no site has that name.
        /// </summary>
        public Site this[string name]
        {
            get
            {
                XElement site = _sites.Elements("site").FirstOrDefault(s => string.Equals((string)s.Attribute("name"), name, StringComparison.OrdinalIgnoreCase));
                return site == null ? null : new Site(site);
            }
        }

        public Site this[int index]
        {
            get
            {
                XElement site = _sites.Elements("site").ElementAtOrDefault(index);
                if (site == null)
                {
                    throw new ArgumentOutOfRangeException("index");
                }
                return new Site(site);
            }
        }

        public IEnumerator<Site> GetEnumerator()
        {
            return _sites.Elements("site").Select(s => new Site(s)).ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public sealed class Site
    {
        private readonly XElement _site;

        internal Site(XElement site)
        {
            _site = site;
        }

        public ApplicationCollection Applications
        {
            get { return new ApplicationCollection(_site); }
        }
    }
}
