/*
 * Gathers the SQL objects of a list of dependency packages by loading every .sql file under the
 * SQL\StoredProcedures, Functions, Views, ViewIndexes and Triggers folders of each package's
 * database directories. Objects are added in dependency-list order. One whose name, ignoring case,
 * is already held by an earlier non-overridden object is marked Overriden, so the first package to
 * define a name wins. Most queries hide overridden objects; GetSQLObjectByFile and
 * GetStandardSQLObjectByName do not.
 */
using GalmeZo.Common;
using GalmeZo.SQLObjects.Common;
using GalmeZo.SQLObjects.Model;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using GalmeZo.Dependency.Common;

namespace GalmeZo.SQLObjects
{
	public class SQLObjectRepository
	{
		public SQLObjectRepository(Command command, IList<PackageEntry> dependencies)
		{
			if (command == null)
				throw new ArgumentNullException(nameof(command));

			if (dependencies == null)
				throw new ArgumentNullException(nameof(dependencies));

			Command = command;
			RunInParallel = !command.DisableParallelProcessing;

			// Loading runs inside the constructor, so any exception raised while reading or
			// parsing a file ends construction.
			IntitializeRepository(dependencies);
		}

		public ICollection<SQLObject> GetSQLObjects()
		{
			return SQLObjects.Where(s => !s.Overriden).ToList();
		}

		public ICollection<SQLObject> GetSQLObjects(SQLObjectType type)
		{
			return SQLObjects.Where(s => !s.Overriden && s.Type == type).ToList();
		}

		public SQLObject GetSQLObjectByName(string strName)
		{
			return SQLObjects.FirstOrDefault(s => !s.Overriden && s.Name.Equals(strName, StringComparison.InvariantCultureIgnoreCase));
		}

		public SQLObject GetSQLObjectByFile(string strFile)
		{
			return SQLObjects.FirstOrDefault(s => CompareFileName(s.File, strFile));
		}

		/// <summary>
		/// Ignores the Overriden flag and skips Indiv objects, returning the first non-Indiv object
		/// with that name in load order.
		/// </summary>
		public SQLObject GetStandardSQLObjectByName(string strName)
		{
			return SQLObjects.FirstOrDefault(s => !s.Indiv && s.Name.Equals(strName, StringComparison.InvariantCultureIgnoreCase));
		}

		/// <summary>
		/// A null or empty text returns every non-overridden object. Otherwise the text is
		/// converted by SearchPattern.WildcardToRegex and matched case-insensitively against Name,
		/// and the results are sorted by Name.
		/// </summary>
		public ICollection<SQLObject> Search(string strText)
		{
			return (from e in (from s in SQLObjects
			                   where !s.Overriden && (string.IsNullOrEmpty(strText) || System.Text.RegularExpressions.Regex.IsMatch(s.Name, SearchPattern.WildcardToRegex(strText), System.Text.RegularExpressions.RegexOptions.IgnoreCase))
			                   select s)
				orderby e.Name
				select e).ToList();
		}

		public ICollection<SQLObject> GetOverridenSQLObjects(SQLObject sqlObject)
		{
			return SQLObjects.Where(e => e.Overriden && e.Name.Equals(sqlObject.Name, StringComparison.OrdinalIgnoreCase)).ToList();
		}

		private ICollection<SQLObject> SQLObjects { get; set; }
		private Command Command { get; }
		private bool RunInParallel { get; }

		/// <summary>
		/// Both paths are simplified first, so one share reached through two host names compares
		/// equal, ignoring case.
		/// </summary>
		private static bool CompareFileName(string sqlFile, string strFile)
		{
			var strSimplifiedSQLFile = GetSimplifiedUNCPath(sqlFile);
			var strSimplifiedFile = GetSimplifiedUNCPath(strFile);
			return string.Equals(strSimplifiedSQLFile, strSimplifiedFile, StringComparison.InvariantCultureIgnoreCase);
		}

