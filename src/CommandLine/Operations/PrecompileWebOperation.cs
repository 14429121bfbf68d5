/*
 * Registers the web precompilation command. The delegate builds a WebManager and turns the third
 * and fourth positional arguments into flags. It then passes the web and virtual directories,
 * together with both flags, to PrecompileWeb.
 */
namespace GalmeZo.CommandLine.Operations
{
    using GalmeZo.Common;
    using GalmeZo.CommandLine.Base;
    using GalmeZo.Web;

    /// <summary>
    /// Represents the PrecompileWeb operation.
    /// </summary>
    public class PrecompileWebOperation : CommandLineOperation
    {
        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="PrecompileWebOperation"/> class.
        /// </summary>
        public PrecompileWebOperation()
        {
            Operation = (command, output) =>
            {
                var webManager = new WebManager(command, output);
                // bool.TryParse accepts 'true' or 'false' in any letter case. A missing, null or
                // other value such as '1' leaves the flag false, and the return value is ignored.
                // As a result, both shorter usages run with both flags off.
                bool.TryParse(command.Arg3, out bool showErrorSummary);
                bool.TryParse(command.Arg4, out bool executeFullCompilation);

                webManager.PrecompileWeb(command.Arg1, command.Arg2, showErrorSummary, executeFullCompilation);
            };

            ShortCommand = "pw";
            LongCommand = "precompileweb";
            Description = "Precompiles the web.";
            Usages = new[]
            {
                $"{Prefix}{LongCommand} <Web-Directory> <Virtual-Directory> <ShowErrorSummary> <ExecuteFullCompilation>",
                $"{Prefix}{LongCommand} <Web-Directory> <Virtual-Directory>",
                $"{Prefix}{LongCommand} <Web-Directory>"
            };
        }

        #endregion  // Constructor
    }
}
