/*
 * Keeps a SQL Server table named adnVersion that records which version of each package is current,
 * where a row whose DelDat is '99991231' is the open (current) row and replacing a version closes
 * that row with the present time before inserting a new one. UpdateDBVersions runs the
 * table-creation script and then the content script inside one transaction, and rolls everything
 * back in WhatIf mode. The GetDBVersionScript overloads build the same SQL as text, so it can be
 * printed or saved without a connection. GetContentScript collects the packages from the local
 * repository, adds the manifest package in development mode, drops ignored ids, and closes the
 * open rows of every package left out.
 */
using GalmeZo.Common;
using GalmeZo.Dependency.Common;
using GalmeZo.Repository.Common;
using Microsoft.Data.SqlClient;
using NuGet.Packaging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace GalmeZo.Database
{
    public class DatabaseVersionManager
    {
        private Command Command { get; }
        private IOutput Output { get; }

        /// <summary>
        /// Both dependencies are required because every public method reads settings from the
        /// command or writes progress to the output.
        /// </summary>
        public DatabaseVersionManager(Command command, IOutput output)
        {
            if (command == null)
            {
                throw new ArgumentNullException(nameof(command));
            }
            if (output == null)
            {
                throw new ArgumentNullException(nameof(output));
            }

            Command = command;
            Output = output;
        }

        public void UpdateDBVersions()
        {
            if(string.IsNullOrEmpty(Command.ConnectionString))
            {
                throw new Exception("No connection string defined.");
            }

            if (string.IsNullOrEmpty(Command.WorkingDirectory))
            {
                throw new Exception("No working directory defined.");
            }

            Output.Print(OutputLevel.Info, $"Updating db versions with connection string '{Command.ObfuscatedConnectionString}'.");

            // Both checks run before any connection is opened, so a missing setting fails without
            // touching the database.
            using(SqlConnection connection = new SqlConnection(Command.ConnectionString))
            {
                //Open an SQL-Connection.
                connection.Open();

                //Start a database transaction.
                SqlTransaction transaction = connection.BeginTransaction();

                //Create a new SQL-Command with timeout value's.
                SqlCommand sqlCommand = connection.CreateCommand();
                // The configured timeout applies to both batches below, because they reuse this
                // one command object.
                sqlCommand.CommandTimeout = Command.DefaultCommandTimeout;
                // Both batches share this transaction, so a failure in the content script also
                // undoes a table creation done just before it.
                sqlCommand.Transaction = transaction;

                //Check if version table is present in the database.
                Output.Print(OutputLevel.Info, "Checking if version table exists in the database.");
                // The table must exist before the content script runs, because every statement in
                // that script reads or writes adnVersion.
                sqlCommand.CommandText = GetAdnVersionStructureScript();
                sqlCommand.ExecuteNonQuery();

                //Update versions in database.
                string strScript = GetContentScript("dbo");
                // An empty script means no packages were found after ignored ids were removed, so
                // nothing is run and no rows are closed.
                if (!string.IsNullOrWhiteSpace(strScript))
                {
                    sqlCommand.CommandText = strScript;
                    sqlCommand.ExecuteNonQuery();
                    Output.Print(OutputLevel.Info, "Version table in the database updated.");
                }

                else
                {
                    Output.Print(OutputLevel.Warning, "No packages found to update version table in the database.");
                }

                // In WhatIf mode the statements still run against the database and are then
                // undone, so SQL errors still surface but nothing is kept.
                if (Command.WhatIf)
                {
                    transaction.Rollback();
                }
                else
                {
                    transaction.Commit();
                }
            }
        }

        public void CreateDBVersionScript(string strFile)
        {
            if (string.IsNullOrEmpty(Command.WorkingDirectory))
            {
                throw new Exception("No working directory defined.");
            }

            // Unlike UpdateDBVersions, this needs no connection string, because the script is only
            // built as text.
            Output.Print("Creating database versions update script content.");

            string strScript = GetDBVersionScript();
            // With no file name the script goes to the output; with a file name and WhatIf set,
            // only the target path is reported.
            if (!string.IsNullOrWhiteSpace(strFile))
            {
                if (!Command.WhatIf)
                {
                    string folder = Path.GetDirectoryName(strFile);
                    // A bare file name has no directory part, so the file is written relative to
                    // the current directory and no folder is created.
                    if (!string.IsNullOrEmpty(folder))
                    {
                        if (!Directory.Exists(folder))
                        {
                            Directory.CreateDirectory(folder);
                        }
                    }
                    File.WriteAllText(strFile, strScript);
                    Output.Print($"Database versions update script saved in file '{strFile}'.");
                }
                else
                {
                    Output.Print($"Database versions update script will be saved in file '{strFile}'.");
                }
            }
            else
            {
                Output.Print(strScript);
            }
        }

        public string GetDBVersionScript()
        {
            return GetDBVersionScript("dbo");
        }

        /// <summary>
        /// If no packages remain, the result is just the table-creation batch, with no inserts and
        /// no closing statement.
        /// </summary>
        public string GetDBVersionScript(string strDBSchema)
        {
            string strScript = GetAdnVersionStructureScript(strDBSchema);

            string strContentScript = GetContentScript(strDBSchema);
            if (!string.IsNullOrWhiteSpace(strContentScript))
            {
                strScript = $"{strScript}\r\n{strContentScript}";
            }
            return strScript;
        }

        /// <summary>
        /// Returns only the insert-or-replace batch for one package, with no table-creation
        /// statement and the schema fixed to dbo.
        /// </summary>
        public string GetDBVersionScript(string strPackageId, string strVersion)
        {
            if (string.IsNullOrWhiteSpace(strPackageId))
            {
                throw new ArgumentNullException(nameof(strPackageId));
            }

            if (string.IsNullOrWhiteSpace(strVersion))
            {
                throw new ArgumentNullException(nameof(strVersion));
            }

            return string.Format(GetPackageVersionTemplate(), EscapeSqlLiteral(strPackageId), EscapeSqlLiteral(strVersion), "dbo");
        }

        /// <summary>
        /// Builds from the given list instead of the local repository, and does not close packages
        /// missing from that list, but it does append the ignored-packages batch.
        /// </summary>
        public string GetDBVersionScript(ICollection<PackageEntry> dependencies)
        {
            string strScript = GetAdnVersionStructureScript("dbo");

            if (dependencies != null && dependencies.Any())
            {
                strScript += "\r\n";
                string strTemplate = GetPackageVersionTemplate();
                foreach (PackageEntry packageEntry in dependencies)
                {
                    strScript += $"\r\n{string.Format(strTemplate, EscapeSqlLiteral(packageEntry.Id), EscapeSqlLiteral(packageEntry.Version?.ToString()), "dbo")}";
                }
            }

            strScript += $"\r\n\r\n{GetAdnVersionUpdateIgnoredPackagesScript()}";
            return strScript;
        }

        public string GetDBVersionRemoveScript(string strPackageId)
        {
            if (string.IsNullOrWhiteSpace(strPackageId))
            {
                throw new ArgumentNullException(nameof(strPackageId));
            }

            // Closes the open row of the package by setting DelDat and UpdDat to now.
            return $"UPDATE [dbo].[adnVersion] SET [UpdDat] = SYSDATETIME(), [UpdUsr] = SUBSTRING(SUSER_SNAME(), 1, 10), [DelDat] = SYSDATETIME() WHERE [PackageId] = '{EscapeSqlLiteral(strPackageId)}' AND [DelDat] = '99991231'";
        }

        /// <summary>
        /// Reads only open rows, so each package appears at most once, as the unique key on
        /// PackageId and DelDat allows. Doubling ']' keeps the schema name inside its brackets.
        /// </summary>
        public IList<Tuple<string, string>> GetPackageVersions(string strDBSchema = null)
        {
            IList<Tuple<string, string>> lstResult = new List<Tuple<string, string>>();

            strDBSchema = string.IsNullOrWhiteSpace(strDBSchema) ? "dbo" : strDBSchema;

            using (SqlConnection sqlConnection = new SqlConnection(Command.ConnectionString))
            {
                // Verbindung zur Datenbank öffnen.
                sqlConnection.Open();

                SqlCommand sqlCommand = sqlConnection.CreateCommand();
                sqlCommand.CommandText = $"SELECT [PackageId], [Version] FROM [{strDBSchema.Replace("]", "]]")}].[adnVersion] WHERE [DelDat] = '99991231'";

                // data-Reader erzeugen aus Command erzeugen.
                using (SqlDataReader sqlDataReader = sqlCommand.ExecuteReader())
                {
                    while (sqlDataReader.Read())
                    {
                        Tuple<string, string> objReadObject = new Tuple<string, string>(sqlDataReader.GetString(0), sqlDataReader.GetString(1));
                        lstResult.Add(objReadObject);
                    }
                }
            }

            return lstResult;
        }

        public string GetAdnVersionStructureScript()
        {
            return GetAdnVersionStructureScript("dbo");
        }

        /// <summary>
        /// The primary key on PackageId and CrtDat keeps the history of each package. The unique
        /// key on PackageId and DelDat allows only one open row per package, since open rows all
        /// share '99991231'.
        /// </summary>
        public string GetAdnVersionStructureScript(string strDBSchema)
        {
            return string.Format(@"IF(NOT EXISTS(SELECT 0 FROM sys.objects WHERE name = '{0}' AND schema_id = SCHEMA_ID('{1}') AND type = 'U'))
BEGIN
    CREATE TABLE [{1}].[{0}](
	    [PackageId] [varchar](255) NOT NULL,
	    [Version] [varchar](255) NOT NULL,
	    [CrtDat] [datetime2](7) NOT NULL,
	    [CrtUsr] [char](10) NOT NULL,
	    [UpdDat] [datetime2](7) NULL,
	    [UpdUsr] [char](10) NULL,
	    [DelDat] [datetime2](7) NOT NULL,
     CONSTRAINT [PK_{0}] PRIMARY KEY CLUSTERED 
    (
	    [PackageId] ASC,
	    [CrtDat] ASC
    ),
     CONSTRAINT [UC1_{0}] UNIQUE NONCLUSTERED 
    (
	    [PackageId] ASC,
	    [DelDat] ASC
    ))
END", "adnVersion", strDBSchema);
        }

        /// <summary>
        /// Reads a list from the adnINI entry and closes the open rows of those packages. The value
        /// is split on commas or semicolons after spaces are removed, for example "A, B;C" becomes
        /// "A;B;C" and then the list ('A', 'B', 'C').
        /// </summary>
        private string GetAdnVersionUpdateIgnoredPackagesScript()
        {
            return @"IF(EXISTS(SELECT 0 FROM sys.objects WHERE Name = 'adnVersion') AND EXISTS(SELECT 0 FROM sys.objects WHERE Name = 'adnINI'))
BEGIN
	DECLARE @SQL NVARCHAR(MAX)
	DECLARE @IgnoredPackages VARCHAR(MAX)
    SELECT @SQL = N'SELECT @IgnoredPackages = Wert FROM adnINI WHERE SSCd = ''AN'' AND Schluessel = ''AppCenter.IgnorePackages'''
	EXEC sp_executesql @SQL, N'@IgnoredPackages varchar(max) OUTPUT', @IgnoredPackages = @IgnoredPackages OUTPUT

	IF(@IgnoredPackages IS NOT NULL AND LEN(@IgnoredPackages) > 0)
	BEGIN
		SELECT @IgnoredPackages = REPLACE(@IgnoredPackages,' ','')
		SELECT @IgnoredPackages = REPLACE(@IgnoredPackages,',',';')
		SELECT @IgnoredPackages = REPLACE(@IgnoredPackages,';',''', ''')

		SELECT @SQL = 'UPDATE adnVERSION SET UpdUsr = SUBSTRING(SUSER_SNAME(), 1, 10), UpdDat = SYSDATETIME(), DelDat = SYSDATETIME() WHERE DELDAT = ''99991231'' AND PackageId IN (''' + @IgnoredPackages + ''')'
		EXECUTE(@SQL)
	END	
END";
        }

        private string GetContentScript(string strDBSchema)
        {
            string strTemplate = GetPackageVersionTemplate();
            ICollection<Tuple<string, string>> lstPckgs = new List<Tuple<string, string>>();

            LocalRepository localRepository = new LocalRepository(Command, null);
            List<GalmeZo.Packaging.Package.IPackage> packages = localRepository.GetPackages().Cast<GalmeZo.Packaging.Package.IPackage>().ToList();
            if (packages.Any())
            {
                lstPckgs.AddRange(packages.Select(p => new Tuple<string, string>(p.Id, p.Version.ToString())));
            }

            if (Command.IsDevelopement && ManifestHelper.ExistsManifestFile(Command.WorkingDirectory))
            {
                Manifest manifest = ManifestHelper.GetManifest(ManifestHelper.GetManifestFile(Command.WorkingDirectory));
                lstPckgs.Add(new Tuple<string, string>(manifest.Metadata.Id, manifest.Metadata.Version.ToString()));
            }

            // Only the first entry matching each ignored id, compared without case, is removed.
            // Because ignored ids are no longer in the list, the closing UPDATE below also closes
            // their open rows.
            foreach (string strPackageId in Command.IgnorePackages)
            {
                Tuple<string, string> tplPackage = lstPckgs.FirstOrDefault(p => p.Item1.Equals(strPackageId, StringComparison.InvariantCultureIgnoreCase));
                if(tplPackage != null)
                {
                    lstPckgs.Remove(tplPackage);
                }
            }

            // Each package adds one insert-or-replace batch, preceded by a line break, so a
            // non-empty result starts with "\r\n".
            string strResult = lstPckgs.Aggregate(string.Empty, (current, package) => current + "\r\n" + string.Format(strTemplate, EscapeSqlLiteral(package.Item1), EscapeSqlLiteral(package.Item2), strDBSchema));
            if (lstPckgs.Any())
            {
                // This closes the open rows of every package that is in the table but no longer
                // installed, so that the table matches the current package set.
                strResult = $"{strResult}\r\n\r\nUPDATE [{strDBSchema}].[adnVersion] SET [UpdDat] = SYSDATETIME(), [UpdUsr] = SUBSTRING(SUSER_SNAME(), 1, 10), [DelDat] = SYSDATETIME() WHERE [PackageId] NOT IN({string.Join(",", lstPckgs.Select(t => $"'{EscapeSqlLiteral(t.Item1)}'"))}) AND [DelDat] = '99991231'";
            }
            return strResult;
        }

        /// <summary>
        /// Doubles single quotes so a value stays inside its SQL string literal, for example O'Neil
        /// becomes O''Neil. A null value stays null.
        /// </summary>
        private static string EscapeSqlLiteral(string value)
        {
            return value?.Replace("'", "''");
        }

        /// <summary>
        /// The outer Format replaces {0} with the table name and moves the other placeholders down
        /// one place, so the returned template takes {0} as the package id, {1} as the version and
        /// {2} as the schema. For example, Format(template, "Pkg", "1.2", "dbo") targets
        /// [dbo].[adnVersion]. If the package already has an open row with a different version,
        /// that row is closed before the new row is inserted, which keeps the unique key intact.
        /// </summary>
        private static string GetPackageVersionTemplate()
        {
            return string.Format(@"IF (NOT EXISTS(SELECT [PackageId] FROM [{3}].[{0}] WHERE [PackageId] = '{1}' AND [Version] = '{2}' AND [DelDat] = '99991231'))
BEGIN
	IF (EXISTS(SELECT [PackageId] FROM [{3}].[{0}] WHERE [PackageId] = '{1}' AND [DelDat] = '99991231'))
	BEGIN
		UPDATE [{3}].[{0}] SET [UpdDat] = SYSDATETIME(), [UpdUsr] = SUBSTRING(SUSER_SNAME(),1,10), DelDat = SYSDATETIME() WHERE [PackageId] = '{1}' AND [DelDat] = '99991231'
	END

	INSERT INTO [{3}].[{0}]([PackageId], [Version], [CrtDat], [CrtUsr], [DelDat]) VALUES ('{1}', '{2}', SYSDATETIME(), SUBSTRING(SUSER_SNAME(), 1, 10), '99991231')
END", "adnVersion", "{0}", "{1}", "{2}");
        }
    }
}
