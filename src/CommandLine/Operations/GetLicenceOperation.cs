/*
 * Registers the licence display command. On invocation the delegate builds a LicenceManager from
 * the parsed command and the output sink, then calls PrintLicence.
 */
namespace GalmeZo.CommandLine.Operations
{
    using GalmeZo.Common;
    using GalmeZo.CommandLine.Base;
    using GalmeZo.License;

    /// <summary>
    /// Represents the GetLicence operation.
    /// </summary>
    public class GetLicenceOperation : CommandLineOperation
    {
        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="GetLicenceOperation"/> class.
        /// </summary>
        public GetLicenceOperation()
        {
            Operation = (command, output) =>
            {
                var licenceManager = new LicenceManager(command, output);
                // Arg1 is the optional licence file. With the bare usage it is not supplied and is
                // forwarded as the command holds it.
                licenceManager.PrintLicence(command.Arg1);
            };

            ShortCommand = "gl";
            LongCommand = "getlicence";
            Description = "Shows the content of the licence (lic) file.";

            Usages = new[]
            {
                $"{Prefix}{LongCommand}",
                $"{Prefix}{LongCommand} <Licencefile>"
            };
        }

        #endregion  // Constructor
    }
}