		/// <summary>
		/// Convert a UNC path like \\server\share\file.txt to \\host\share\file.txt to allow string comparison for network paths 
		/// with different hostnames, but the same path settings.
		/// </summary>
		/// <param name="strFile"></param>
		/// <returns></returns>
		private static string GetSimplifiedUNCPath(string strFile)
		{
			// Example: \\srv1\data\a.sql has Uri.AbsolutePath "/data/a.sql" and becomes
			// \\host\data\a.sql on Windows. Local paths, and relative paths that Uri rejects, come
			// back unchanged.
			var strSimplifiedFile = strFile;
			if (!string.IsNullOrWhiteSpace(strFile))
			{
				try
				{
					var uriFile = new Uri(strFile);
					if (uriFile.IsUnc)
					{
						strSimplifiedFile = @"\\host" + uriFile.AbsolutePath.Replace('/', Path.DirectorySeparatorChar);
					}
				}
				catch
				{
					// In case 'strFile' is null or another flavor 
					// of an invalid file path we don't want to
					// blow here.
				}
			}

			return strSimplifiedFile;
		}

		private void IntitializeRepository(IList<PackageEntry> dependencies)
		{
			SQLObjects = new List<SQLObject>();

			var sqlFolders = new[] {
				Path.Combine("SQL", "StoredProcedures"),
				Path.Combine("SQL", "Functions"),
				Path.Combine("SQL", "Views"),
				Path.Combine("SQL", "ViewIndexes"),
				Path.Combine("SQL", "Triggers") };

			var filesToLoad = new List<FileToLoad>();
			foreach (var package in dependencies)
			{
				IList<string> databaseDirectories;
				// Local packages may span several directories found from the working directory;
				// other packages use one folder named by the package Id under the Indiv or
				// standard database directory.
				if (package.Local)
				{
					// If the package is local, then the files can be found in the working directory
					databaseDirectories = ManifestHelper.GetDatabaseDirectories(Command.WorkingDirectory);
				}
				else if (package.Indiv)
				{
					databaseDirectories = new List<string> { Path.Combine(Command.IndivDatabaseDirectory, package.Id) };
				}
				else
				{
					databaseDirectories = new List<string> { Path.Combine(Command.DatabaseDirectory, package.Id) };
				}

				// Missing SQL folders are skipped, and nested subfolders are searched too.
				filesToLoad.AddRange(
					from databaseDirectory in databaseDirectories 
					from sqlFolder in sqlFolders.Select(sqlfolder => Path.Combine(databaseDirectory, sqlfolder)).Where(Directory.Exists)
					from file in Directory.GetFiles(sqlFolder, "*.sql", SearchOption.AllDirectories)
					select new FileToLoad { PackageEntry = package, FilePath = file });
			}

			if (RunInParallel)
			{
				// Load sql objects in parallel to keep the duration of processing low.
				var loadedSQLObjects = new ConcurrentDictionary<FileToLoad, SQLObject>();
				Parallel.ForEach(filesToLoad, fileToLoad =>
				{
					var sqlObject = new SQLObject(fileToLoad.FilePath) { PackageId = fileToLoad.PackageEntry.Id, Indiv = fileToLoad.PackageEntry.Indiv };
					loadedSQLObjects.TryAdd(fileToLoad, sqlObject);
				});

				// Override marking runs after loading, in list order, so it matches the sequential
				// branch whatever the thread scheduling.
				foreach (var fileToLoad in filesToLoad)
				{
					if (loadedSQLObjects.TryGetValue(fileToLoad, out var sqlObject))
					{
						if (SQLObjects.Any(s => !s.Overriden && s.Name.Equals(sqlObject.Name, StringComparison.InvariantCultureIgnoreCase)))
						{
							sqlObject.Overriden = true;
						}

						SQLObjects.Add(sqlObject);
					}
				}
			}
			else
			{
				foreach (var sqlObject in filesToLoad.Select(fileToLoad => new SQLObject(fileToLoad.FilePath) { PackageId = fileToLoad.PackageEntry.Id, Indiv = fileToLoad.PackageEntry.Indiv }))
				{
					if (SQLObjects.Any(s => !s.Overriden && s.Name.Equals(sqlObject.Name, StringComparison.InvariantCultureIgnoreCase)))
					{
						sqlObject.Overriden = true;
					}

					SQLObjects.Add(sqlObject);
				}
			}
		}

		/// <summary>
		/// Pairs a file with its package so the loaded object gets that package's Id and Indiv
		/// flag.
		/// </summary>
		private class FileToLoad
		{
			public PackageEntry PackageEntry { get; set; }
			public string FilePath { get; set; }
		}
	}
}
