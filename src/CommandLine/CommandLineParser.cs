/*
 * Turns command-line arguments into a Command. Operations and options are found by reflection on
 * first use and cached per instance. Parse runs every option's delegate, which calls back into the
 * static helpers here to read its own values. It then picks the single operation whose flag
 * appears and copies up to four values after it into Arg1 to Arg4. Parse also records a copy of
 * the arguments with sensitive option values masked. DisplayHelp prints either a column-aligned
 * table of all commands or the details of one.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using GalmeZo.Common;
using GalmeZo.CommandLine.Base;
using GalmeZo.CommandLine.Options;

namespace GalmeZo.CommandLine
{
    using Environment = System.Environment;
    /// <summary>
    /// Parser for the commandline arguments.
    /// </summary>
    /// <remarks>
    /// All classes deriving from the <see cref="CommandLineOption"/> and <see cref="CommandLineOperation"/> and implemented in this assembly
    /// will be found automatically and will be available in commandline arguments.
    /// </remarks>
    /// <seealso cref="CommandLineOption"/>
    /// <seealso cref="CommandLineOperation"/>
    public class CommandLineParser
    {
        /// <summary>
        /// Filled on first access by the getters below and kept for the parser's lifetime.
        /// </summary>
        private ICollection<CommandLineOperation> _operations;
        private ICollection<CommandLineOption> _options;

        internal const string OBFUSCATED_STRING = "*****";
        public const string CommandPrefix = CommandLineBase.PREFIX;
        public const string OptionPrefix = CommandLineBase.PREFIX;

        /// <summary>
        /// Only their ShortCommand and LongCommand are used, to spot flags whose following value
        /// gets masked.
        /// </summary>
        private static CommandLineOption[] OptionsToObfuscate { get; } = new CommandLineOption[]
        {
            new ConnectionStringOption(),
            new AzurePasswordOption(),
            new PasswordOption(),
            new AzureClientSecretOption()
        };

        /// <summary>
        /// Loads once. A ReflectionTypeLoadException is rethrown listing each non-null loader
        /// message on its own line; other failures are rethrown with just their message.
        /// </summary>
        internal ICollection<CommandLineOperation> Operations
        {
            get
            {
                if (_operations == null)
                {
                    try
                    {
                        _operations = GetInstances<CommandLineOperation>();
                    }
                    catch (ReflectionTypeLoadException reflEx)
                    {
                        var loaderErrors = reflEx.LoaderExceptions
                            .Where(e => e != null)
                            .Select(e => e.Message);

                        throw new Exception("Loading Commandline-Operations failed:"
                            + Environment.NewLine
                            + string.Join(Environment.NewLine, loaderErrors), reflEx);
                    }
                    catch (Exception ex)
                    {
                        throw new Exception("Loading Commandline-Operations failed. Reason: " + ex.Message);
                    }
                }

                return _operations;
            }
        }

        /// <summary>
        /// Same lazy load as Operations, but any failure, type-load errors included, is reported
        /// only by its message.
        /// </summary>
        internal ICollection<CommandLineOption> Options
        {
            get
            {
                if (_options == null)
                {
                    try
                    {
                        _options = GetInstances<CommandLineOption>();
                    }
                    catch (Exception ex)
                    {
                        throw new Exception("Loading Commandline-Options failed. Reason: " + ex.Message);
                    }
                }

                return _options;
            }
        }

        /// <summary>
        /// Checks whether the commandline arguments contain one operation
        /// </summary>
        /// <param name="args">command line arguments</param>
        /// <returns>true if exactly one operation was found, otherwise false</returns>
        public bool HasValidArguments(string[] args)
        {
            if (args == null || args.Length == 0)
                return false;

            // Exactly one operation flag must match. Options are not required, and two operation
            // flags make the arguments invalid.
            var operationToExecute = GetOperation(args);

            if (operationToExecute == null)
                return false;

            return true;
        }

        /// <summary>
        /// Parser for the given commandline parameters.
        /// </summary>
        /// <param name="args">command line arguments</param>
        /// <returns>a <see cref="Command"/> with the found operation and options</returns>
        /// <exception cref="ArgumentException">when no operation was found</exception>
        public Command Parse(string[] args)
        {
            if (args == null || args.Length == 0)
                throw new ArgumentException();

            var command = new Command { Arguments = args, ObfuscatedArguments = BuildObfuscatedArguments(args) };
            // Every discovered option runs whether or not its flag is present, and each receives
            // the full array, so each one decides what to store when it is absent.
            foreach (var option in Options)
            {
                option.Option.Invoke(command, args, option);
            }

            // This is an exact, case-sensitive match, unlike the option lookups. With zero or
            // several operation flags, Operation stays unset.
            var operationToExecute = GetOperation(args);

            if (operationToExecute != null)
            {
                command.Operation = operationToExecute;
            }

            // Without an operation, GetArguments gets null and returns an empty array, leaving
            // Arg1 to Arg4 unset. Example: {"-i", "Pkg", "1.0", "-ci"} gives Arg1 "Pkg" and Arg2
            // "1.0"; values past the fourth are dropped.
            var passedArgs = GetArguments(operationToExecute, args);

            if (passedArgs != null)
            {
                if (passedArgs.Length > 0)
                {
                    command.Arg1 = passedArgs[0];
                }
                if (passedArgs.Length > 1)
                {
                    command.Arg2 = passedArgs[1];
                }
                if (passedArgs.Length > 2)
                {
                    command.Arg3 = passedArgs[2];
                }
                if (passedArgs.Length > 3)
                {
                    command.Arg4 = passedArgs[3];
                }
            }

            return command;
        }

        public void DisplayHelp(IOutput output)
        {
            if (output == null)
                throw new ArgumentNullException("output");

            DisplayLogo(output);
            DisplayVersion(output);

            var spaceBeforeDescription = 4;
            var maxLineLength = 100;
            // Enumerable.Max throws on an empty sequence, so help needs at least one operation and
            // one option.
            var maxLengthShortCommand = new List<int> {
                Operations.Max(o => o.ShortCommand.Length),
                Options.Max(o => o.ShortCommand.Length)
            }.Max(o => o);
            var maxLengthLongCommand = new List<int> {
                Operations.Max(o => o.LongCommand.Length),
                Options.Max(o => o.LongCommand.Length)
            }.Max(o => o);

            // Room left for description text: with widest names of 5 and 22 characters, 100 - 5 -
            // 22 - 8 = 65.
            var lengthDescription = maxLineLength - maxLengthShortCommand - maxLengthLongCommand - (2 * spaceBeforeDescription);

            // Operations
            output.Print(Environment.NewLine + "Operations:");
            foreach (var operation in Operations.OrderBy(o => o.ShortCommand))
            {
                var helpDescription = PrepareHelpDescription(operation.Description, lengthDescription, maxLineLength);
                // Row layout is '-', the short name padded to the widest plus 4, '-', the long
                // name padded likewise, then the description. This literal '-' does not follow
                // PREFIX.
                output.Print("-" + operation.ShortCommand
                    + string.Empty.PadRight(maxLengthShortCommand - operation.ShortCommand.Length + spaceBeforeDescription)
                    + "-" + operation.LongCommand
                    + string.Empty.PadRight(maxLengthLongCommand - operation.LongCommand.Length + spaceBeforeDescription)
                    + helpDescription.TrimEnd(' '));
            }

            // Options
            output.Print(Environment.NewLine + "Options:");
            foreach (var option in Options.OrderBy(o => o.ShortCommand))
            {
                var helpDescription = PrepareHelpDescription(option.Description, lengthDescription, maxLineLength);
                output.Print("-" + option.ShortCommand
                    + string.Empty.PadRight(maxLengthShortCommand - option.ShortCommand.Length + spaceBeforeDescription)
                    + "-" + option.LongCommand
                    + string.Empty.PadRight(maxLengthLongCommand - option.LongCommand.Length + spaceBeforeDescription)
                    + helpDescription.TrimEnd(' '));
            }
        }

        /// <summary>
        /// Wraps at word boundaries. Once the running width reaches nLengthDescription, a CRLF and
        /// an indent are appended and counting restarts, so a line may overshoot by its last word.
        /// Null or whitespace text is returned unchanged.
        /// </summary>
        private string PrepareHelpDescription(string strDescription, int nLengthDescription, int nMaxLengthLine)
        {
            if (String.IsNullOrWhiteSpace(strDescription))
                return strDescription;

            // The indent equals both name columns plus their gaps, 35 in the example above. With
            // the +1 below and the space added before the next word, text resumes at column 37,
            // where the first line's description starts (1+5+4+1+22+4).
            var nLengthLine = nMaxLengthLine - nLengthDescription;

            string strPrepared = string.Empty;
            var arrWords = strDescription.Split(' ');
            int nLength = 0;

            for (int i = 0; i < arrWords.Length; i++)
            {
                if (i > 0)
                {
                    strPrepared += " ";
                    nLength++;
                }
                strPrepared += arrWords[i];
                nLength += arrWords[i].Length;
                if (nLength >= nLengthDescription)
                {
                    // If the last word triggers this, the trailing indent spaces are what the
                    // callers' TrimEnd(' ') removes.
                    strPrepared += "\r\n" + string.Empty.PadLeft(nLengthLine + 1);
                    nLength = 0;
                }
            }

            return strPrepared;
        }

        public void DisplayHelp(IOutput output, string strParameter)
        {
            if (string.IsNullOrEmpty(strParameter))
            {
                DisplayHelp(output);
                return;
            }

            // Lookup is exact and case-sensitive, checking operations first, then options. No
            // unique match falls back to the full help, as an empty name does.
            var currentParameter = GetCommandLineParameter(new[] { "-" + strParameter });

            if (currentParameter == null)
            {
                DisplayHelp(output);
                return;
            }

            output.Print((currentParameter is CommandLineOperation ? "Operation" : "Option") + " " + currentParameter.LongCommand + ", Short: " + currentParameter.ShortCommand);
            output.Print("Description: " + currentParameter.Description);
            output.Print(Environment.NewLine + "Usages:");
            foreach (var item in currentParameter.Usages)
            {
                output.Print(item);
            }
        }

        public void DisplayVersion(IOutput output)
        {
            // The executing assembly is the one containing this parser, so its own name and
            // version are printed.
            var executingAssembly = Assembly.GetExecutingAssembly();
            output.Print(
                new Tuple<String, String>(
                    executingAssembly.GetName().Name + ".exe Version",
                    executingAssembly.GetName().Version.ToString()
                )
            );
        }

        private void DisplayLogo(IOutput output)
        {
            string logoText = @"    ___       __     _   __     __                
   /   | ____/ /__  / | / /__  / /_ ___  _  _____ 
  / /| |/ __  / _ \/  |/ / _ \/ __// _ \| |/_/ _ \
 / ___ / /_/ /  __/ /|  /  __/ /__/  __/>  </  __/
/_/  |_\__,_/\___/_/ |_/\___/\__(_)___/_/|_|\___/ 

";
            output.Print(logoText);
        }

        /// <summary>
        /// Returns the single matching operation, failing that the single matching option, else
        /// null. Two matching operations do not block an option match.
        /// </summary>
        private CommandLineBase GetCommandLineParameter(string[] args)
        {
            if (args == null || args.Length == 0)
            {
                return null;
            }

            var operationElements = Operations
                .Where(o => args.Contains(CommandLineBase.PREFIX + o.ShortCommand) || args.Contains(CommandLineBase.PREFIX + o.LongCommand)).ToList();

            if (operationElements.Count == 1)
                return operationElements.First();

            // No operation found. Maybe an option has been selected
            var optionElements = Options
                .Where(o => args.Contains(CommandLineBase.PREFIX + o.ShortCommand) || args.Contains(CommandLineBase.PREFIX + o.LongCommand)).ToList();

            // Valid option found
            if (optionElements.Count == 1)
                return optionElements.First();

            return null;
        }

        private CommandLineOperation GetOperation(string[] args)
        {
            if (args == null || args.Length == 0)
            {
                return null;
            }

            var operations = Operations
                .Where(o => args.Contains(CommandLineBase.PREFIX + o.ShortCommand) || args.Contains(CommandLineBase.PREFIX + o.LongCommand)).ToList();

            // Zero or several matches both yield null; option flags are never considered.
            if (operations.Count() != 1)
                return null;

            return operations.First();
        }

        /// <summary>
        /// Returns true when the given command line argument is contained in the command line arguments.
        /// </summary>
        public static bool ExistsOption(string[] args, CommandLineOption cloption)
        {
            if (args == null || args.Length == 0)
                return false;

            // Compares invariant and case-insensitively, so '-CI' counts for the -ci option.
            // Values after the flag are not looked at.
            return args
                .Where(a => a.Equals(CommandLineBase.PREFIX + cloption.ShortCommand, StringComparison.InvariantCultureIgnoreCase) || a.Equals(CommandLineBase.PREFIX + cloption.LongCommand, StringComparison.InvariantCultureIgnoreCase))
                .Any();
        }

        public static string GetOptionParameter(string[] args, CommandLineOption cloption)
        {
            // Only the first value after the option's first occurrence is returned. It is null
            // when the option is missing or is followed directly by a flag or the end. Example:
            // {"-adb", "Arch", "-i"} gives "Arch".
            var commandLineArguments = GetArguments(cloption, args);
            if (commandLineArguments.Length == 0)
            {
                return null;
            }

            return commandLineArguments[0];
        }

        ///<summary>
        ///Beschafft alle Schlüssel-Wert-Paare aus den Kommandozeilenparametern
        ///</summary>
        ///<returns>Eine Dictionary mit den Wertepaaren der Kommandozeile</returns>
        public static Dictionary<string, string> GetOptionParameterKeyList(string[] args, CommandLineOption cloption)
        {
            var commandLineArguments = GetArguments(cloption, args);

            var paramList = new Dictionary<string, string>();

            // Values pair up as key then value. An odd last value is dropped, and a repeated key
            // makes Add throw ArgumentException. Example: a 1 b 2 c gives {a:1, b:2}; an absent
            // option gives an empty dictionary.
            for (int i = 0; i < commandLineArguments.Length - 1; i += 2)
            {
                paramList.Add(commandLineArguments[i], commandLineArguments[i + 1]);
            }

            return paramList;
        }

        /// <summary>
        /// Collects the arguments after the first case-insensitive occurrence of the element's
        /// flag, up to the next one starting with the prefix character. Empty strings count as
        /// values, and a value starting with '-' cannot be passed. A null element yields an empty
        /// array; otherwise args must not be null.
        /// </summary>
        private static string[] GetArguments(CommandLineBase clelement, string[] args)
        {
            ICollection<string> arguments = new Collection<string>();
            if (clelement != null)
            {
                for (int i = 0; i < args.Length; i++)
                {
                    if (IsOptionArgument(clelement, args[i]))
                    {
                        for (; i + 1 < args.Length; i++)
                        {
                            if (args[i + 1].ToCharArray().Length == 0
                                || args[i + 1].ToCharArray()[0] != CommandLineBase.PREFIX.ToCharArray()[0])
                                arguments.Add(args[i + 1]);
                            else
                                break;
                        }

                        // Later repeats of the same flag are ignored.
                        break;
                    }
                }
            }

            string[] result = arguments.ToArray();
            return result;
        }

        private static bool IsOptionArgument(CommandLineBase clelement, string strArg)
        {
            return strArg.ToLower() == CommandLineBase.PREFIX.ToLower() + clelement.ShortCommand.ToLower()
                || strArg.ToLower() == CommandLineBase.PREFIX.ToLower() + clelement.LongCommand.ToLower();
        }

        /// <summary>
        /// Creates one instance of each concrete type in this assembly whose direct base class is
        /// T, through its parameterless constructor. Deeper subclasses are excluded and internal
        /// ones included. GetTypes has no guaranteed order, so neither does the result or the order
        /// in which Parse runs options.
        /// </summary>
        private static ICollection<T> GetInstances<T>()
        {
            var types = Assembly.GetAssembly(typeof(CommandLineParser)).GetTypes().Where(t => t.IsAbstract == false & t.BaseType == typeof(T)).ToArray();
            ICollection<T> instances = new List<T>();
            foreach (Type tempType in types)
            {
                var instance = (T)Activator.CreateInstance(tempType);
                if (instance != null)
                {
                    instances.Add(instance);
                }
            }

            return instances;
        }

        private static string[] BuildObfuscatedArguments(string[] args)
        {
            var newArgs = new List<string>();
            for (var i = 0; i < args.Length; i++)
            {
                newArgs.Add(args[i]);
                // Skip(i) puts the current argument at index 0, so the check treats it as the flag
                // and the next element as its value.
                if (IsOptionWithParameterToObfuscate(args.Skip(i).ToArray()))
                {
                    newArgs.Add(OBFUSCATED_STRING);
                    i++;
                }
            }

            return newArgs.ToArray();
        }

        private static bool IsOptionWithParameterToObfuscate(string[] args)
        {
            // Fewer than two arguments always gives false. Otherwise args[0] must be a listed
            // option's flag, and GetOptionParameter must find a non-empty value after it.
            return args != null
                && args.Length > 1
                && OptionsToObfuscate
                    .Any(option => IsOptionArgument(option, args[0]) && !string.IsNullOrEmpty(GetOptionParameter(args, option)));
        }
    }
}
