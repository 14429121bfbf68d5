/*
 * Sets the short-term backup retention days of databases on an Azure SQL Managed Instance through
 * the management REST API. SetRetention PUTs the retention policy of one database, either a live
 * one or a restorable dropped one, retrying up to 20 times with 30 seconds between tries.
 * SetRetentionOnDroppedManagedInstanceDatabases lists the instance's restorable dropped databases,
 * keeps those whose databaseName matches, and calls SetRetention for each one by its resource
 * name. Neither method throws; every failure ends as a printed message.
 */
using GalmeZo.Azure;
using GalmeZo.Common;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Threading;

namespace GalmeZo.Database.Azure
{
    public class AzureRetentionManager
    {
        private const int WAIT_TIME_SECONDS = 30;
        /// <summary>
        /// No wait follows the last try, so the worst case is 19 waits of 30 s, 9.5 minutes, plus
        /// request time.
        /// </summary>
        private const int SET_RETENTION_RETRIES = 20;

        public static void SetRetention(Command command, IOutput output, string strSubsriptionId, string strResourceGroupName, string strManagedInstanceName, string strDatabaseName, int nRetention, bool bDeletedDatabase)
        {
            // The identifiers are inserted without escaping.
            string strRequestUrl = "https://management.azure.com/subscriptions/" + strSubsriptionId + "/resourceGroups/" + strResourceGroupName + "/providers/Microsoft.Sql/managedInstances/" + strManagedInstanceName + "/databases/" + strDatabaseName + "/backupShortTermRetentionPolicies/default?api-version=2021-05-01-preview";

            if (bDeletedDatabase)
            {
                strRequestUrl = "https://management.azure.com/subscriptions/" + strSubsriptionId + "/resourceGroups/" + strResourceGroupName + "/providers/Microsoft.Sql/managedInstances/" + strManagedInstanceName + "/restorableDroppedDatabases/" + strDatabaseName + "/backupShortTermRetentionPolicies/default?api-version=2021-05-01-preview";
            }

            // Braces are doubled for string.Format. A retention of 7 gives
            // {"properties":{"retentionDays":7 }}.
            string strBody = string.Format("{{\"properties\":{{\"retentionDays\":{0} }}}}", nRetention);

            try
            {
                // One token is fetched and reused for all tries, so a failure to get it skips the
                // loop and goes straight to the warning.
                string strManagementToken = AzureClientFactory.GetManagementToken(command);
                for (int i = 0; i < SET_RETENTION_RETRIES; i++)
                {
                    try
                    {
                        output.Print(OutputLevel.Trace, command.Progress[ProgressType.Step], $"Try to set retention for database '{strDatabaseName}' ({i + 1}/{SET_RETENTION_RETRIES})...");
                        // Blocks on the async call; a non-success status surfaces as an exception
                        // from PutResults.
                        AzureRESTClient.PutResults(strManagementToken, strRequestUrl, strBody).GetAwaiter().GetResult();
                        output.Print(OutputLevel.Info, command.Progress[ProgressType.Step], $"New retention '{nRetention}' set for database '{strDatabaseName}'.");
                        break;
                    }
                    catch 
                    {
                        // The last failure is rethrown to the outer catch, which prints it as a
                        // warning.
                        if (i + 1 == SET_RETENTION_RETRIES)
                        {
                            throw;
                        }

                        output.Print(OutputLevel.Trace, command.Progress[ProgressType.Step], $"Unable to set retention for database '{strDatabaseName}' ({i + 1}/{SET_RETENTION_RETRIES}).");
                        Thread.Sleep(WAIT_TIME_SECONDS * 1000);
                    }
                }
            }
            catch (Exception ex)
            {
                output.Print(OutputLevel.Warning, command.Progress[ProgressType.Step], $"Failed to set retention for database '{strDatabaseName}'. Reason: {ex.Message}");
            }
        }

        public static void SetRetentionOnDroppedManagedInstanceDatabases(Command command, IOutput output, string strSubsriptionId, string strResourceGroupName, string strManagedInstanceName, string strDatabaseName, int nRetention)
        {
            string strRequestUrl = "https://management.azure.com/subscriptions/" + strSubsriptionId + "/resourceGroups/" + strResourceGroupName + "/providers/Microsoft.Sql/managedInstances/" + strManagedInstanceName + "/restorableDroppedDatabases?api-version=2021-05-01-preview";

            try
            {
                string strManagementToken = AzureClientFactory.GetManagementToken(command);
                JObject objectResult = AzureRESTClient.GetResults(strManagementToken, strRequestUrl).GetAwaiter().GetResult();
                // Keeps the entries whose properties.databaseName equals the given name, ignoring
                // case. A missing result or missing "value" gives an empty array.
                JToken[] allValues = objectResult?["value"]?.Where(t => string.Equals(strDatabaseName, t["properties"]?["databaseName"]?.ToString(), StringComparison.OrdinalIgnoreCase)).ToArray() ?? Array.Empty<JToken>();
                if (allValues == null || allValues.Length == 0)
                {
                    output.Print(OutputLevel.Info, command.Progress[ProgressType.Step], $"No restorable dropped databases found for '{strDatabaseName}'.");
                }
                else
                {
                    output.Print(OutputLevel.Info, command.Progress[ProgressType.Step], $"{allValues.Length} restorable dropped databases found for '{strDatabaseName}'.");
                    foreach (var node in allValues)
                    {
                        // The entry's "name", not its databaseName, becomes the database segment
                        // of the restorableDroppedDatabases URL.
                        string strDelDatabaseName = node["name"]?.ToString();
                        if (!string.IsNullOrWhiteSpace(strDelDatabaseName))
                            SetRetention(command, output, strSubsriptionId, strResourceGroupName, strManagedInstanceName, strDelDatabaseName, nRetention, true);
                    }
                }
            }
            catch (Exception ex)
            {
                // This failure is printed at Info level, while SetRetention prints its failures as
                // warnings.
                output.Print(OutputLevel.Info, command.Progress[ProgressType.Step], $"Failed to set retention for dropped databases of database '{strDatabaseName}'. Reason: {ex.Message}");
            }
        }
    }
}
