using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using GalmeZo.Common;
using GalmeZo.Dependency.Common;
using GalmeZo.DataFile;
using GalmeZo.DataFile.Common;
using GalmeZo.DataFile.Database;
using GalmeZo.DataFile.Model;
using GalmeZo.Output.JSON;
using Microsoft.Data.SqlClient;

namespace GalmeZo.Database.DatabaseDifference
{
    /// <summary>
    /// Comparer that run differential redaltion between database and data files to retrieve differences.
    /// </summary>
    public class DataDifferenceAnalyzer
    {
        /// <summary>
        /// Command that request the run of the differential verification. 
        /// </summary>
        private Command Command { get; }

        /// <summary>
        /// Command output system fow use internally by infrastructure.
        /// </summary>
        private IOutput Output { get; }

        /// <summary>
        /// Create a new object analizer of data difference base on connecton string on <see cref="Command"/> visualizing all outputs by <see cref="output"/>
        /// </summary>
        /// <param name="command">Command that request the run of the differential verification.</param>
        /// <param name="output">Output for feedback messages to user.</param>
        /// <exception cref="ArgumentNullException">Command cannot be null.</exception>
        /// <exception cref="ArgumentNullException">Output cannot be null.</exception>
        public DataDifferenceAnalyzer(Command command, IOutput output)
        {
            // Both the command and the output are required and are kept for the object's lifetime.
            Command = command ?? throw new ArgumentNullException(nameof(command));
            Output = output ?? throw new ArgumentNullException(nameof(output));
        }

        /// <summary>
        /// Run output analize to all packages and return object with difference finded between them and database.
        /// </summary>
        /// <param name="jsonDatabaseDifferenceParam">Filter parameters to only needed differences.</param>
        /// <param name="dependencies">All packages that will be used during difference anlisis.</param>
        /// <returns>Return object with difference finded between data on category and database.</returns>
        public ICollection<JSONDatabaseDifference> GetDataDifferences(JSONDatabaseDifferenceParam jsonDatabaseDifferenceParam, IList<PackageEntry> dependencies)
        {
            // A result is always returned, and it is empty when nothing differs or every category
            // is ignored.
            ICollection<JSONDatabaseDifference> result = new List<JSONDatabaseDifference>();

            List<string> dataCategories = new List<string>();

            // Categories are collected in this order, Base then Standard, and passed to the file
            // manager as an array.
            if (!Command.IgnoreBaseData)
                dataCategories.Add("Base");

            if (!Command.IgnoreStandardData)
                dataCategories.Add("Standard");

            // nothing to do
            if (dataCategories.Count == 0)
                return result;

            // run database verification only do selected data categories, will copy all data to container
            DataFileManager fileManager = new DataFileManager(Command, Output);
            // Only data files of the selected categories, filtered by the parameter name, are
            // loaded into the container.
            Container container = fileManager.LoadContainerWithDataFileFilter(dataCategories.ToArray(), dependencies, jsonDatabaseDifferenceParam.Name);

            // create database connection and run difference verification between database and container data
            using (SqlConnection connection = new SqlConnection(Command.ConnectionString))
            {
                connection.Open();

                // The transaction uses ReadUncommitted so the comparison reads rows that other
                // sessions have not yet committed. It is always rolled back below, so the database
                // is left unchanged whatever the comparison does through the provider.
                SqlTransaction transaction = connection.BeginTransaction(IsolationLevel.ReadUncommitted);

                try
                {
                    SqlDataProvider sqlDataProvider = new SqlDataProvider(Command, Output, connection, transaction);

                    container.CompareOnly(Command, sqlDataProvider);
                    container.BuildDuplicateInformation();

                    // verify all differences founded on containers
                    foreach (Data containerData in container.DataCollection)
                    {
                        foreach (Set set in containerData.Sets)
                        {
                            // A set with only None, Ignore or IgnoreDelete records contributes
                            // nothing and is skipped. An empty set also passes this check, because
                            // All is true on an empty sequence.
                            bool notDifferences = set.Records.All(r => r.Action == DatabaseAction.None || r.Action == DatabaseAction.Ignore || r.Action == DatabaseAction.IgnoreDelete);

                            if (notDifferences)
                                continue;

                            // append set/records to difference
                            
                            if (jsonDatabaseDifferenceParam.MissingInDatabase)
                                AddDataMissing(jsonDatabaseDifferenceParam, set, result, dependencies);

                            // The order of the three calls matters. A file first added as missing
                            // keeps that label only if no orphan or updated records follow. Once a
                            // later call finds the same file, the entry is relabelled
                            // DIFFERENCE_DIFFERENCE.
                            if (jsonDatabaseDifferenceParam.OnlyInDatabase)
                                AddDataOnlyInDatabase(jsonDatabaseDifferenceParam, set, result, dependencies);

                            if (jsonDatabaseDifferenceParam.Difference)
                                AddDataDifferences(jsonDatabaseDifferenceParam, set, result, dependencies);
                        }
                    }

                    // Rolling back on success as well as on failure keeps the analysis read-only
                    // toward the database. Committing here would persist any work done inside the
                    // transaction.
                    transaction.Rollback();
                }
                catch
                {
                    // On failure the transaction is rolled back before the exception is rethrown
                    // unchanged, so callers see the original error.
                    transaction.Rollback();
                    throw;
                }
            }

            return result;
        }

