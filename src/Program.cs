/*
 * Command-line entry point that turns arguments into a Command, runs it, and maps the outcome to a
 * process exit code. Main loads the native SNI library, then calls PrepareExecution, which
 * validates and parses the arguments and then sets up progress and the output sink. It then calls
 * ExecuteOperation, which runs the command and turns known exception types into Result values. The
 * Output property is shared state: it starts as a plain StandardOutput for help and parse errors,
 * and is replaced once a command has been parsed. RunMain first splits a single argument string
 * into an array in the manner of a shell.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using GalmeZo.CommandLine;
using GalmeZo.Common;
using GalmeZo.NativeDLLs;
using GalmeZo.Output;
using Microsoft.Data.SqlClient;

namespace GalmeZo
{
#nullable enable
    public class Program
    {
        private IOutput Output { get; set; } = new StandardOutput();

        /// <summary>
        /// Entry for callers that hold one command line as a string. GetArguments splits it, and
        /// the result then takes the same path as a normal start.
        /// </summary>
        public static int RunMain(string strAguments)
        {
            var args = GetArguments(strAguments);
            return Main(args);
        }

        public static int Main(string[] args)
        {
            // Registers the code-page provider so that Encoding.GetEncoding can return code-page
            // encodings such as Windows-1252, which is used when SQL object files are written.
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
            try
            {
                NativeDllLoader.EnsureLoaded("Microsoft.Data.SqlClient.SNI.x64.dll");
                Program program = new Program();
                Command command = program.PrepareExecution(args);
                // The Result enum value becomes the exit code, unless the command sets
                // ForceExitCode, which replaces it even after a failure.
                int result = (int)program.ExecuteOperation(command);
                if (command.ForceExitCode.HasValue)
                {
                    result = command.ForceExitCode.Value;
                }
                return result;
            }
            catch (CommandLineException cle)
            {
                return (int)cle.Result;
            }
            catch (Exception)
            {
                // Any other failure, such as a missing native DLL or an exception from
                // PrepareExecution other than CommandLineException, ends with exit code 20.
                return 20;
            }
        }

        /// <summary>
        /// Help is printed only for structurally invalid arguments. Parser exceptions are reported
        /// by message and turned into ParserError. Progress and output are configured only after a
        /// successful parse, because both depend on the command.
        /// </summary>
        public Command PrepareExecution(string[] args)
        {
            CommandLineParser commandLineParser = new CommandLineParser();
            if (!commandLineParser.HasValidArguments(args))
            {
                commandLineParser.DisplayHelp(Output);
                throw new CommandLineException(Result.WrongArguments);
            }
            Command command;
            try
            {
                command = commandLineParser.Parse(args);
            }
            catch (Exception ex)
            {
                Output.Print("Input error: " + ex.Message);
                throw new CommandLineException(Result.ParserError);
            }
            SetupProgress(command);
            SetupOutputForOperation(command);
            return command;
        }

        /// <summary>
        /// Splits on spaces outside double quotes, and a quote preceded by a backslash does not
        /// toggle quoting. For example, deploy "my dir" x gives deploy, my dir and x. Repeated
        /// spaces produce empty pieces, which are dropped. One surrounding quote is stripped from
        /// each end of a piece, then doubled quotes and backslash-quote pairs are reduced to a
        /// single quote.
        /// </summary>
        private static string[] GetArguments(string strArguments)
        {
            var chars = strArguments.ToCharArray();
            var inQuote = false;
            var splits = new List<string>();
            var lastSplit = -1;

            for (var i = 0; i < chars.Length; i++)
            {
                // The i == 0 test keeps chars[i - 1] from reading before the array start.
                if (chars[i] == '"' && (i == 0 || chars[i - 1] != '\\'))
                {
                    inQuote = !inQuote;
                }

                if (!inQuote && chars[i] == ' ')
                {
                    splits.Add(strArguments.Substring(lastSplit + 1, i - lastSplit - 1));
                    lastSplit = i;
                }
            }

            // Adds the text after the last unquoted space. For "a b", lastSplit is 1 and "b" is
            // added here.
            if (lastSplit + 1 < strArguments.Length)
            {
                splits.Add(strArguments.Substring(lastSplit + 1, strArguments.Length - lastSplit - 1));
            }

            var output = new List<string>();
            for (var i = 0; i < splits.Count; i++)
            {
                var s = splits[i];

                if (!string.IsNullOrEmpty(s))
                {
                    if (s.StartsWith("\""))
                    {
                        s = s.Substring(1, s.Length - 1);
                    }

                    if (s.EndsWith("\"") && !s.EndsWith("\\\""))
                    {
                        s = s.Substring(0, s.Length - 1);
                    }

                    output.Add(s);
                }
            }

            // Unescaping runs after quote stripping, so an escaped quote at the end of a piece
            // survives as a literal quote.
            for (var i = 0; i < output.Count; i++)
            {
                output[i] = output[i].Replace("\"\"", "\"");
                output[i] = output[i].Replace(@"\""", "\"");
            }

            return output.ToArray();
        }

        private static void SetupProgress(Command command)
        {
            if (command.Operation.TotalActions > 0)
            {
                command.Progress[ProgressType.Action].Initialize(command.Operation.TotalActions);
            }
        }

        /// <summary>
        /// Each setting acts on the Output chosen before it: JSON output replaces the standard one,
        /// Verbose raises the level of whichever is current, and logging either wraps the current
        /// output in a FileOutput or, with LogFileOnly, replaces it.
        /// </summary>
        private void SetupOutputForOperation(Command command)
        {
            Output = new StandardOutput(command);
            if (command.JSONOutput)
            {
                Output = new JSONOutput();
            }
            if (command.Verbose)
            {
                Output.Level = OutputLevel.Trace;
            }
            if (command.Log)
            {
                Output = command.LogFileOnly ? new FileOutput(command) : new FileOutput(Output, command);
            }
        }

        /// <summary>
        /// Catch clauses go from specific to general, so directory, SQL and aggregate failures get
        /// their own Result before the general handler. The success message is printed only when
        /// Execute returns normally.
        /// </summary>
        private Result ExecuteOperation(Command command)
        {
            try
            {
                if (command.Action == null)
                {
                    Output.Print("Unknown operation.");
                    return Result.UnknownOperation;
                }
                Output.PrintBeforeExecution(command);
                command.Execute(Output);
            }
            catch (CommandLineException ex)
            {
                string content = ex.Message;
                Output.PrintAfterFailedExecution(command, content);
                return ex.Result;
            }
            catch (System.IO.DirectoryNotFoundException ex2)
            {
                string content2 = "Directory not found: " + ex2.Message;
                Output.PrintAfterFailedExecution(command, content2);
                return Result.DirectoryNotFoundError;
            }
            catch (SqlException ex3)
            {
                string content3 = "SQL error occurred: " + ex3.Message;
                Output.PrintAfterFailedExecution(command, content3);
                return Result.SQLError;
            }
            catch (AggregateException ex4)
            {
                // Flattening collects messages from nested aggregates as well, one per line.
                string content4 = string.Join("\r\n", ex4.Flatten().InnerExceptions.Select((Exception e) => e.Message));
                Output.PrintAfterFailedExecution(command, content4);
                return Result.GeneralError;
            }
            catch (Exception ex5)
            {
                string content5 = "Error occurred: " + ex5.Message;
                Output.PrintAfterFailedExecution(command, content5);
                return Result.GeneralError;
            }
            Output.PrintAfterSuccessfullExcution(command);
            return Result.Success;
        }
    }

#nullable restore
}
