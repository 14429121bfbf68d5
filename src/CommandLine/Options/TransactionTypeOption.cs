/*
 * Defines the "trantype" / "transactiontype" option. It stores the parameter text from
 * CommandLineParser.GetOptionParameter in InputTransactionType.
 */
using GalmeZo.CommandLine.Base;
using System;

namespace GalmeZo.CommandLine.Options
{
    public class TransactionTypeOption : CommandLineOption
    {
        public TransactionTypeOption()
        {
            Option = (command, args, option) =>
            {
                // The value is not compared with Single, Package or Statement here, so an unknown
                // type or other casing passes through unchanged.
                command.InputTransactionType = CommandLineParser.GetOptionParameter(args, option);
            };

            ShortCommand = "trantype";
            LongCommand = "transactiontype";

            Description = "Transaction type for database migration. Supported types: Single (default), Package, Statement. When updating an environment with type single, the web installation will be rollbacked on errors.";
            Usages = new string[] { $"-transactiontype <Type>" };
        }
    }
}
