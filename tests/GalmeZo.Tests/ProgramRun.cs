using System;
using System.IO;
using Xunit;

// Program.Main writes to the console and the jobs share the process' current state, so the
// test classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GalmeZo.Tests
{
    /// <summary>
    /// Runs the program as a user runs it, through Program.Main, with the console captured.
    /// </summary>
    public static class ProgramRun
    {
        public static (int ExitCode, string Output) Main(params string[] args)
        {
            return Capture(() => Program.Main(args));
        }

        /// <summary>
        /// One argument string, split the way Program.RunMain splits it.
        /// </summary>
        public static (int ExitCode, string Output) RunMain(string arguments)
        {
            return Capture(() => Program.RunMain(arguments));
        }

        private static (int ExitCode, string Output) Capture(Func<int> run)
        {
            var console = Console.Out;
            var writer = new StringWriter();
            Console.SetOut(writer);
            try
            {
                int exitCode = run();
                return (exitCode, writer.ToString());
            }
            finally
            {
                Console.SetOut(console);
            }
        }
    }
}
