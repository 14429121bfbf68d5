// Stand-in for System.Web.Compilation.ClientBuildManagerCallback (ASP.NET precompilation,
// .NET Framework System.Web.dll only): receives the progress and the errors of the
// ClientBuildManager stand-in. The default implementations ignore them.
using System.CodeDom.Compiler;

namespace System.Web.Compilation
{
    public class ClientBuildManagerCallback
    {
        public virtual void ReportCompilerError(CompilerError error)
        {
        }

        public virtual void ReportParseError(ParserError error)
        {
        }

        public virtual void ReportProgress(string message)
        {
        }
    }
}
