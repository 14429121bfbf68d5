/*
 * Parse calls this delegate with the Command, the arguments and the option itself.
 */
using System;
using GalmeZo.Common;

namespace GalmeZo.CommandLine.Base
{
    public abstract class CommandLineOption : CommandLineBase
    {
        public Action<Command, string[], CommandLineOption> Option { get; set; }
    }
}
