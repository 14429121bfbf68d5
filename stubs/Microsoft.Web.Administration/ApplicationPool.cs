// Stand-in for Microsoft.Web.Administration.ApplicationPool, ApplicationPoolCollection and the
// enums ManagedPipelineMode and ObjectState (IIS configuration API, Windows only): views of the
// applicationPools/add elements of the XML file that ServerManager keeps. The appcmd stand-in
// keeps a pool's runtime state in the attribute "state" of the same element.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    /// <summary>
    /// Here a pool has only a name, a runtime version and a pipeline mode. Unlike IIS, these pools
    /// have no State, Start or Stop, even though ObjectState is declared.
    /// </summary>
    public enum ManagedPipelineMode
    {
        Integrated = 0,
        Classic = 1
    }

    public enum ObjectState
    {
        Starting = 0,
        Started = 1,
        Stopping = 2,
        Stopped = 3,
        Unknown = 4
    }

    public sealed class ApplicationPoolCollection : IEnumerable<ApplicationPool>
    {
        private readonly XElement _pools;

        internal ApplicationPoolCollection(XElement pools)
        {
            _pools = pools;
        }

        public ApplicationPool Add(string name)
        {
            if (_pools.Elements("add").Any(p => string.Equals((string)p.Attribute("name"), name, StringComparison.OrdinalIgnoreCase)))
            {
                throw new InvalidOperationException("Cannot add duplicate collection entry of type 'add' with unique key attribute 'name' set to '" + name + "'.");
            }
            XElement pool = new XElement("add", new XAttribute("name", name));
            _pools.Add(pool);
            return new ApplicationPool(pool);
        }

        public IEnumerator<ApplicationPool> GetEnumerator()
        {
            return _pools.Elements("add").Select(p => new ApplicationPool(p)).ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public sealed class ApplicationPool
    {
        private readonly XElement _pool;

        internal ApplicationPool(XElement pool)
        {
            _pool = pool;
        }

        public string Name
        {
            get { return (string)_pool.Attribute("name"); }
            set { _pool.SetAttributeValue("name", value); }
        }

        public string ManagedRuntimeVersion
        {
            get { return (string)_pool.Attribute("managedRuntimeVersion") ?? string.Empty; }
            set { _pool.SetAttributeValue("managedRuntimeVersion", value); }
        }

        public ManagedPipelineMode ManagedPipelineMode
        {
            get
            {
                ManagedPipelineMode mode;
                return Enum.TryParse((string)_pool.Attribute("managedPipelineMode"), true, out mode) ? mode : ManagedPipelineMode.Integrated;
            }
            set { _pool.SetAttributeValue("managedPipelineMode", value.ToString()); }
        }
    }
}