        /// <summary>
        /// Filter all missing inserts on set and append/update into difference result.
        /// </summary>
        /// <param name="param">Filter parameters to only needed differences.</param>
        /// <param name="set">Data container that will be verified.</param>
        /// <param name="differences">Collection of difference entries that will be modified if difference are found.</param>
        /// <param name="dependencies">All packages that will be used during difference anlisis.</param>
        private void AddDataMissing(JSONDatabaseDifferenceParam param, Set set,
            ICollection<JSONDatabaseDifference> differences, IList<PackageEntry> dependencies)
        {
            List<Record> missingRecords = set.Records.Where(r => r.Action == DatabaseAction.Insert).ToList();

            // create new difference entry or update an old one with new data
            if (missingRecords.Any())
            {
                // Distinct collapses records to one entry per data file name, file name and
                // package id, all ignoring case. Group and FilesToLoad do not take part, so the
                // values of the first record of each group are kept.
                DataDifference[] queryDataDifferences = missingRecords.Select(r => new DataDifference()
                {
                    Name = r.Set.Data.DataFileName,
                    Group = r.Set.Data.Template,
                    FileName = r.Set.Data.FileName,
                    PackageId = r.Set.Data.PackageId,
                    FilesToLoad = r.GetFilesToLoad()
                }).Distinct().ToArray();

                for (int i = 0; i < queryDataDifferences.Length; i++)
                {
                    DataDifference diff = queryDataDifferences[i];

                    // Entries are matched by file name alone, ignoring case. Records from several
                    // sets, or from both categories, that share a file name are merged into one
                    // entry.
                    JSONDatabaseDifference difference = differences.FirstOrDefault(d => d.File.Equals(diff.FileName, StringComparison.OrdinalIgnoreCase));

                    if (difference != null)
                    {
                        // The existing entry keeps its Difference label here. A file already
                        // reported as only in database or differing is not turned back into
                        // missing.
                        if (param.DataRecordDifferences)
                        {
                            // DataDifferences is an array, so new record differences are appended
                            // by copying into a list and storing a new array.
                            List<JSONDataRecordDifference> newDifferences = new List<JSONDataRecordDifference>(difference.DataDifferences);

                            newDifferences.AddRange(GetDataRecordDifferences(missingRecords, diff));

                            difference.DataDifferences = newDifferences.ToArray();
                        }
                    }
                    else
                    {
                        // Indiv falls back to false when no dependency has this package id,
                        // ignoring case.
                        PackageEntry entry = dependencies.FirstOrDefault(p => p.Id.Equals(diff.PackageId, StringComparison.OrdinalIgnoreCase));

                        differences.Add(new JSONDatabaseDifference()
                        {
                            Difference = DifferenceConsts.DIFFERENCE_MISSING_IN_DATABASE,
                            File = diff.FileName,
                            Name = diff.Name,
                            Type = DifferenceConsts.DIFFERENCE_TYPE_DATA,
                            Group = diff.Group,
                            PackageId = diff.PackageId,
                            Indiv = entry?.Indiv ?? false,
                            FilesToLoad = diff.FilesToLoad,
                            DataDifferences = param.DataRecordDifferences ? GetDataRecordDifferences(missingRecords, diff) : new JSONDataRecordDifference[] {}
                        });
                    }
                }

            }
        }

