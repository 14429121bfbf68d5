// Stand-in for System.Web.Compilation.ClientBuildManagerParameter (ASP.NET precompilation,
// .NET Framework System.Web.dll only): the virtual paths, relative to the application, that the
// ClientBuildManager stand-in skips.
using System.Collections.Generic;

namespace System.Web.Compilation
{
    public class ClientBuildManagerParameter
    {
        public ClientBuildManagerParameter()
        {
            ExcludedVirtualPaths = new List<string>();
        }

        public List<string> ExcludedVirtualPaths { get; }
    }
}
