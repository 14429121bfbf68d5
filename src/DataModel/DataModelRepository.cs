/*
 * Builds one in-memory list of entities from XML model files and answers lookups against it. The
 * list is filled either from package dependencies, each mapped to database directories whose
 * Data/Model folder is scanned, or from an explicit file list. Files are read with
 * EntityModelReader, in parallel unless the command disables it. Every read entity, and then its
 * history entity if it has one, passes through AddEntity, which marks an entity Overridden when
 * one with the same UniqueName is already held. The earliest loaded copy therefore stays active.
 * Queries skip overridden entries and compare text case-insensitively, while RemapDBSchemas
 * changes the held entities in place.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using GalmeZo.Common;
using GalmeZo.DataModel.Common;
using GalmeZo.DataModel.Model;
using GalmeZo.DataModel.Xml;
using GalmeZo.Dependency.Common;

#pragma warning disable IDE0130 // Namespace does not match folder structure

namespace GalmeZo.DataModel
{
    /// <summary>
    /// Implements IModelRepository over a list that is filled once in the constructor; after that,
    /// only RemapDBSchemas changes entity state.
    /// </summary>
    public class DataModelRepository : IModelRepository
    {
        private Command Command { get; }

        /// <summary>
        /// Chooses between Parallel.ForEach and plain loops in both constructors; it is the inverse
        /// of DisableParallelProcessing.
        /// </summary>
        private bool RunInParallel { get; }

        /// <summary>
        /// Holds every accepted entity, overridden ones included, in insertion order; that order
        /// decides which duplicate stays active.
        /// </summary>
        private ICollection<Entity> Entities { get; set; }

        /// <summary>
        /// Loads entities from the Data/Model folders of the given packages; both arguments are
        /// checked before anything is read.
        /// </summary>
        public DataModelRepository(Command command, IList<PackageEntry> dependencies)
        {
            if (command == null)
            {
                throw new ArgumentNullException("command");
            }

            if (dependencies == null)
            {
                throw new ArgumentNullException("dependencies");
            }

            Command = command;
            // Must be set before InitializeRepository, which reads RunInParallel and Command.
            RunInParallel = !command.DisableParallelProcessing;

            InitializeRepository(dependencies);
        }

        /// <summary>
        /// Loads entities from explicit file paths; unlike the package path, this constructor
        /// assigns no PackageId itself.
        /// </summary>
        public DataModelRepository(Command command, string[] strFilesToLoad)
        {
            if (command == null)
            {
                throw new ArgumentNullException("command");
            }

            Command = command;
            RunInParallel = !command.DisableParallelProcessing;
            Entities = new List<Entity>();

            // A null file list leaves an empty repository instead of throwing.
            if (strFilesToLoad == null)
            {
                return;
            }

            if (RunInParallel)
            {
                // One slot per input index, so each worker writes only its own slot without
                // locking; slots for files that read as null stay null.
                var entities = new List<Entity>[strFilesToLoad.Length];
#pragma warning disable RCS1146 // Use conditional access.
                Parallel.ForEach(strFilesToLoad, (strFile, loopState, index) =>
                {
                    var reader = new EntityModelReader();
                    var entity = reader.Read(strFile);
                    if (entity != null)
                    {
                        // The history entity goes right after its owner, the same order the
                        // sequential branch uses.
                        entities[index] = new List<Entity>(2) { entity };
                        if (entity.HistoryEntity != null)
                        {
                            entities[index].Add(entity.HistoryEntity);
                        }
                    }
                });
#pragma warning restore RCS1146 // Use conditional access.
                // Results are kept by file position and merged in the order of strFilesToLoad, so
                // when two files give the same UniqueName the winner matches the sequential branch
                // below.
                foreach (var loaded in entities)
                {
                    // Null slots are files the reader returned nothing for.
                    if (loaded != null)
                    {
                        foreach (var entity in loaded)
                        {
                            AddEntity(entity);
                        }
                    }
                }
            }
            else
            {
                foreach (var strFile in strFilesToLoad)
                {
                    var reader = new EntityModelReader();
                    var entity = reader.Read(strFile);
                    if (entity != null)
                    {
                        // The owner is added before its history entity, so if both share a
                        // UniqueName the history copy is the one marked Overridden.
                        AddEntity(entity);
                        if (entity.HistoryEntity != null)
                        {
                            AddEntity(entity.HistoryEntity);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Looks for an exact, case-insensitive Name match among active entities, then falls back
        /// to a package-qualified form; it returns null when neither matches.
        /// </summary>
        public Entity Resolve(string strName)
        {
            if (string.IsNullOrEmpty(strName))
            {
                throw new ArgumentNullException("strName");
            }

            // e.Name is never null here because AddEntity drops entities with a blank Name.
            var entity = Entities.FirstOrDefault(e =>
                !e.Overridden &&
                e.Name.Equals(strName, StringComparison.OrdinalIgnoreCase));

            // Only the first dot splits the name: "A.B.C" gives package id "A" and entity name
            // "B.C".
            var dotIndex = strName.IndexOf(".");
            if (entity == null      &&
                dotIndex >= 0)
            {
                // In case strName is not found and it contains a dot (.), consider
                // that parts before the dot is the package id and that after the dot is the entity name.

                var packageId  = strName.Substring(0, dotIndex);
                var entityName = strName.Substring(dotIndex == strName.Length ? dotIndex : dotIndex + 1);

                entity = Entities.FirstOrDefault(e =>
                    !e.Overridden                                &&
                    e.PackageId.Equals(packageId,  StringComparison.OrdinalIgnoreCase) &&
                    e.Name.Equals     (entityName, StringComparison.OrdinalIgnoreCase));
            }

            return entity;
        }

        /// <summary>
        /// Returns the shadowed copies that share the entity's UniqueName; the active entity is not
        /// Overridden, so it is not in the result.
        /// </summary>
        public ICollection<Entity> GetOverridenEntities(Entity entity)
        {
            return Entities
                .Where(e => e.Overridden && e.UniqueName.Equals(entity.UniqueName, StringComparison.OrdinalIgnoreCase))
                .ToList();
        }

        /// <summary>
        /// Renames the schema on every matching entity, overridden ones included, by mutating the
        /// shared SQLEntity objects; both names must be non-blank.
        /// </summary>
        public void RemapDBSchemas(string strExistingDBSchema, string strNewDBSchema)
        {
            if (string.IsNullOrWhiteSpace(strExistingDBSchema))
            {
                throw new ArgumentNullException("strExistingDBSchema");
            }

            if (string.IsNullOrWhiteSpace(strNewDBSchema))
            {
                throw new ArgumentNullException("strNewDBSchema");
            }

            foreach (var entity in Entities)
            {
                if (entity.SQLEntity        != null &&
                    entity.SQLEntity.Exists         &&
                    entity.SQLEntity.Schema
                          .Equals(strExistingDBSchema, StringComparison.OrdinalIgnoreCase))
                {
                    entity.SQLEntity.Schema = strNewDBSchema;
                }
            }
        }

        /// <summary>
        /// Returns the first active entity whose existing SQL object has this physical name, or
        /// null.
        /// </summary>
        public Entity ResolveByPhysName(string strPhysName)
        {
            if (string.IsNullOrEmpty(strPhysName))
            {
                throw new ArgumentNullException("strPhysName");
            }

            return Entities.FirstOrDefault(e =>
                !e.Overridden                      &&
                e.SQLEntity                      != null &&
                e.SQLEntity.Exists                       &&
                e.SQLEntity.PhysName.Equals(strPhysName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Several active entities can share one source file, so a collection is returned.
        /// </summary>
        public ICollection<Entity> ResolveByFile(string strFile)
        {
            if (string.IsNullOrEmpty(strFile))
            {
                throw new ArgumentNullException("strFile");
            }

            // strFile is expanded with Path.GetFullPath so a relative path can match the stored
            // Path.
            return Entities.Where(e => !e.Overridden && e.Path.Equals(Path.GetFullPath(strFile), StringComparison.OrdinalIgnoreCase)).ToList();
        }

        /// <summary>
        /// A null or empty text returns all active entities; otherwise the wildcard text is matched
        /// against Name or, for existing SQL objects, PhysName. Results are sorted by Name.
        /// </summary>
        public ICollection<Entity> Search(string strText)
        {
            return Entities.Where(e =>
                    !e.Overridden &&
                    (string.IsNullOrEmpty(strText) ||
                    Regex.IsMatch(e.Name, SearchPattern.WildcardToRegex(strText), RegexOptions.IgnoreCase) ||
                    (e.SQLEntity != null && e.SQLEntity.Exists && Regex.IsMatch(e.SQLEntity.PhysName, SearchPattern.WildcardToRegex(strText), RegexOptions.IgnoreCase))))
                .OrderBy(e => e.Name).ToList();
        }

        public ICollection<Entity> GetEntities()
        {
            return Entities
                .Where(e => !e.Overridden)
                .ToList();
        }

        /// <summary>
        /// A blank package id yields an empty list rather than every entity.
        /// </summary>
        public ICollection<Entity> GetEntities(string strPackageId)
        {
            if (string.IsNullOrWhiteSpace(strPackageId))
            {
                return new List<Entity>();
            }
            else
            {
                return Entities
                    .Where(e => !e.Overridden && e.PackageId.Equals(strPackageId, StringComparison.OrdinalIgnoreCase))
                    .ToList();
            }
        }

        /// <summary>
        /// Both filters are required; entities without an existing SQL object never match.
        /// </summary>
        public ICollection<Entity> GetEntities(string strPackageId, string strDBSchema)
        {
            if (string.IsNullOrWhiteSpace(strPackageId) ||
                string.IsNullOrWhiteSpace(strDBSchema))
            {
                return new List<Entity>();
            }
            else
            {
                return Entities
                    .Where(e => !e.Overridden &&
                                e.PackageId.Equals(strPackageId, StringComparison.OrdinalIgnoreCase) &&
                                e.SQLEntity != null &&
                                e.SQLEntity.Exists &&
                                e.SQLEntity.Schema.Equals(strDBSchema, StringComparison.OrdinalIgnoreCase))
                    .ToList();
            }
        }

        /// <summary>
        /// Maps each package entry to directories: Local entries use the directories ManifestHelper
        /// finds under the working directory, Indiv entries use IndivDatabaseDirectory/Id, and all
        /// others use DatabaseDirectory/Id.
        /// </summary>
        private void InitializeRepository(IList<PackageEntry> dependencies)
        {
            Entities = new List<Entity>();

            if (RunInParallel)
            {
                // The parallel branch lists every file first in dependency order, reads them
                // concurrently, then registers results in the listed order. This makes override
                // decisions independent of thread timing.
                var filesToLoad = new List<FileToLoad>();

                foreach (var packageEntry in dependencies)
                {
                    IList<string> databaseDirectories;
                    if (packageEntry.Local)
                    {
                        databaseDirectories = ManifestHelper.GetDatabaseDirectories(Command.WorkingDirectory);
                    }
                    else if (packageEntry.Indiv)
                    {
                        databaseDirectories = new List<string>() { Path.Combine(Command.IndivDatabaseDirectory, packageEntry.Id) };
                    }
                    else
                    {
                        databaseDirectories = new List<string>() { Path.Combine(Command.DatabaseDirectory, packageEntry.Id) };
                    }

                    filesToLoad.AddRange(
                        databaseDirectories.Select(databaseDirectory => Path.Combine(databaseDirectory, "Data", "Model"))
                            .Where(Directory.Exists)
                            .SelectMany(
                                modelFolder => Directory.GetFiles(modelFolder, "*.xml", new EnumerationOptions { RecurseSubdirectories = true, MatchCasing = MatchCasing.CaseInsensitive, AttributesToSkip = 0 }),
                                (_, file) => new FileToLoad { PackageEntry = packageEntry, FilePath = file }));
                }

                // Keyed by FileToLoad instance, which has no Equals override, so the same path
                // listed under two packages gives two distinct keys.
                var loadedEntitiesMap = new ConcurrentDictionary<FileToLoad, List<Entity>>();
                Parallel.ForEach(filesToLoad, fileToLoad =>
                {
                    var reader = new EntityModelReader();
                    var entity = reader.Read(fileToLoad.FilePath);
                    if (entity == null)
                    {
                        return;
                    }

                    // PackageId is stamped here, before AddEntity runs in the merge loop below.
                    entity.PackageId = fileToLoad.PackageEntry.Id;
                    var entities = new List<Entity>(1) { entity };
                    if (entity.HistoryEntity != null)
                    {
                        entity.HistoryEntity.PackageId = fileToLoad.PackageEntry.Id;
                        entities.Add(entity.HistoryEntity);
                    }

                    loadedEntitiesMap.TryAdd(fileToLoad, entities);
                });

                // Files that produced no entity have no map entry and are skipped.
                foreach (var fileToLoad in filesToLoad)
                {
                    if (loadedEntitiesMap.TryGetValue(fileToLoad, out var entities))
                    {
                        foreach (var entity in entities)
                        {
                            AddEntity(entity);
                        }
                    }
                }
            }
            else
            {
                foreach (var packageEntry in dependencies)
                {
                    IList<string> databaseDirectories;
                    if (packageEntry.Local)
                    {
                        databaseDirectories = ManifestHelper.GetDatabaseDirectories(Command.WorkingDirectory);
                    }
                    else if (packageEntry.Indiv)
                    {
                        databaseDirectories = new List<string>() { Path.Combine(Command.IndivDatabaseDirectory, packageEntry.Id) };
                    }
                    else
                    {
                        databaseDirectories = new List<string>() { Path.Combine(Command.DatabaseDirectory, packageEntry.Id) };
                    }

                    foreach (var databaseDirectory in databaseDirectories)
                    {
                        var modelFolder = Path.Combine(databaseDirectory, "Data", "Model");
                        if (Directory.Exists(modelFolder))
                        {
                            LoadModels(packageEntry, modelFolder);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Passing null makes each entity go straight through AddEntity.
        /// </summary>
        private void LoadModels(PackageEntry packageEntry, string strPath)
        {
            LoadModels(packageEntry, strPath, null);
        }

        /// <summary>
        /// Walks strPath recursively, reading .xml files and files with no extension. When entities
        /// is non-null, results are collected there and not registered; a null package entry
        /// throws.
        /// </summary>
        private void LoadModels(PackageEntry packageEntry, string strPath, List<Entity> entities)
        {
            if (packageEntry == null)
            {
                throw new ArgumentNullException("packageEntry");
            }

            if (string.IsNullOrEmpty(strPath))
            {
                return;
            }

            // A missing or empty path returns quietly, so absent model folders are not errors.
            if (!Directory.Exists(strPath))
            {
                return;
            }

            // Subfolders are processed before this folder's own files, so nested entities are
            // added first and win duplicate UniqueNames.
            foreach (var strFolder in Directory.GetDirectories(strPath))
            {
                LoadModels(packageEntry, strFolder, entities);
            }

            foreach (var strFile in Directory.GetFiles(strPath))
            {
                var strExt = Path.GetExtension(strFile);
                if (string.IsNullOrEmpty(strExt) ||
                    strExt.Equals(".xml", StringComparison.OrdinalIgnoreCase))
                {
                    var reader = new EntityModelReader();
                    var entity = reader.Read(strFile);
                    if (entity != null)
                    {
                        // Both the entity and its history entity take the package id of the
                        // package being scanned.
                        entity.PackageId = packageEntry.Id;
                        if (entities != null)
                        {
                            entities.Add(entity);
                        }
                        else
                        {
                            AddEntity(entity);
                        }

                        if (entity.HistoryEntity != null)
                        {
                            entity.HistoryEntity.PackageId = packageEntry.Id;
                            if (entities != null)
                            {
                                entities.Add(entity.HistoryEntity);
                            }
                            else
                            {
                                AddEntity(entity.HistoryEntity);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Drops entities with a null or blank Name without notice. Otherwise it appends the
        /// entity, flagging it Overridden if any held entity, overridden or not, already has the
        /// same UniqueName. For example, if packages A then B both define the same UniqueName, A's
        /// copy stays active and B's is kept only for GetOverridenEntities.
        /// </summary>
        private void AddEntity(Entity entity)
        {
            if (string.IsNullOrWhiteSpace(entity?.Name))
            {
                return;
            }

            // A linear scan per add, so loading n entities costs on the order of n squared
            // comparisons.
            if (Entities.Any(e => e.UniqueName.Equals(entity.UniqueName, StringComparison.OrdinalIgnoreCase)))
            {
                entity.Overridden = true;
            }

            Entities.Add(entity);
        }

        /// <summary>
        /// Pairs a file with its package so the parallel reader can stamp PackageId; each instance
        /// also serves as a dictionary key.
        /// </summary>
        private class FileToLoad
        {
            public PackageEntry PackageEntry { get; set; }

            public string FilePath { get; set; }
        }
    }
}
#pragma warning restore IDE0130 // Namespace does not match folder structure
