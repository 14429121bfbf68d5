/*
 * Reads SQL Server connection strings with regular expressions and produces variants of them. The
 * constructor keeps the input unchanged. It derives a standard form that strips the Command
 * Timeout, Procedure Timeout and Flags keys and adds Encrypt=False when no Encrypt key exists, and
 * then fills the properties by matching each key on the input. Static helpers give
 * master-database, masked and connection-timeout-free variants without building an instance. Each
 * lookbehind regex captures only the value, takes the first occurrence of its key, and yields an
 * empty string when the key is absent.
 */
using System.Text.RegularExpressions;
using System.Linq;

namespace GalmeZo.Common
{
    public class ConnectionStringProvider
    {
        private static readonly int DEFAULT_COMMAND_TIMEOUT = 0; // infinite

        private static readonly int DEFAULT_PROCEDURE_TIMEOUT = 0; // infinite

        private static readonly string MASTER_DATABASE = "master";

        /// <summary>
        /// Parentheses are allowed in the value, so "(localdb)\name" matches whole. A colon or
        /// comma ends the value: "Server=tcp:host,1433" yields only "tcp".
        /// </summary>
        private static readonly Regex DATASOURCE_REGEX = new Regex(
            @"(?<=(Server|Data Source|Address|Addr|Network Address)\s*=\s*)[\w()\.\\-]+",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Values are word characters, dots, backslash and hyphen only. A name with spaces is cut
        /// short, and the master replacement below only swaps that part.
        /// </summary>
        private static readonly Regex DATABASE_REGEX = new Regex(
            @"(?<=(Database|Initial Catalog)\s*=\s*)[\w\.\\-]+",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Only the word after the key is captured. Parse then compares it against "yes" and
        /// "true".
        /// </summary>
        private static readonly Regex TRUSTEDCONNECTION_REGEX = new Regex(
            @"(?<=Trusted_connection\s*=\s*)[\w]+",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private static readonly Regex USERID_REGEX = new Regex(
            @"(?<=User ID\s*=\s*)[\w]+",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// The value runs up to the next semicolon, so a password with symbols is masked whole.
        /// </summary>
        private static readonly Regex PASSWORD_REGEX = new Regex(
            @"(?<=(Password|Pwd)\s*=\s*)[^;]+",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Letters count as part of the value, so "Command Timeout=abc" matches "abc". TryParse
        /// then fails and the default of 0 is used.
        /// </summary>
        private static readonly Regex COMMAND_TIMEOUT_VALUE_REGEX = new Regex(
            @"(?<=Command Timeout\s*=\s*)[\w]+",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Every comma-separated word lands in the Flag group. "Flags=a, b,c" gives the three
        /// captures a, b and c.
        /// </summary>
        private static readonly Regex FLAGS_VALUE_REGEX = new Regex(
            @"(?<=Flags\s*=\s*)(?<Flag>\w+)(?:\s*,\s*(?<Flag>\w+))*",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private static readonly Regex PROCEDURE_TIMEOUT_VALUE_REGEX = new Regex(
            @"(?<=Procedure Timeout\s*=\s*)[\w]+",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private static readonly Regex CONNECTION_TIMEOUT_REGEX = new Regex(
            @"(?<=(Connection|Connect) Timeout\s*=\s*)[\w]+",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private static readonly Regex ENCRYPT_VALUE_REGEX = new Regex(
            @"(?<=Encrypt\s*=\s*)[\w]+",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Preceding semicolons and spaces are consumed with the key. "A=1;Connect Timeout=30;B=2"
        /// becomes "A=1;B=2". When the key comes first, "Connect Timeout=30;B=2" becomes ";B=2".
        /// </summary>
        private static readonly Regex REMOVE_CONNECTION_TIMEOUT_REGEX = new Regex(
            @"(;\s*)*(Connection|Connect) Timeout\s*=\s*[\w]+",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private static readonly Regex REMOVE_CUSTOM_TIMEOUTS_REGEX = new Regex(
            @"(;\s*)*(Command|Procedure) Timeout\s*=\s*[\w]+",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// The whole comma list of flags is removed together with the key and any semicolons before
        /// it.
        /// </summary>
        private static readonly Regex REMOVE_FLAGS_REGEX = new Regex(
            @"(;\s*)*(Flags\s*=\s*)(\w+)(?:\s*,\s*(\w+))*",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private const string OBFUSCATED_STRING = "*****";

        public string InputConnectionString { get; }

        public string StandardConnectionString { get; }

        public string Password { get; private set; }

        public string UserId { get; private set; }

        public bool TrustedConnection { get; private set; }

        public string Database { get; private set; }

        public string Server { get; private set; }

        /// <summary>
        /// Stays null when the key is absent or not an integer. In the same cases CommandTimeout
        /// and ProcedureTimeOut fall back to 0.
        /// </summary>
        public int? ConnectionTimeout { get; private set; }

        public int CommandTimeout { get; private set; }

        public int ProcedureTimeOut { get; private set; }

        public string[] Flags { get; private set; }

        /// <summary>
        /// For example, Database "Sales" and Server "sql01" give "Sales@sql01".
        /// </summary>
        public string FullName => Database + "@" + Server;

        public bool IsEncrypted { get; private set; }

        public ConnectionStringProvider(string strConnectionString)
        {
            InputConnectionString = strConnectionString;
            // A null input yields a null standard string. Parse then skips all matching, so the
            // string properties stay null, the timeouts stay 0 and Flags stays null.
            StandardConnectionString = ConvertToStandardConnectionString(strConnectionString);
            Parse(strConnectionString);
        }

        public static string GetDatabaseName(string strConnectionString)
        {
            // Whitespace gives an empty name. Otherwise the value comes from Database, which is
            // empty when neither Database nor Initial Catalog is present.
            if (string.IsNullOrWhiteSpace(strConnectionString))
            {
                return string.Empty;
            }

            var connStringProvider = new ConnectionStringProvider(strConnectionString);
            return connStringProvider.Database;
        }


        public static string ConvertToStandardConnectionString(string strConnectionString)
        {
            if (string.IsNullOrEmpty(strConnectionString))
                return strConnectionString;

            // The custom keys are removed before the Encrypt check. For example,
            // "Server=s;Database=d;Command Timeout=60;Flags=A,B" loses ";Command Timeout=60" and
            // then ";Flags=A,B", and then gains ";Encrypt=False", giving
            // "Server=s;Database=d;Encrypt=False".
            string cleanedConnectionString = REMOVE_CUSTOM_TIMEOUTS_REGEX.Replace(strConnectionString, string.Empty);
            cleanedConnectionString = REMOVE_FLAGS_REGEX.Replace(cleanedConnectionString, string.Empty);
            cleanedConnectionString = EnsureEncryptionParameter(cleanedConnectionString);

            return cleanedConnectionString;
        }

        public static string RemoveConnectionTimeout(string strConnectionString)
        {
            if (string.IsNullOrEmpty(strConnectionString))
                return strConnectionString;

            return REMOVE_CONNECTION_TIMEOUT_REGEX.Replace(strConnectionString, string.Empty);
        }

        public static int GetDefaultCommandTimeout(string strConnectionString)
        {
            // An empty string also raises ArgumentNullException, not only null.
            if (string.IsNullOrEmpty(strConnectionString))
                throw new System.ArgumentNullException(nameof(strConnectionString));

            // A failed match prints as an empty string, which TryParse rejects, so the default is
            // returned.
            return int.TryParse(COMMAND_TIMEOUT_VALUE_REGEX.Match(strConnectionString).ToString(), out var nCommandTimeout) ? nCommandTimeout : DEFAULT_COMMAND_TIMEOUT;
        }

        public static int GetDefaultProcedureTimeout(string strConnectionString)
        {
            if (string.IsNullOrEmpty(strConnectionString))
                throw new System.ArgumentNullException(nameof(strConnectionString));

            return int.TryParse(PROCEDURE_TIMEOUT_VALUE_REGEX.Match(strConnectionString).ToString(), out var nProcedureTimeout) ? nProcedureTimeout : DEFAULT_PROCEDURE_TIMEOUT;
        }

        public static string ConvertToMasterConnectionString(string strConnectionString)
        {
            // Every Database or Initial Catalog value is replaced. For example, "Database=Sales"
            // becomes "Database=master".
            return string.IsNullOrEmpty(strConnectionString)
                ? strConnectionString
                : DATABASE_REGEX.Replace(strConnectionString, MASTER_DATABASE);
        }

        public static string GetObfuscatedConnectionString(string strConnectionString)
        {
            // This helper has no empty check, so null input makes Regex.Replace throw. For
            // example, "User ID=sa;Password=p@ss;" becomes "User ID=sa;Password=*****;".
            return PASSWORD_REGEX.Replace(strConnectionString, OBFUSCATED_STRING);
        }

        private static string EnsureEncryptionParameter(string connectionString)
        {
            // Any Encrypt value counts as present, so "Encrypt=True" or "Encrypt=yes" is kept as
            // written.
            if (ENCRYPT_VALUE_REGEX.IsMatch(connectionString))
            {
                return connectionString; // Encryption parameter is already present
            }

            // Add 'Encrypt=False' parameter if it is not present
            string encryptionParameter = (connectionString.EndsWith(";") ? string.Empty : ";") + "Encrypt=False";
            // A separator is added only when needed: "A=1" and "A=1;" both become
            // "A=1;Encrypt=False".
            return connectionString + encryptionParameter;
        }

        private void Parse(string strConnectionString)
        {
            // Null or empty input leaves every property at its default.
            if (!string.IsNullOrEmpty(strConnectionString))
            {
                Server = DATASOURCE_REGEX.Match(InputConnectionString).ToString();
                Database = DATABASE_REGEX.Match(InputConnectionString).ToString();
                // "yes" and "true" count as a trusted connection.
                TrustedConnection = TRUSTEDCONNECTION_REGEX.IsMatch(InputConnectionString) && (TRUSTEDCONNECTION_REGEX.Match(InputConnectionString).ToString().ToLower().Equals("yes") || TRUSTEDCONNECTION_REGEX.Match(InputConnectionString).ToString().ToLower().Equals("true"));
                UserId = USERID_REGEX.Match(InputConnectionString).ToString();
                Password = PASSWORD_REGEX.Match(InputConnectionString).ToString();
                // Flags are upper-cased with the invariant culture. When there is no Flags key,
                // the group has no captures and the result is an empty array.
                Flags = FLAGS_VALUE_REGEX.Match(strConnectionString).Groups["Flag"].Captures.Cast<System.Text.RegularExpressions.Capture>().Select(capture => capture.ToString().ToUpperInvariant()).ToArray();
                // Only "true", in any case, counts as encrypted. Values such as "yes" or "Strict"
                // leave IsEncrypted false.
                IsEncrypted = ENCRYPT_VALUE_REGEX.IsMatch(InputConnectionString) && ENCRYPT_VALUE_REGEX.Match(InputConnectionString).ToString().ToLower().Equals("true");

                if (int.TryParse(CONNECTION_TIMEOUT_REGEX.Match(InputConnectionString).ToString(), out var nConnectionTimeout))
                {
                    ConnectionTimeout = nConnectionTimeout;
                }
                // The non-empty guard above means neither helper throws here.
                CommandTimeout = GetDefaultCommandTimeout(InputConnectionString);
                ProcedureTimeOut = GetDefaultProcedureTimeout(InputConnectionString);
            }
        }
    }
}