        /// <summary>
        /// Filter all orphan deletes on set and append/update into difference result.
        /// </summary>
        /// <param name="param">Filter parameters to only needed differences.</param>
        /// <param name="set">Data container that will be verified.</param>
        /// <param name="differences">Collection of difference entries that will be modified if difference are found.</param>
        /// <param name="dependencies">All packages that will be used during difference anlisis.</param>
        private void AddDataOnlyInDatabase(JSONDatabaseDifferenceParam param, Set set,
            ICollection<JSONDatabaseDifference> differences, IList<PackageEntry> dependencies)
        {
            List<Record> orphanRecords = set.Records.Where(r => r.Action == DatabaseAction.Delete).ToList();

            // create new difference entry or update an old one with new data
            if (orphanRecords.Any())
            {
                DataDifference[] queryDataDifferences = orphanRecords.Select(r => new DataDifference()
                {
                    Name = r.Set.Data.DataFileName,
                    Group = r.Set.Data.Template,
                    FileName = r.Set.Data.FileName,
                    PackageId = r.Set.Data.PackageId,
                    FilesToLoad = r.GetFilesToLoad()
                }).Distinct().ToArray();


                for (int i = 0; i < queryDataDifferences.Length; i++)
                {
                    DataDifference diff = queryDataDifferences[i];

                    JSONDatabaseDifference difference = differences.FirstOrDefault(d => d.File.Equals(diff.FileName, StringComparison.OrdinalIgnoreCase));

                    if (difference != null)
                    {
                        // An existing entry for this file already holds another kind of
                        // difference, so the file as a whole is reported as differing.
                        difference.Difference = DifferenceConsts.DIFFERENCE_DIFFERENCE;

                        if (param.DataRecordDifferences)
                        {

                            List<JSONDataRecordDifference> newDifferences = new List<JSONDataRecordDifference>(difference.DataDifferences);

                            newDifferences.AddRange(GetDataRecordDifferences(orphanRecords, diff));

                            difference.DataDifferences = newDifferences.ToArray();
                        }
                    }
                    else
                    {
                        PackageEntry entry = dependencies.FirstOrDefault(p => p.Id.Equals(diff.PackageId, StringComparison.OrdinalIgnoreCase));

                        differences.Add(new JSONDatabaseDifference()
                        {
                            Difference = DifferenceConsts.DIFFERENCE_ONLY_IN_DATABASE,
                            File = diff.FileName,
                            Name = diff.Name,
                            Type = DifferenceConsts.DIFFERENCE_TYPE_DATA,
                            Group = diff.Group,
                            PackageId = diff.PackageId,
                            Indiv = entry?.Indiv ?? false,
                            FilesToLoad = diff.FilesToLoad,
                            DataDifferences = param.DataRecordDifferences ? GetDataRecordDifferences(orphanRecords, diff) : new JSONDataRecordDifference[] {}
                        });
                    }
                }

            }
        }

        /// <summary>
        /// Filter all conflits on updates on set and append/update into difference result.
        /// </summary>
        /// <param name="param">Filter parameters to only needed differences.</param>
        /// <param name="set">Data container that will be verified.</param>
        /// <param name="differences">Collection of difference entries that will be modified if difference are found.</param>
        /// <param name="dependencies">All packages that will be used during difference anlisis.</param>
        private void AddDataDifferences(JSONDatabaseDifferenceParam param, Set set,
            ICollection<JSONDatabaseDifference> differences, IList<PackageEntry> dependencies)
        {
            List<Record> conflictsRecords = set.Records.Where(r => r.Action == DatabaseAction.Update).ToList();

            // create new difference entry or update an old one with new data
            if (conflictsRecords.Any())
            {
                DataDifference[] queryDataDifferences = conflictsRecords.Select(r => new DataDifference()
                {
                    Name = r.Set.Data.DataFileName,
                    Group = r.Set.Data.Template,
                    FileName = r.Set.Data.FileName,
                    PackageId = r.Set.Data.PackageId,
                    FilesToLoad = r.GetFilesToLoad()
                }).Distinct().ToArray();


                for (int i = 0; i < queryDataDifferences.Length; i++)
                {
                    DataDifference diff = queryDataDifferences[i];

                    JSONDatabaseDifference difference = differences.FirstOrDefault(d => d.File.Equals(diff.FileName, StringComparison.OrdinalIgnoreCase));

                    if (difference != null)
                    {
                        // As with orphan records, a file already listed for another reason is
                        // relabelled as differing.
                        difference.Difference = DifferenceConsts.DIFFERENCE_DIFFERENCE;

                        if (param.DataRecordDifferences)
                        {

                            List<JSONDataRecordDifference> newDifferences = new List<JSONDataRecordDifference>(difference.DataDifferences);

                            newDifferences.AddRange(GetDataRecordDifferences(conflictsRecords, diff));

                            difference.DataDifferences = newDifferences.ToArray();
                        }
                    }
                    else
                    {
                        PackageEntry entry = dependencies.FirstOrDefault(p => p.Id.Equals(diff.PackageId, StringComparison.OrdinalIgnoreCase));

                        differences.Add(new JSONDatabaseDifference()
                        {
                            Difference = DifferenceConsts.DIFFERENCE_DIFFERENCE,
                            File = diff.FileName,
                            Name = diff.Name,
                            Type = DifferenceConsts.DIFFERENCE_TYPE_DATA,
                            Group = diff.Group,
                            PackageId = diff.PackageId,
                            Indiv = entry?.Indiv ?? false,
                            FilesToLoad = diff.FilesToLoad,
                            DataDifferences = param.DataRecordDifferences ? GetDataRecordDifferences(conflictsRecords, diff) : new JSONDataRecordDifference[] {}
                        });
                    }
                }
            }
        }

