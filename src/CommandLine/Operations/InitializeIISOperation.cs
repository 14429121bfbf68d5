/*
 * Registers the IIS initialization command. On invocation the delegate builds a WebManager from
 * the parsed command and the output sink, then forwards the web directory and host URL positional
 * arguments.
 */
namespace GalmeZo.CommandLine.Operations
{
    using GalmeZo.Common;
    using GalmeZo.CommandLine.Base;
    using GalmeZo.Web;

    /// <summary>
    /// Represents the InitializeIIS operation.
    /// </summary>
    public class InitializeIISOperation : CommandLineOperation
    {
        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="InitializeIISOperation"/> class.
        /// </summary>
        public InitializeIISOperation()
        {
            Operation = (command, output) =>
            {
                var webManager = new WebManager(command, output);
                // Both arguments are optional per the usages. Arg1 is absent with the bare form
                // and Arg2 is absent unless a host URL is given, and each is forwarded as the
                // command holds it.
                webManager.InitializeIIS(command.Arg1, command.Arg2);
            };

            ShortCommand = "iw";
            LongCommand = "initializeiis";
            Description = "Creates a virtual directory for a given path. Optional you can specify the host url. If the host url is not specified, then 'http://localhost' will be used. The effektive URL of the created IIS application will be returned.";
            Usages = new[]
            {
                $"{Prefix}{LongCommand}",
                $"{Prefix}{LongCommand} <Web-Directory>",
                $"{Prefix}{LongCommand} <Web-Directory> <Host-URL>"
            };
        }

        #endregion  // Constructor
    }
}
