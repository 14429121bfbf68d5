/*
 * Registers the command that reports the individual configuration file. Its delegate builds a
 * WebManager from the parsed command and the output sink, then calls GetIndivConfig with no
 * positional argument. Anything the call needs must therefore come from command or from the
 * manager itself.
 */
namespace GalmeZo.CommandLine.Operations
{
    using GalmeZo.Common;
    using GalmeZo.CommandLine.Base;
    using GalmeZo.Web;

    /// <summary>
    /// Represents the GetIndivConfig operation.
    /// </summary>
    public class GetIndivConfigOperation : CommandLineOperation
    {
        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="GetIndivConfigOperation"/> class.
        /// </summary>
        public GetIndivConfigOperation()
        {
            Operation = (command, output) =>
            {
                var webManager = new WebManager(command, output);
                webManager.GetIndivConfig();
            };

            ShortCommand = "gic";
            LongCommand = "getindivconfig";
            Description = "Returns the content of the 'Indiv.config' file in the 'Indiv' folder.";
            Usages = new[]
            {
                $"{Prefix}{LongCommand}",
            };
        }

        #endregion  // Constructor
    }
}
