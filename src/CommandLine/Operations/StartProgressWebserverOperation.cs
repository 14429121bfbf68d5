/*
 * Registers "startpws"/"startprogresswebserver", whose action creates a ProgressWebserverManager
 * and starts it with four positional values. The usages let each of the first two be either a file
 * name or JSON content, which gives four combinations that all lead to the same call.
 */
using GalmeZo.CommandLine.Base;
using GalmeZo.Common;
using GalmeZo.Environment;

namespace GalmeZo.CommandLine.Operations
{
    public class StartProgressWebserverOperation : CommandLineOperation
    {
        public StartProgressWebserverOperation()
        {
            Operation = (Command c, IOutput i) => {
                var progressWebserverManager = new ProgressWebserverManager(c, i);
                // Order matters: Arg1 is the environment, Arg2 the new licence, Arg3 the home url
                // for redirects and Arg4 the optional preferred url, which is still passed when
                // only three values are given. Nothing here tells file names from JSON content, so
                // StartProgressWebserver receives the raw values.
                progressWebserverManager.StartProgressWebserver(c.Arg1, c.Arg2, c.Arg3, c.Arg4);
            };
            ShortCommand = "startpws";
            LongCommand = "startprogresswebserver";
            Description = "Starts a mini webserver, which will returns the content of the latest controller log file. It will run as long the web is offline (it checks periodically). The first parameter is the environment file which is needed to output the correct log file. The secord parameter refers to the new licence. With the third parameter is the home url, where the progress page will redirect when the progess webserver don't resonse. The fourth parameter is the prefered url, which can be specified optionally.";
            Usages = new string[]
            {
                $"{CommandLineInterface.ShortCommandPrefix}startpws <environment file-name> <newlicence file-name> <home url> <prefered url>",
                $"{CommandLineInterface.ShortCommandPrefix}startpws <environment json content> <newlicence file-name> <home url> <prefered url>",
                $"{CommandLineInterface.ShortCommandPrefix}startpws <environment file-name> <newlicence json content> <home url> <prefered url>",
                $"{CommandLineInterface.ShortCommandPrefix}startpws <environment json content> <newlicence json content> <home url> <prefered url>"
            };
        }
    }
}
