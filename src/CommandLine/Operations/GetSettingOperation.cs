/*
 * Registers the setting lookup command. The delegate builds a SettingsManager from the parsed
 * command and the output sink, then passes the requested key as the first positional argument.
 */
namespace GalmeZo.CommandLine.Operations
{
    using System.Linq;

    using GalmeZo.Common;
    using GalmeZo.CommandLine.Base;
    using GalmeZo.Settings;

    /// <summary>
    /// Represents the GetSetting operation.
    /// </summary>
    public class GetSettingOperation : CommandLineOperation
    {
        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="GetSettingOperation"/> class.
        /// </summary>
        public GetSettingOperation()
        {
            Operation = (command, output) =>
            {
                var settingsManager = new SettingsManager(command, output);
                settingsManager.GetSetting(command.Arg1);
            };

            ShortCommand = "gs";
            LongCommand = "getsetting";
            // The key list is joined once, when the operation is constructed. For keys A and B the
            // text ends with 'Valid keys are: A, B.'.
            Description = $"Get the value of a specific setting. Valid keys are: {string.Join(", ", SettingsManager.ValidKeys)}.";
            Usages = new[]
            {
                $"{Prefix}gs <key>"
            };
        }

        #endregion  // Constructor
    }
}
