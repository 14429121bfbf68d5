/*
 * Compares SQL objects defined in package folders with the objects that exist in the database and
 * returns difference records for JSON output. GetSQLObjectDifferences loads the database objects
 * once and builds a repository from the dependency packages. It then runs CheckSQLObjectType for
 * five object folders in every database directory of every package, and that method adds
 * MissingInDatabase or Difference records. Last, it can add OnlyInDatabase records for database
 * objects that no repository object matches by name. All steps share and mutate one differences
 * collection, so the order of packages and folders affects the result.
 */
using GalmeZo.Common;
using GalmeZo.Output.JSON;
using GalmeZo.Dependency.Common;
using GalmeZo.SQLObjects;
using GalmeZo.SQLObjects.Database;
using GalmeZo.SQLObjects.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using GalmeZo.SQLObjects.Common;

namespace GalmeZo.Database.DatabaseDifference
{
    public class SQLObjectDifferenceAnalyzer
    {
        /// <summary>
        /// Set once by the constructor and handed to the data provider and the repository on each
        /// comparison.
        /// </summary>
        private Command Command
        {
            get;
        }
        private IOutput Output
        {
            get;
        }

        public SQLObjectDifferenceAnalyzer(Command command, IOutput output)
        {
            Command = command;
            Output = output;
        }

        /// <summary>
        /// Each flag controls its own kind of record. The package pass runs if either Difference or
        /// MissingInDatabase is set, and inside CheckSQLObjectType each of those flags gates only
        /// its own record. OnlyInDatabase records are added after the package pass, so the removal
        /// of same-named records in that pass never touches them.
        /// </summary>
        public ICollection<JSONDatabaseDifference> GetSQLObjectDifferences(JSONDatabaseDifferenceParam jsonDatabaseDifferenceParam, IList<PackageEntry> dependencies)
        {
            ICollection<JSONDatabaseDifference> differences = new List<JSONDatabaseDifference>();
            SqlDataProvider sqlProvider = new SqlDataProvider(Command, Output);
            ICollection<SQLObject> existingSqlObjects = sqlProvider.GetAllSQLObjects(jsonDatabaseDifferenceParam.IgnorePrefixes);

            SQLObjectRepository sqlObjectRepository = new SQLObjectRepository(Command, dependencies);

            if(jsonDatabaseDifferenceParam.Difference || jsonDatabaseDifferenceParam.MissingInDatabase)
            {
                foreach (PackageEntry package in dependencies)
                {
                    foreach (string strWorkingDirectory in package.GetDatabaseDirectories(Command))
                    {
                        CheckSQLObjectType(jsonDatabaseDifferenceParam, strWorkingDirectory, differences, existingSqlObjects, "StoredProcedures", package, sqlObjectRepository);
                        CheckSQLObjectType(jsonDatabaseDifferenceParam, strWorkingDirectory, differences, existingSqlObjects, "Functions", package, sqlObjectRepository);
                        CheckSQLObjectType(jsonDatabaseDifferenceParam, strWorkingDirectory, differences, existingSqlObjects, "Views", package, sqlObjectRepository);
                        CheckSQLObjectType(jsonDatabaseDifferenceParam, strWorkingDirectory, differences, existingSqlObjects, "ViewIndexes", package, sqlObjectRepository);
                        CheckSQLObjectType(jsonDatabaseDifferenceParam, strWorkingDirectory, differences, existingSqlObjects, "Triggers", package, sqlObjectRepository);
                    }
                }
            }
            if(jsonDatabaseDifferenceParam.OnlyInDatabase)
            {
                if (!string.IsNullOrEmpty(jsonDatabaseDifferenceParam.Name))
                {
                    // If a name is given, the full list loaded earlier is replaced by a search for
                    // that name with '%' appended. The repository side below is not narrowed by
                    // name.
                    existingSqlObjects = sqlProvider.Search(jsonDatabaseDifferenceParam.Name + "%", jsonDatabaseDifferenceParam.IgnorePrefixes, false);
                }

                // The comparer matches on name only, ignoring case and type. A database view that
                // shares its name with a repository procedure is therefore not reported. Except
                // also yields each name from the database side just once.
                foreach (SQLObject sqlObject in existingSqlObjects.Except(sqlObjectRepository.GetSQLObjects(), new PhysicalSQLObjectComparer()))
                {
                    differences.Add(new JSONDatabaseDifference
                    {
                        Difference = "OnlyInDatabase",
                        Name = sqlObject.Name,
                        Group = GetGroup(sqlObject),
                        Type = "SQLObject"
                    });
                }
            }
            return differences;
        }

