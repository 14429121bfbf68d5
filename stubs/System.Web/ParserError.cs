// Stand-in for System.Web.ParserError (ASP.NET, .NET Framework System.Web.dll only): a parse
// error that the ClientBuildManager stand-in reports for a page.
namespace System.Web
{
    public sealed class ParserError
    {
        public ParserError(string errorText, string virtualPath, int line)
        {
            ErrorText = errorText;
            VirtualPath = virtualPath;
            Line = line;
        }

        public string ErrorText { get; set; }

        public string VirtualPath { get; set; }

        public int Line { get; set; }
    }
}
