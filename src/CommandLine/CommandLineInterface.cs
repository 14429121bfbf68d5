using GalmeZo.CommandLine.Base;

namespace GalmeZo.CommandLine
{
    /// <summary>
    /// The prefix of the short commands, as the operations name it in their usages.
    /// </summary>
    public static class CommandLineInterface
    {
        public static string ShortCommandPrefix => CommandLineBase.PREFIX;
    }
}
