/*
 * Creates a temporary SQL table shaped after a Table when constructed and drops it again on
 * Dispose, using the same SqlCommand for both. The create script comes from TSQLMergeWriter and
 * may be split into batches that run in order; a failing batch is rethrown through
 * SqlDataProvider.MaskSqlException.
 */
using System;
using Microsoft.Data.SqlClient;
using GalmeZo.DataFile.Model;

namespace GalmeZo.DataFile.Database
{
    internal class TempSQLTable : IDisposable
    {
        public string TableName { get; }

        public TempSQLTable(SqlCommand cmd, Table table)
        {
            _cmd = cmd;
            TableName = CreateTempTable(cmd, table);
        }

        public void Dispose()
        {
            // An empty name means nothing was created, so nothing is dropped; errors from the drop
            // are swallowed so Dispose does not throw.
            if (!string.IsNullOrEmpty(TableName))
            {
                _cmd.CommandText = "IF OBJECT_ID('tempdb.." + TableName + "') IS NOT NULL DROP TABLE " + TableName;
                try
                {
                    _cmd.ExecuteNonQuery();
                }
                catch (Exception)
                {
                }
            }
        }

        private static string CreateTempTable(SqlCommand cmd, Table table)
        {
            var writer = new TSQLMergeWriter((string)null);
            string tableName = writer.WriteTempTableCreate(table);
            // When the writer produced no SQL, no command runs and the empty name tells Dispose to
            // skip the drop.
            if (writer.IsEmpty)
            {
                return string.Empty;
            }
            foreach (string batch in writer.Batches)
            {
                cmd.CommandText = batch;
                try
                {
                    cmd.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    throw SqlDataProvider.MaskSqlException(ex, cmd);
                }
            }
            return tableName;
        }

        private readonly SqlCommand _cmd;
    }
}