        /// <summary>
        /// Only repository objects whose file path starts with &lt;dir&gt;\SQL\&lt;strType&gt; are
        /// checked. For example, StoredProcedures selects files under ...\SQL\StoredProcedures.
        /// </summary>
        private void CheckSQLObjectType(JSONDatabaseDifferenceParam jsonDatabaseDifferenceParam, string strWorkingDirectory, ICollection<JSONDatabaseDifference> differences, ICollection<SQLObject> existingSqlObjects, string strType, PackageEntry package, SQLObjectRepository sqlObjectRepository)
        {
            foreach (SQLObject sqlObject in sqlObjectRepository.Search(jsonDatabaseDifferenceParam.Name).Where(s => s.File.StartsWith(Path.Combine(strWorkingDirectory, "SQL", strType))))
            {
                // Any earlier record with this name is dropped, whatever its kind. This means a
                // later package or folder replaces the outcome for that name. If the later copy
                // matches the database, the name ends with no record at all.
                JSONDatabaseDifference jsonDatabaseDifference = differences.FirstOrDefault(s => s.Name.Equals(sqlObject.Name, StringComparison.CurrentCultureIgnoreCase));
                if (jsonDatabaseDifference != null)
                {
                    differences.Remove(jsonDatabaseDifference);
                }

                // A database object counts as the same only if the name matches (current culture,
                // ignoring case) and the type is equal. A same-named object of another type is
                // treated as missing.
                SQLObject sqlObjectDb = existingSqlObjects.FirstOrDefault(s => s.Name.Equals(sqlObject.Name, StringComparison.CurrentCultureIgnoreCase) && s.Type == sqlObject.Type);

                if (sqlObjectDb == null)
                {
                    if (jsonDatabaseDifferenceParam.MissingInDatabase)
                    {
                        differences.Add(new JSONDatabaseDifference
                        {
                            Difference = "MissingInDatabase",
                            Name = sqlObject.Name,
                            Group = GetGroup(sqlObject),
                            File = sqlObject.File,
                            Type = "SQLObject",
                            PackageId = package.Id,
                            Indiv = package.Indiv
                        });
                    }
                }
                else
                {
                    if (jsonDatabaseDifferenceParam.Difference)
                    {
                        Tuple<bool, List<string>> compareResult = sqlObject.CompareDefinition(sqlObjectDb, jsonDatabaseDifferenceParam.IgnoreTrivialDifferences);
                        // The comparison result for view indexes is overwritten as equal, so they
                        // never yield a Difference record. They can still be reported as
                        // MissingInDatabase.
                        if(sqlObject.Type == SQLObjectType.ViewIndex)
                        {
                            compareResult = new Tuple<bool, List<string>>(true, null);
                        }
                        if (!compareResult.Item1)
                        {
                            differences.Add(new JSONDatabaseDifference
                            {
                                Difference = "Difference",
                                DifferenceTypes = compareResult.Item2.ToArray(),
                                Name = sqlObject.Name,
                                Group = GetGroup(sqlObject),
                                File = sqlObject.File,
                                Type = "SQLObject",
                                PackageId = package.Id,
                                Indiv = package.Indiv
                            });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Turns the object type into the group label shown in output. Function, Trigger, View and
        /// ViewIndex each map to their own label, and every other type falls back to
        /// "StoredProcedure".
        /// </summary>
        private string GetGroup(SQLObject sqlObject)
        {
            switch(sqlObject.Type)
            {
                case SQLObjectType.Function:
                    return "Function";
                case SQLObjectType.Trigger:
                    return "Trigger";
                case SQLObjectType.View:
                    return "View";
                case SQLObjectType.ViewIndex:
                    return "ViewIndex";
                default:
                    return "StoredProcedure";
            }
        }

        /// <summary>
        /// Equality uses the name alone (ordinal, ignoring case) and returns false whenever either
        /// side is null, even when both are. The hash uses the upper-cased name, so names that
        /// differ only in case fall into the same bucket.
        /// </summary>
        private class PhysicalSQLObjectComparer : IEqualityComparer<SQLObject>
        {

            public bool Equals(SQLObject x, SQLObject y)
            {
                if (x == null)
                {
                    return false;
                }

                if (y == null)
                {
                    return false;
                }
                return string.Equals(x.Name, y.Name, StringComparison.OrdinalIgnoreCase);
            }

            public int GetHashCode(SQLObject obj)
            {
                return obj.Name.ToUpper().GetHashCode();
            }
        }
    }
}