        /// <summary>
        /// From all <param name="differenceRecords"/> filter only the values from data container 
        /// with the same name of <param name="diff"/> parameter and returns it on a diffence Json format.
        /// </summary>
        /// <param name="differenceRecords">Records with differences.</param>
        /// <param name="diff">Difference used as filter parameter to get only records using the same file and package.</param>
        /// <returns>Return list of all differences on Json format.</returns>
        private static JSONDataRecordDifference[] GetDataRecordDifferences(List<Record> differenceRecords, DataDifference diff)
        {
            // Only records whose data file name, file name and package id equal those of diff are
            // reported, so one call over all records yields the rows for a single file.
            return differenceRecords.Where(r => r.Set.Data.DataFileName == diff.Name && r.Set.Data.FileName == diff.FileName && r.Set.Data.PackageId == diff.PackageId).Select(r => new JSONDataRecordDifference()
            {
                Entity = r.Set.Table.Name,
                Key = r.GetPrettyKeyString(),
                Difference = GetDifferenceType(r),
                ColumnDifferences = r.Action == DatabaseAction.Update ? r.GetColumnsWithChanges(false).Select(c => new JSONDataColumnDifference()
                {
                    Column = c.Name,
                    ApplicationValue = r.GetValue(c, RecordVersion.Container).ToString(),
                    DatabaseValue = r.GetValue(c, RecordVersion.Current).ToString()
                }).ToArray() : new JSONDataColumnDifference[] {}
            }).ToArray();
        }

        /// <summary>
        /// Difference type of record Setting to json text format repecting <see cref="DifferenceConsts"/>.
        /// </summary>
        /// <param name="record">Record to analize</param>
        /// <returns>Difference type of record follow by <see cref="DifferenceConsts"/>.</returns>
        private static string GetDifferenceType(Record record)
        {
            // A null record, or any action other than Insert, Delete or Update, yields an empty
            // string rather than a difference type.
            if (record == null)
                return string.Empty;

            switch (record.Action)
            {
                case DatabaseAction.Insert:
                    return DifferenceConsts.DIFFERENCE_MISSING_IN_DATABASE;
                case DatabaseAction.Delete:
                    return DifferenceConsts.DIFFERENCE_ONLY_IN_DATABASE;
                case DatabaseAction.Update:
                    return DifferenceConsts.DIFFERENCE_DIFFERENCE;
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Class for format of json data using to file and value diferences.
        /// </summary>
        private class DataDifference : IEquatable<DataDifference>
        {
            /// <summary>
            /// Name data file.
            /// </summary>
            public string Name { get; set; }

            /// <summary>
            /// Group of data file.
            /// </summary>
            public string Group { get; set; }

            /// <summary>
            /// FileName of data file.
            /// </summary>
            public string FileName { get; set; }

            /// <summary>
            /// Package Id of data file.
            /// </summary>
            public string PackageId { get; set; }

            /// <summary>
            /// Files to load for the data file.
            /// </summary>
            public string[] FilesToLoad { get; set; }

            public bool Equals(DataDifference other)
            {
                if (other == null)
                {
                    return false;
                }

                // Optimization for a common success case.
                if (ReferenceEquals(this, other))
                {
                    return true;
                }

                // Two entries are equal when data file name, file name and package id match
                // ignoring case. Group and FilesToLoad are not compared.
                return string.Equals(Name, other.Name, StringComparison.OrdinalIgnoreCase) && string.Equals(FileName, other.FileName, StringComparison.OrdinalIgnoreCase) && string.Equals(PackageId, other.PackageId, StringComparison.OrdinalIgnoreCase);
            }

            public override bool Equals(object obj)
            {
                if (ReferenceEquals(null, obj))
                {
                    return false;
                }

                // Optimization for a common success case.
                if (ReferenceEquals(this, obj))
                {
                    return true;
                }

                // If run-time types are not exactly the same, return false.
                if (obj.GetType() != this.GetType())
                {
                    return false;
                }

                return Equals((DataDifference)obj);
            }

            public override int GetHashCode()
            {
                unchecked
                {
                    int hashCode = (Name != null ? Name.GetHashCode() : 0);
                    // The running hash is multiplied by 397 and XORed with the next field, and a
                    // null field counts as 0. The unchecked block lets the multiplication wrap on
                    // overflow instead of throwing.
                    hashCode = (hashCode * 397) ^ (FileName != null ? FileName.GetHashCode() : 0);
                    hashCode = (hashCode * 397) ^ (PackageId != null ? PackageId.GetHashCode() : 0);
                    return hashCode;
                }
            }
        }
    }
}
