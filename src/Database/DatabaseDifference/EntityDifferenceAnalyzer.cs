/*
 * Compares the entities of the data model with the tables read from a database and returns one
 * JSONDatabaseDifference per reported table. GetEntityDifferences loads the database entities
 * once. It then walks model entities, taken either from a name search through CheckEntity or from
 * the Data/Model files of each dependency's database directories, and in both cases calls
 * CompareEntity to turn field, order, padding, relation and index mismatches into difference kind
 * strings. A last pass lists database tables that no existing model entity matches by physical
 * name. GetFilesToLoad attaches the paths of a reported entity and of its related entities.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using GalmeZo.Common;
using GalmeZo.DataModel.Common;
using GalmeZo.DataModel.Database;
using GalmeZo.DataModel.Model;
using Index = GalmeZo.DataModel.Model.Index;
using GalmeZo.Dependency.Common;
using GalmeZo.Output.JSON;

namespace GalmeZo.Database.DatabaseDifference
{
    public class EntityDifferenceAnalyzer
    {
        /// <summary>
        /// Equality comparer used by Enumerable.Except in the OnlyInDatabase pass, where two
        /// entities count as the same table when their physical names match without regard to case.
        /// </summary>
        private class PhysicalEntityComparer : IEqualityComparer<Entity>
        {
            public bool Equals(Entity x, Entity y)
            {
                // An entity without SQLEntity never equals anything, not even itself, so it can
                // never remove a database entity in Except.
                if (x?.SQLEntity == null)
                    return false;
                if (y?.SQLEntity == null)
                    return false;

                return string.Equals(x.SQLEntity.PhysName, y.SQLEntity.PhysName, StringComparison.OrdinalIgnoreCase);
            }

            // If Equals() returns true for a pair of objects 
            // then GetHashCode() must return the same value for these objects.
            public int GetHashCode(Entity obj)
            {
                // Upper-casing makes names that differ only in case, such as "Orders" and
                // "ORDERS", hash alike, which Except needs for the case-insensitive Equals to be
                // reached.
                int hashPhysName = obj.SQLEntity.PhysName.ToUpper().GetHashCode();

                return hashPhysName;
            }
        }
        /// <summary>
        /// Passed to SqlDataProvider for reading the database and to
        /// PackageEntry.GetDatabaseDirectories for locating model files.
        /// </summary>
        private Command Command { get; }
        /// <summary>
        /// Source of model entities: name search, per-file resolution, the full entity list, and
        /// resolution of related entities for relations and file lists.
        /// </summary>
        private IModelRepository DataModelRepository { get; }

        /// <summary>
        /// Both dependencies are required; a null argument throws ArgumentNullException before any
        /// state is set.
        /// </summary>
        public EntityDifferenceAnalyzer(Command command, IModelRepository dataModelRepository)
        {
            if (command == null)
                throw new ArgumentNullException("command");
            if (dataModelRepository == null)
                throw new ArgumentNullException("dataModelRepository");
            Command = command;
            DataModelRepository = dataModelRepository;
        }

        /// <summary>
        /// Runs up to two passes, chosen by the parameter flags. The model-side pass runs when
        /// MissingInDatabase or Difference is set, and the database-side pass runs when
        /// OnlyInDatabase is set. Entries appear in the order they were added, model-side first.
        /// </summary>
        public ICollection<JSONDatabaseDifference> GetEntityDifferences(JSONDatabaseDifferenceParam jsonDatabaseDifferenceParam, IList<PackageEntry> dependencies)
        {
            ICollection<JSONDatabaseDifference> differences = new List<JSONDatabaseDifference>();

            var sqlProvider = new SqlDataProvider(Command);

            // Read once and shared by both passes; the OnlyInDatabase pass later replaces this
            // variable with a filtered, sorted copy.
            var dbEntities = sqlProvider.GetAllEntities(jsonDatabaseDifferenceParam.IgnorePrefixes, "dbo");

            if (jsonDatabaseDifferenceParam.MissingInDatabase || jsonDatabaseDifferenceParam.Difference)
            {
                // With a name, only the entities matched by Search are checked, and CheckEntity
                // reports both missing and differing tables whatever the two flags say. Without a
                // name, every model file of every dependency is scanned.
                if (!string.IsNullOrEmpty(jsonDatabaseDifferenceParam.Name))
                {
                    var entities = DataModelRepository.Search(jsonDatabaseDifferenceParam.Name);

                    foreach (var entity in entities)
                        CheckEntity(entity, dependencies, dbEntities, differences, jsonDatabaseDifferenceParam);
                }
                else
                {
                    // The owning dependency is known here, so its Id and Indiv go straight into
                    // each entry instead of being looked up as CheckEntity does.
                    foreach (var dependency in dependencies)
                    {
                        var dirs = dependency.GetDatabaseDirectories(Command);
                        foreach (var dir in dirs)
                        {
                            var dataModelPath = Path.Combine(dir, "Data", "Model");
                            // Directories without a Data/Model folder are skipped silently.
                            if (!Directory.Exists(dataModelPath)) continue;

                            var scriptFiles = Directory.GetFiles(dataModelPath);
                            foreach (var file in scriptFiles)
                            {
                                var entities = DataModelRepository.ResolveByFile(file);
                                if (entities == null || !entities.Any()) continue;
                                // Only entities whose SQL table exists and whose type is Data or
                                // Code are compared. A null Type becomes the enum default through
                                // GetValueOrDefault.
                                foreach (var entity in entities.Where(e => e.SQLEntity != null && e.SQLEntity.Exists && (e.Type.GetValueOrDefault() == TableType.Data || e.Type.GetValueOrDefault() == TableType.Code)))
                                {
                                    //delete difference if exists because it already exists
                                    var oldDifference = differences.FirstOrDefault(d => d.Name.Equals(entity.SQLEntity.PhysName, StringComparison.OrdinalIgnoreCase));
                                    // Because an older entry with the same physical name is
                                    // dropped first, a table defined in several files or packages
                                    // is reported only once, by the last file processed.
                                    if (oldDifference != null)
                                    {
                                        differences.Remove(oldDifference);
                                    }

                                    //check entity
                                    var dbEntity = dbEntities.FirstOrDefault(e => e.SQLEntity.PhysName.Equals(entity.SQLEntity.PhysName, StringComparison.OrdinalIgnoreCase));
                                    // The database entity is found by physical name without regard
                                    // to case; no match means the table is absent from the
                                    // database.
                                    if (dbEntity == null)
                                    {
                                        if (jsonDatabaseDifferenceParam.MissingInDatabase)
                                            differences.Add(new JSONDatabaseDifference
                                            {
                                                Difference = "MissingInDatabase",
                                                Name = entity.SQLEntity.PhysName,
                                                Group = GetGroup(entity),
                                                File = entity.Path,
                                                Type = "Entity",
                                                PackageId = dependency.Id,
                                                Indiv = dependency.Indiv,
                                                FilesToLoad = GetFilesToLoad(entity)
                                            });
                                    }
                                    else
                                    {
                                        if (jsonDatabaseDifferenceParam.Difference)
                                        {
                                            // compare is true only when CompareEntity found no
                                            // difference; listDifferences carries the kind strings
                                            // for the entry.
                                            var (compare, listDifferences) = CompareEntity(entity, dbEntity, jsonDatabaseDifferenceParam);
                                            if (!compare)
                                            {
                                                differences.Add(new JSONDatabaseDifference
                                                {
                                                    Difference = "Difference",
                                                    Name = entity.SQLEntity.PhysName,
                                                    Group = GetGroup(entity),
                                                    File = entity.Path,
                                                    Type = "Entity",
                                                    PackageId = dependency.Id,
                                                    Indiv = dependency.Indiv,
                                                    DifferenceTypes = listDifferences.ToArray(),
                                                    FilesToLoad = GetFilesToLoad(entity)
                                                });
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Reports database tables that have no existing model entity, optionally narrowed by
            // the Name wildcard.
            if (jsonDatabaseDifferenceParam.OnlyInDatabase)
            {
                // Takes every model entity, not only the ones matched by Name, so a table is only
                // reported when it is missing from the whole model.
                var entitesInDataModel = DataModelRepository.GetEntities();


                // The wildcard in Name becomes a regex through SearchPattern.WildcardToRegex and
                // is matched ignoring case; sorting by name makes the output order stable.
                dbEntities = dbEntities
                    .Where(e => string.IsNullOrEmpty(jsonDatabaseDifferenceParam.Name) ||
                                Regex.IsMatch(e.SQLEntity.PhysName, SearchPattern.WildcardToRegex(jsonDatabaseDifferenceParam.Name),
                                    RegexOptions.IgnoreCase))
                    .OrderBy(e => e.SQLEntity.PhysName)
                    .ToList();
                // Except yields distinct elements under PhysicalEntityComparer, so duplicate
                // database names collapse to one entry. The adnVersion table is never reported.
                foreach (var dbEntity in dbEntities.Except(entitesInDataModel.Where(e => e.SQLEntity != null && e.SQLEntity.Exists), new PhysicalEntityComparer()).ToList())
                    if (!dbEntity.SQLEntity.PhysName.Equals("adnVersion", StringComparison.OrdinalIgnoreCase))
                        differences.Add(new JSONDatabaseDifference
                        {
                            Difference = "OnlyInDatabase",
                            Name = dbEntity.SQLEntity.PhysName,
                            Group = GetGroup(dbEntity),
                            Type = "Entity",
                            FilesToLoad = GetFilesToLoad(dbEntity)
                        });
            }

            return differences;
        }

        /// <summary>
        /// A Code type gives "Code"; any other value, null included, gives "Data".
        /// </summary>
        private string GetGroup(Entity entity)
        {
            if (entity.Type==TableType.Code)
            {
                return "Code";
            }
            else
            {
                return "Data";
            }
        }

        /// <summary>
        /// Compares one searched model entity and adds at most one entry; unlike the per-file pass,
        /// it applies no type or Exists filter and sets no Group.
        /// </summary>
        private void CheckEntity(Entity entity, ICollection<PackageEntry> dependencies, ICollection<Entity> dbEntities, ICollection<JSONDatabaseDifference> differences, JSONDatabaseDifferenceParam param)
        {
            if (entity?.SQLEntity == null)
                return;

            // The owning package is found by exact Id equality; when none matches, Indiv defaults
            // to false and PackageId is still taken from the entity.
            var refPackage = dependencies.FirstOrDefault(p => p.Id.Equals(entity.PackageId));
            var refIndiv = refPackage == null ? false : refPackage.Indiv;

            var dbEntity = dbEntities.FirstOrDefault(e => e.SQLEntity.PhysName.Equals(entity.SQLEntity.PhysName, StringComparison.OrdinalIgnoreCase));
            if (dbEntity == null)
            {
                differences.Add(new JSONDatabaseDifference
                {
                    Difference = "MissingInDatabase",
                    Name = entity.SQLEntity.PhysName,
                    File = entity.Path,
                    Type = "Entity",
                    PackageId = entity.PackageId,
                    Indiv = refIndiv,
                    FilesToLoad = GetFilesToLoad(entity)
                });
                // A missing table ends the check here, since there is nothing to compare against.
                return;
            }

            var (compare, listDifferences) = CompareEntity(entity, dbEntity, param);

            if (compare)
                return;

            differences.Add(new JSONDatabaseDifference
            {
                Difference = "Difference",
                Name = entity.SQLEntity.PhysName,
                File = entity.Path,
                Type = "Entity",
                PackageId = entity.PackageId,
                Indiv = refIndiv,
                DifferenceTypes = listDifferences.ToArray(),
                FilesToLoad = GetFilesToLoad(entity)
            });
        }

        /// <summary>
        /// Returns true only when the physical names and primary-key clustering match and no
        /// difference kind was recorded. The list can hold "Trivial" up to three times, once each
        /// from relation names, index names and fill factors.
        /// </summary>
        private (bool, List<string>) CompareEntity(Entity entity, Entity dbEntity, JSONDatabaseDifferenceParam param)
        {
            var listDifferences = new List<string>();

            // Two null entities count as equal and one null as different, in both cases with an
            // empty kind list.
            if (entity == null && dbEntity == null)
                return (true, listDifferences);
            if (entity == null || dbEntity == null)
                return (false, listDifferences);

            try
            {
                // A mismatch in primary-key clustering adds no kind string, so it shows up as a
                // Difference entry whose DifferenceTypes may be empty.
                var entityName = entity.SQLEntity.PhysName.Equals(dbEntity.SQLEntity.PhysName, StringComparison.OrdinalIgnoreCase);
                if (entityName)
                    entityName &= entity.SQLEntity.IsPKeyClustered == dbEntity.SQLEntity.IsPKeyClustered;

                // Only fields whose SQL column exists take part in the field, order and padding
                // checks.
                var fieldsEntity = entity.Fields.Where(f => f.SQLField != null && f.SQLField.Exists).ToList();
                var fieldsDbEntity = dbEntity.Fields.Where(f => f.SQLField != null && f.SQLField.Exists).ToList();

                // Counts must match first; then each model field needs a database field with the
                // same key flag, name (SQL name, else model name), parsed SQL type, nullability
                // and default value. For example, a model column int NOT NULL against a database
                // column int NULL fails and adds "Field".
                var fieldNames = fieldsEntity.Count == fieldsDbEntity.Count;
                if (fieldNames)
                    fieldNames &= fieldsEntity.All(
                        f => fieldsDbEntity.Any(
                            f2 => f.IsPrimaryKey == f2.IsPrimaryKey
                            && (!string.IsNullOrEmpty(f.SQLField.Name) ? f.SQLField.Name : f.Name).Equals(f2.Name, StringComparison.OrdinalIgnoreCase)
                            && SQLType.Parse(f.SQLField.DataType).ToString().Equals(SQLType.Parse(f2.SQLField.DataType).ToString(), StringComparison.OrdinalIgnoreCase)
                            && f.SQLField.AllowsNull == f2.SQLField.AllowsNull
                            && SQLField.CompareDefaultValues(f.SQLField.DefaultValue, f2.SQLField.DefaultValue))
                    );

                if (!fieldNames)
                {
                    listDifferences.Add("Field");
                }

                // Ordering is checked separately, so a table with the same columns in another
                // order gets "EntityFieldOrder" but not "Field".
                if (!IsFieldOrderSame(fieldsEntity, fieldsDbEntity))
                {
                    listDifferences.Add("EntityFieldOrder");
                }

                //if differences in ANSIPadding, entity must be updated
                if (param.CheckANSIPadding && fieldsEntity.Any(f => fieldsDbEntity.Any(f2 => (!string.IsNullOrEmpty(f.SQLField.Name) ? f.SQLField.Name : f.Name).Equals(f2.Name, StringComparison.OrdinalIgnoreCase) && f.SQLField.ANSIPaddingOff != f2.SQLField.ANSIPaddingOff)))
                {
                    // Only fields present on both sides by name are compared for their ANSI
                    // padding setting; fields missing on one side are covered by "Field".
                    listDifferences.Add("ANSIPadding");
                }

                // Counts existing relations first; then each model relation needs a database
                // relation with equal delete and update rules, the same field list, and a
                // referenced table whose resolved physical name equals the database relation's
                // RefEntity. An unresolvable model reference never matches.
                var countRelations = entity.Relations.Count(r => r.SQLRelation != null && r.SQLRelation.Exists) == dbEntity.Relations.Count(r => r.SQLRelation != null && r.SQLRelation.Exists);
                var relationTrivial = true;
                if (countRelations)
                {
                    countRelations &= entity.Relations.Where(rl => rl.SQLRelation != null && rl.SQLRelation.Exists).Select(r => new { relation = r, refEntity = DataModelRepository.Resolve(r.RefEntity) })
                        .All(r => dbEntity.Relations.Where(rl => rl.SQLRelation != null && rl.SQLRelation.Exists).Any(r2 =>
                            r.relation.SQLRelation.DeleteRule == r2.SQLRelation.DeleteRule
                            && r.relation.SQLRelation.UpdateRule == r2.SQLRelation.UpdateRule
                            && r.refEntity != null && r.refEntity.SQLEntity.PhysName.Equals(r2.RefEntity)
                            && BuildSQLRelationFieldString(r.relation).Equals(BuildSQLRelationFieldString(r2), StringComparison.OrdinalIgnoreCase))
                        );
                    // Checks only relation names, SQL name first, else model name. It runs only
                    // when the relation counts match, so with differing counts "Trivial" is not
                    // added for relations.
                    relationTrivial = entity.Relations.Where(rl => rl.SQLRelation != null && rl.SQLRelation.Exists).Select(r => new { relation = r, refEntity = DataModelRepository.Resolve(r.RefEntity) })
                        .All(r => dbEntity.Relations.Where(rl => rl.SQLRelation != null && rl.SQLRelation.Exists).Any(r2 =>
                            (!string.IsNullOrEmpty(r.relation.SQLRelation.Name) ? r.relation.SQLRelation.Name : r.relation.Name).Equals(r2.SQLRelation.Name, StringComparison.OrdinalIgnoreCase))
                        );
                }

                if (!countRelations)
                {
                    listDifferences.Add("Relation");
                }

                // A relation whose structure matches but whose name differs yields only "Trivial".
                if (!relationTrivial)
                {
                    listDifferences.Add("Trivial");
                }


                // The filtering builds new lists, so the entities' own Indexes collections stay
                // unchanged; with a flag off, full-text or XML indexes are ignored on both sides.
                var indexes = entity.Indexes;
                var dbIndexes = dbEntity.Indexes;
                if (!param.CheckFullTextIndexes)
                {
                    indexes = indexes.Where(i => !i.IsFullText).ToList();
                    dbIndexes = dbIndexes.Where(i => !i.IsFullText).ToList();
                }
                if (!param.CheckXMLIndexes)
                {
                    indexes = indexes.Where(i => !i.IsXML).ToList();
                    dbIndexes = dbIndexes.Where(i => !i.IsXML).ToList();
                }

                // After the counts match, each existing model index needs a database index alike
                // in unique-constraint, clustered, full-text and XML flags, normalized filter,
                // full-text key index and field string.
                var countIndexes = indexes.Count(i => i.SQLIndex != null && i.SQLIndex.Exists) == dbIndexes.Count(i => i.SQLIndex != null && i.SQLIndex.Exists);
                var indexTrivial = true;
                if (countIndexes)
                {
                    countIndexes &= indexes
                        .Where(ix => ix.SQLIndex != null && ix.SQLIndex.Exists)
                        .All(i => dbIndexes
                            .Where(ix2 => ix2.SQLIndex != null && ix2.SQLIndex.Exists)
                            .Any(i2 =>
                                i.IsUniqueConstraint == i2.IsUniqueConstraint
                                && i.SQLIndex.IsClustered == i2.SQLIndex.IsClustered
                                && i.IsFullText == i2.IsFullText
                                && i.IsXML == i2.IsXML
                                && String.Equals(UnifyIndexFilter(i.SQLIndex.Filter), UnifyIndexFilter(i2.SQLIndex.Filter), StringComparison.OrdinalIgnoreCase)
                                && String.Equals(i.SQLIndex.FullTextKeyIndex, i2.SQLIndex.FullTextKeyIndex, StringComparison.OrdinalIgnoreCase)
                                && BuildSQLIndexFieldString(i).Equals(BuildSQLIndexFieldString(i2), StringComparison.OrdinalIgnoreCase))
                            );

                    // Full-text model indexes are left out of the name check; like relations, this
                    // runs only when the index counts match.
                    indexTrivial &= indexes
                        .Where(ix => !ix.IsFullText && ix.SQLIndex != null && ix.SQLIndex.Exists)
                        .All(i => dbIndexes
                            .Where(ix2 => ix2.SQLIndex != null && ix2.SQLIndex.Exists)
                            .Any(i2 =>
                                (!string.IsNullOrEmpty(i.SQLIndex.Name) ? i.SQLIndex.Name : i.Name).Equals(i2.Name, StringComparison.OrdinalIgnoreCase))
                            );
                }

                if (!countIndexes)
                {
                    listDifferences.Add("Index");
                }

                if (!indexTrivial)
                {
                    listDifferences.Add("Trivial");
                }

                // IgnoreTrivialDifferences suppresses only this fill-factor check; "Trivial"
                // entries from relation and index names are still added.
                if (!param.IgnoreTrivialDifferences)
                {

                    // Takes the existing model indexes whose Name matches a database index by SQL
                    // name or name. Each needs a database index of the same name with a fill
                    // factor accepted by CheckValidFillFactor, otherwise "Trivial" is added.
                    if (!indexes
                        .Where(ix => ix.SQLIndex != null && ix.SQLIndex.Exists)
                        .Where(ix => dbIndexes
                            .Any(i => (!string.IsNullOrEmpty(i.SQLIndex.Name) ? i.SQLIndex.Name : i.Name).Equals(ix.Name, StringComparison.OrdinalIgnoreCase)))
                        .All(i => dbIndexes
                            .Where(ix2 => ix2.SQLIndex != null && ix2.SQLIndex.Exists)
                            .Any(i2 =>
                                (!string.IsNullOrEmpty(i.SQLIndex.Name) ? i.SQLIndex.Name : i.Name).Equals(i2.Name, StringComparison.OrdinalIgnoreCase)
                                && CheckValidFillFactor(i, i2, param.ValidFillFactors)))
                        )
                    {
                        listDifferences.Add("Trivial");
                    }
                }

                // Any kind string, even only "Trivial", makes the result false, so
                // IgnoreTrivialDifferences cannot hide name differences.
                return (entityName && !listDifferences.Any(), listDifferences);
            }
            catch
            {
                // Any exception during comparison counts as a difference and returns the kinds
                // gathered up to that point.
                return (false, listDifferences);
            }
        }

        /// <summary>
        /// Normalizes an index filter so that bracket, parenthesis and spacing variants compare
        /// equal.
        /// </summary>
        private string UnifyIndexFilter(string strIndexFilter)
        {
            if (String.IsNullOrWhiteSpace(strIndexFilter))
                return null;

            // For example "([Active] = (1))" becomes "Active=1". Empty or whitespace filters
            // return null, so two unfiltered indexes compare equal through String.Equals.
            return strIndexFilter.Replace("[", "").Replace("]", "").Replace("(", "").Replace(")", "").Replace(" ", "");
        }

        /// <summary>
        /// Decides whether a model index and a database index have compatible fill factors.
        /// </summary>
        private bool CheckValidFillFactor(Index index1, Index index2, int[] validFillFactors)
        {
            // A database fill factor listed in validFillFactors is accepted whatever the model
            // says.
            if (validFillFactors != null && validFillFactors.Any(f => f == index2.SQLIndex.FillFactor))
                return true;

            // Null becomes 0 and both are taken modulo 100, so 0, null and 100 all match, while 80
            // against 90 does not.
            return index1.SQLIndex.FillFactor.GetValueOrDefault() % 100 == index2.SQLIndex.FillFactor.GetValueOrDefault() % 100;
        }


        /// <summary>
        /// Compares column order using only the columns present on both sides. For model A,B,C
        /// against database B,A,D, the strings are "A,B" and "B,A", so the order differs.
        /// </summary>
        private bool IsFieldOrderSame(List<Field> fieldsEntity, List<Field> fieldsDbEntity)
        {
            var entityOrderString = String.Join(",", fieldsEntity.Where(f => fieldsDbEntity.Any(f2 => (!string.IsNullOrEmpty(f.SQLField.Name) ? f.SQLField.Name : f.Name).Equals(f2.Name, StringComparison.OrdinalIgnoreCase))).Select(f => (!string.IsNullOrEmpty(f.SQLField.Name) ? f.SQLField.Name : f.Name).ToUpper()));
            var dbEntityOrderString = String.Join(",", fieldsDbEntity.Where(f => fieldsEntity.Any(f2 => (!string.IsNullOrEmpty(f2.SQLField.Name) ? f2.SQLField.Name : f2.Name).Equals(f.Name, StringComparison.OrdinalIgnoreCase))).Select(f => f.Name.ToUpper()));
            return entityOrderString == dbEntityOrderString;
        }

        /// <summary>
        /// Comma-joined column names in the relation's own field order, SQL name first; a null
        /// relation gives an empty string.
        /// </summary>
        private string BuildSQLRelationFieldString(Relation relation)
        {
            if (relation == null)
                return string.Empty;

            return string.Join(",", relation.Fields.Select(rf => !string.IsNullOrEmpty(rf.Field.SQLField.Name) ? rf.Field.SQLField.Name : rf.Field.Name));
        }

        /// <summary>
        /// Builds a text key of an index's columns for case-insensitive comparison between model
        /// and database indexes.
        /// </summary>
        private string BuildSQLIndexFieldString(Index index)
        {
            if (index == null)
                return string.Empty;

            // SQL Server can not have the same field with different include setting in one index,
            // so we have to build the two strings seperately for a correct comparison in SQL
            //Ordering for Fulltextsearch Columns (01.04.2015)
            if (index.IsFullText)
            {
                // Full-text columns are sorted by model field name, and columns with empty Options
                // are left out entirely; each kept column is written as name(options).
                var fieldNameIndex = string.Join(",",
                    index.Fields.OrderBy(f => f.Field.Name).Where(i => !string.IsNullOrWhiteSpace(i.Options)).Select(ixf => (!string.IsNullOrEmpty(ixf.Field.SQLField.Name) ? ixf.Field.SQLField.Name : ixf.Field.Name) + "(" + ixf.Options + ")"));

                var fieldInclude = string.Join(",",
                    index.Fields.OrderBy(f => f.Field.Name).Where(i => !string.IsNullOrWhiteSpace(i.Options)).Select(ixf => (!string.IsNullOrEmpty(ixf.Field.SQLField.Name) ? ixf.Field.SQLField.Name : ixf.Field.Name) ?? ""));

                // string.Join with a single object calls its ToString, and an anonymous type
                // prints as "{ fieldWithoutInclude = ..., fieldWithInclude = ... }", so both parts
                // end up in one key.
                return string.Join(",", new { fieldWithoutInclude = fieldInclude, fieldWithInclude = fieldNameIndex });
            }
            else
            {
                // Key columns keep their declared order; included columns are marked with "(I)",
                // so a key of A,B with include C gives "{ fieldWithoutInclude = A,B,
                // fieldWithInclude = C(I) }".
                var fieldNameIndex = string.Join(",",
                    index.Fields.Where(i => !i.IsInclude).Select(ixf => (!string.IsNullOrEmpty(ixf.Field.SQLField.Name) ? ixf.Field.SQLField.Name : ixf.Field.Name) ?? ""));

                var fieldNameInclude = string.Join(",",
                    index.Fields.Where(i => i.IsInclude).Select(ixf => (!string.IsNullOrEmpty(ixf.Field.SQLField.Name) ? ixf.Field.SQLField.Name : ixf.Field.Name) + "(I)"));

                return string.Join(",", new { fieldWithoutInclude = fieldNameIndex, fieldWithInclude = fieldNameInclude });
            }
        }

        /// <summary>
        /// The entity's own path comes first, followed by the paths of the entities its relations
        /// refer to.
        /// </summary>
        private string[] GetFilesToLoad(Entity entity)
        {
            var retVal = new List<string> { entity.Path };

            if (entity.Relations != null && entity.Relations.Count > 0)
            {
                // Each reference is resolved by name first, then by physical name; unresolved
                // references are skipped.
                retVal.AddRange(entity.Relations.Select(entityRelation => DataModelRepository.Resolve(entityRelation.RefEntity) ?? DataModelRepository.ResolveByPhysName(entityRelation.RefEntity)).Where(refEntity => refEntity != null).Select(refEntity => refEntity.Path).ToList());
            }
            // Distinct keeps the first occurrence, so the entity's own path stays in front even
            // when a relation refers back to the same file.
            return retVal.Distinct().ToArray();
        }
    }
}
