/*
 * Adds a delegate that receives the parsed Command and an output.
 */
using System;
using GalmeZo.Common;

namespace GalmeZo.CommandLine.Base
{
    public abstract class CommandLineOperation : CommandLineBase
    {
        public int TotalActions { get; set; }

        public Action<Command, IOutput> Operation { get; set; }
    }
}
