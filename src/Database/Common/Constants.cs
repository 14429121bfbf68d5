/*
 * Holds the shared table names and SQL text used against the database. Two private lists of T-SQL
 * SET statements are joined with CRLF into command strings. RESET_CONNECTION_COMMAND runs the
 * transaction settings and then the execution settings, while TRANSACTION_STANDARDS_COMMAND holds
 * only the first group. A compiled, case-insensitive regex matches the server warning about a
 * module that depends on a missing object.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace GalmeZo.Database.Common
{
    public class Constants
    {
        public const string VERSION_TABLE_NAME = "adnVersion";
        public const string SQLOBJECTS_ARCHIVE_TABLE_NAME = "adnSQLObject";

        /// <summary>
        /// Static initializers run in text order, so both lists must stay above the strings joined
        /// from them below. If they were moved after those strings, string.Join would receive null
        /// and the type initializer would fail.
        /// </summary>
        private static readonly IReadOnlyList<string> TRANSACTION_STANDARDS = new List<string>
                                                                            {
                                                                                "set ansi_nulls on",
                                                                                "set ansi_padding on",
                                                                                "set ansi_warnings on",
                                                                                "set quoted_identifier on",
                                                                                "set arithabort on",
                                                                                "set numeric_roundabort off",
                                                                                "set concat_null_yields_null on"
                                                                            };
        private static readonly IReadOnlyList<string> EXECUTION_STANDARDS = new List<string>
                                                                         {
                                                                            "set noexec off",
                                                                            "set parseonly off",
                                                                            "set nocount off",
                                                                            "set rowcount 0"
                                                                         };
        public static readonly string RESET_CONNECTION_COMMAND = string.Join("\r\n", TRANSACTION_STANDARDS) + "\r\n" + string.Join("\r\n", EXECUTION_STANDARDS);
        public static readonly string TRANSACTION_STANDARDS_COMMAND = string.Join("\r\n", TRANSACTION_STANDARDS);

        /// <summary>
        /// The optional leading group allows any prefix that ends in a space. The dots in the
        /// message are unescaped and the pattern is unanchored, so it matches this text anywhere in
        /// a line.
        /// </summary>
        public static readonly Regex SQL_MODULE_WARNING_IGNORE_REGEX = new Regex($@"(.*[ ])?The module '.*' depends on the missing object '.*'. The module will still be created; however, it cannot run successfully until the object exists.", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    }
}
