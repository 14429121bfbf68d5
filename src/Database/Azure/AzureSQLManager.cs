/*
 * Reads the latest used and reserved storage of a Managed Instance, in whole GB, from
 * master.sys.server_resource_stats over a direct SQL connection. Both methods run the same query
 * with the resource name as a parameter and take the newest row by end_time. They return -1 when
 * an argument is blank or anything fails, printing a warning in the failure case.
 */
using System;
using Microsoft.Data.SqlClient;
using GalmeZo.Common;

namespace GalmeZo.Database.Azure
{
    public class AzureSQLManager
    {
        public static int GetManagedInstanceCurrentSize(Command command, IOutput output, string strConnectionString, string strServerName)
        {
            // Blank arguments return the same -1 as a failure, but print nothing.
            if (string.IsNullOrWhiteSpace(strConnectionString)) return -1;
            if (string.IsNullOrWhiteSpace(strServerName)) return -1;

            try
            {
                using (var sqlConnection = new SqlConnection(strConnectionString))
                {
                    sqlConnection.Open();
                    var sqlCommand = sqlConnection.CreateCommand();
                    sqlCommand.CommandText = "select top 1 CONVERT(INT, ROUND(storage_space_used_mb / 1024, 0)) as storage_space_used_gb from master.sys.server_resource_stats where resource_name = @resourceName order by end_time desc";
                    // The server name is bound as a parameter rather than joined into the query
                    // text.
                    sqlCommand.Parameters.AddWithValue("@resourceName", strServerName);
                    // With no matching row, ExecuteScalar returns null and unboxing it throws. The
                    // catch below then turns that into -1.
                    int nResult = (int)sqlCommand.ExecuteScalar();
                    output.Print(OutputLevel.Trace, command.Progress[ProgressType.Step], $"Current size of resource '{strServerName}' is {nResult}GB.");
                    return nResult;
                }
            }
            catch (Exception ex)
            {
                // Connection, query and cast errors all end here, so the caller only sees -1.
                output.Print(OutputLevel.Warning, command.Progress[ProgressType.Step], "Failed to get current size of resource '" + strServerName + "'. Reason: " + ex.Message);
            }

            return -1;
        }

        public static int GetManagedInstanceReservedSize(Command command, IOutput output, string strConnectionString, string strServerName)
        {
            if (string.IsNullOrWhiteSpace(strConnectionString)) return -1;
            if (string.IsNullOrWhiteSpace(strServerName)) return -1;

            try
            {
                using (var sqlConnection = new SqlConnection(strConnectionString))
                {
                    sqlConnection.Open();
                    var sqlCommand = sqlConnection.CreateCommand();
                    sqlCommand.CommandText = "select top 1 CONVERT(INT, ROUND(reserved_storage_mb / 1024, 0)) as storage_space_used_gb from master.sys.server_resource_stats where resource_name = @resourceName order by end_time desc";
                    sqlCommand.Parameters.AddWithValue("@resourceName", strServerName);
                    // The same null-row case applies as for the current size: it throws and is
                    // caught, and -1 is returned.
                    int nResult = (int)sqlCommand.ExecuteScalar();
                    output.Print(OutputLevel.Trace, command.Progress[ProgressType.Step], $"Reserved size of resource '{strServerName}' is {nResult}GB.");
                    return nResult;
                }
            }
            catch (Exception ex)
            {
                output.Print(OutputLevel.Warning, command.Progress[ProgressType.Step], $"Failed to get reserved size of resource '{strServerName}'. Reason: {ex.Message}");
            }

            return -1;
        }
    }
}
