/*
 * Plans and applies a database migration for the installed packages. MigrateDB gets the sorted
 * package dependencies and the package versions stored in the database, works out a difference per
 * package, and stops on any downgrade before it changes anything. It then loads model and SQL
 * object definitions into the two repository properties, runs the begin scripts on their own
 * executor, and passes the transactional work to RunMigration, which reuses those repositories
 * over one SqlConnection and, for the Single transaction type, one transaction. RunMigration runs
 * its stages in a fixed order and folds each stage's error state into one success flag; that flag
 * decides commit or rollback and, in the end, whether MigrateDB throws. The Action progress
 * counter moves one step per stage, and failure paths jump it close to its total.
 */
using GalmeZo.Common;
using System;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using System.Linq;
using GalmeZo.DataModel;
using GalmeZo.DataModel.Common;
using GalmeZo.Dependency;
using GalmeZo.Dependency.Common;
using GalmeZo.License;
using GalmeZo.SQLObjects;
using GalmeZo.Database.Common;

namespace GalmeZo.Database
{
    /// <summary>
    /// Runs database migration.
    /// </summary>
    public class DBMigrationManager
    {
        #region Properties

        /// <summary>
        /// Holds the connection string, the option flags and the progress counters that every stage
        /// reads; it is set once in the constructor and never replaced.
        /// </summary>
        private Command Command
        {
            get;
        }

        /// <summary>
        /// Receives every log line; each message is printed together with the current Action
        /// progress, or Step progress for SQL print output.
        /// </summary>
        private IOutput Output
        {
            get;
        }

        /// <summary>
        /// Set in MigrateDB only when at least one of the missing-table, index or relation stages
        /// is enabled, otherwise left null; RunMigration hands it to the executor as it is, so
        /// MigrateDB must fill it before RunMigration runs.
        /// </summary>
        private IModelRepository ModelRepository { get; set; }

        /// <summary>
        /// Ends up holding all SQL objects, only those of Indiv packages, or nothing (null),
        /// depending on IgnoreSQLObjects and ForceIndivPackages; it is read by the executor built
        /// in RunMigration.
        /// </summary>
        private SQLObjectRepository SQLObjectRepository { get; set; }

        #endregion

        #region Construktor

        /// <summary>
        /// Both arguments are required because every method reads options and progress from the
        /// command and writes through the output; a null throws ArgumentNullException before any
        /// property is set.
        /// </summary>
        public DBMigrationManager(Command command, IOutput output)
        {
            if (command == null)
            {
                throw new ArgumentNullException(nameof(command));
            }

            if (output == null)
            {
                throw new ArgumentNullException(nameof(output));
            }

            this.Command = command;
            this.Output = output;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Returns normally when nothing needed migrating or every executed stage succeeded, and
        /// throws otherwise, so callers detect failure by exception. In WhatIf mode the begin and
        /// end script phases are skipped, and the final message or exception only predicts the
        /// outcome.
        /// </summary>
        public void MigrateDB()
        {
            // Check Command.ConnectionString
            if (String.IsNullOrEmpty(this.Command.ConnectionString))
            {
                // Checked first, so no dependency analysis, progress update or connection happens
                // without a target database.
                throw new Exception("No connection string defined.");
            }

            // Retrieve dependencies and differences
            IList<PackageEntry> dependenciesTopological, dependencies;
            // Each tuple holds a package name in Item1 and its recorded version in Item2, as the
            // trace output below shows.
            IList<Tuple<string, string>> dbPackageVersions;
            IList<PackageDifference> differences;
            try
            {
                // Everything in this try block only reads and analyzes; on any failure the catch
                // moves the Action counter to its total so the progress display completes before
                // the exception continues upward.
                this.Command.Progress[ProgressType.Action].Increase();

                // Get dependencies
                this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], "Analyzing package dependencies...");
                DependencyManager dependencyManager = new DependencyManager(this.Command, this.Output);
                // Comes back in topological order; that order is kept for reading models and SQL
                // objects, while the reversed copy below drives script execution and the
                // difference calculation.
                dependenciesTopological = dependencyManager.GetInstalledDependenciesWithoutIgnoredPackages();
                // An empty package list is an error rather than a no-op, so a run that finds no
                // packages can't be reported as an up to date database.
                if (!dependenciesTopological.Any())
                {
                    throw new Exception("No packages found.");
                }

                this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], $"Dependencies of {dependenciesTopological.Count} packages analyzed.");
                this.Output.Print(OutputLevel.Trace, this.Command.Progress[ProgressType.Action], "Evaluated packages sort order: " + String.Join(", ", dependenciesTopological) + ".");
                // Reversed copy used for all script stages. Example: a topological list A, B, C
                // becomes C, B, A here; the base and standard data stages reverse it once more to
                // get A, B, C back.
                dependencies = dependenciesTopological.Reverse().ToList();
                this.Command.Progress[ProgressType.Action].Increase();

                // Get database versions
                this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], $"Checking database state for connection string '{this.Command.ObfuscatedConnectionString}'...");
                DatabaseVersionManager dependencyMigrationManager = new DatabaseVersionManager(this.Command, this.Output);
                // Only reads the stored versions; writing new versions happens in RunMigration
                // through a second DatabaseVersionManager, and only after every stage succeeded.
                dbPackageVersions = dependencyMigrationManager.GetPackageVersions();
                this.Output.Print(OutputLevel.Trace, this.Command.Progress[ProgressType.Action], "Current installed packages in the database: " + String.Join(", ", dbPackageVersions.Select(p => p.Item1 + " (" + p.Item2 + ")")) + ".");

                // Differing packages
                DBDependencyManager dbDependencyManager = new DBDependencyManager(this.Command, this.Output);
                // Each difference carries an Action (None, Install or Update are used in this
                // class) plus the old and new versions that the downgrade check and the migration
                // stages rely on.
                differences = dbDependencyManager.GetDifferences(dependencies, dbPackageVersions);
            }
            catch
            {
                // A bare throw keeps the original exception and its stack trace after the progress
                // counter is completed.
                this.Command.Progress[ProgressType.Action].SetToTotal();
                throw;
            }

            // Check whether is a package that would be downgraded
            List<PackageDifference> downGraded = differences.Where(d => d.Action == MigrationAction.Update && new PackageVersion(d.OldVersion.ToNonDevString()) > new PackageVersion(d.NewVersion.ToNonDevString()))
                .ToList();
            // Both versions go through ToNonDevString before the PackageVersion comparison.
            // Example: an Update difference with existing 3.2.0 and new 3.1.4 lands in downGraded,
            // and the whole run stops here before any connection is killed or any script runs.
            if (downGraded.Any())
            {
                this.Command.Progress[ProgressType.Action].SetToTotal();
                throw new Exception("Downgrade migration isn't allowed. Downgraded packages: " + String.Join(", ", downGraded.Select(d => $"{d.Id} (Existing: {d.OldVersion}, New: {d.NewVersion})")));
            }

            // Check whether update is needed
            ScriptExecutor scriptExecutor;
            // All() is also true for an empty difference list, so a database with no differences
            // at all counts as up to date.
            if (differences.All(d => d.Action == MigrationAction.None))
            {
                if (!this.Command.CleanInstallation)
                {
                    this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], "No differences found. Database is up to date.");
                    this.Command.Progress[ProgressType.Action].SetToTotal();
                    // Built without an explicit connection or repositories and with errors not
                    // stopping execution; it is only used to refresh the legacy version record.
                    scriptExecutor = new ScriptExecutor(this.Command, this.Output)
                    {
                        StopExecutingAfterFirstError = false,
                        MaxErrors = null
                    };
                    // Passes true because nothing had to be migrated; the return value is
                    // discarded, so a failed legacy update only logs an error and MigrateDB still
                    // returns normally.
                    this.UpdateLegacyInfrastructureVersion(scriptExecutor, true);
                    return;
                }
                else
                {
                    // With CleanInstallation set, execution falls through and runs every stage
                    // even though all Actions are None.
                    this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], $"No differences found. Database is up to date, but clean installation is forced.");
                }
            }
            else
            {
                this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], $"{differences.Count(d => d.Action != MigrationAction.None)} differences found.");
            }

            this.Command.Progress[ProgressType.Action].Increase();

            // Read models
            if (!this.Command.IgnoreMissingTables || !this.Command.IgnoreIndexes || !this.Command.IgnoreRelations)
            {
                // The missing-table, index and relation stages all need models, so they are read
                // unless all three are ignored.
                this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], "Reading model files...");
                // Loaded from the topologically ordered list, not from the reversed copy.
                this.ModelRepository = new DataModelRepository(this.Command, dependenciesTopological);
                this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], $"{this.ModelRepository.GetEntities().Count} model files loaded.");
            }
            else
            {
                this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], "Reading model disabled.");
            }

            this.Command.Progress[ProgressType.Action].Increase();

            // Read sql objects
            if (!this.Command.IgnoreSQLObjects)
            {
                this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], "Reading sql object files...");
                // Reads the SQL objects of every package; the forced Indiv branch below reads only
                // a subset when SQL objects are otherwise ignored.
                this.SQLObjectRepository = new SQLObjectRepository(this.Command, dependenciesTopological);
                this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], $"{this.SQLObjectRepository.GetSQLObjects().Count} sql object files loaded.");
            }
            else if (this.Command.ForceIndivPackages)
            {
                // Filters the reversed list, so Indiv packages keep execution order; RunMigration
                // repeats the same filter for its forced SQL object stage.
                var dependencyEntriesIndiv = dependencies.Where(d => d.Indiv).ToList();
                if (dependencyEntriesIndiv.Any())
                {
                    this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], "Reading sql object files of indiv packages...");
                    this.SQLObjectRepository = new SQLObjectRepository(this.Command, dependencyEntriesIndiv);
                    this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], $"{this.SQLObjectRepository.GetSQLObjects().Count} sql object files of indiv packages loaded.");
                }
                else
                {
                    this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], "No indiv packages found for reading sql object files.");
                }
            }
            else
            {
                this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], "Reading sql object files disabled.");
            }

            this.Command.Progress[ProgressType.Action].Increase();

            // Kill connections to database
            DatabaseManager databaseManager = new DatabaseManager(this.Command, this.Output);
            try
            {
                this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], "Killing foreign connections to the database...");
                // Runs before any script; a failure is only a warning, so migration continues even
                // if other sessions stay connected.
                databaseManager.KillingOtherConnections();
            }
            catch (Exception ex)
            {
                this.Output.Print(OutputLevel.Warning, this.Command.Progress[ProgressType.Action], "Killing of foreign connections failed. Reason: " + ex.Message);
            }

            // Starts as true so that in WhatIf mode, where the begin scripts are skipped,
            // RunMigration still runs.
            bool success = true;
            this.Command.Progress[ProgressType.Action].Increase();

            if (!this.Command.WhatIf)
            {
                // We have to do this twice, because sometimes objects such as sp_BackupDatabase are used within SQLBeginScripts, but aren't available because they should be installed within SQLBeginScripts.
                try
                {
                    // StopExecutingAfterFirstError is true here, unlike in RunMigration, so the
                    // first failing begin script ends this phase.
                    ScriptExecutor executor = new ScriptExecutor(this.Command, this.Output)
                    {
                        StopExecutingAfterFirstError = true,
                        MaxErrors = null
                    };
                    this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], "Executing sql begin files of all installed components...");
                    // Runs before RunMigration opens its own connection and transaction, so these
                    // scripts are not part of that transaction.
                    executor.ExecuteSQLBeginScripts(dependencies);
                    this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], "SQL begin files of all installed components executed.");
                    success = !executor.HasExecutionError;
                }
                catch (Exception ex)
                {
                    this.Output.Print(OutputLevel.Error, this.Command.Progress[ProgressType.Action], "Executing sql begin files failed: " + ex.Message);
                    success = false;
                }

                if (!success)
                {
                    // Moves the Action counter ahead, leaving one step for the Increase after
                    // RunMigration. Example: with Total 20 and Current 7 it adds 12, so Current
                    // becomes 19. RunMigration is then skipped, but the end scripts below still
                    // run.
                    this.Command.Progress[ProgressType.Action].Increase(this.Command.Progress[ProgressType.Action].Total - this.Command.Progress[ProgressType.Action].Current - 1);
                }
            }

            // Start migration
            if (success)
            {
                // RunMigration reports stage failures and the exceptions it catches itself through
                // its return value instead of throwing.
                success = this.RunMigration(dependencies, differences);
            }

            this.Command.Progress[ProgressType.Action].Increase();

            // Execute sql end files
            if (!this.Command.WhatIf)
            {
                try
                {
                    // A fresh executor, so error state from the begin phase does not carry over
                    // into HasExecutionError here.
                    ScriptExecutor executor = new ScriptExecutor(this.Command, this.Output)
                    {
                        StopExecutingAfterFirstError = true,
                        MaxErrors = null
                    };
                    this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], "Executing sql end files of all installed components...");
                    executor.ExecuteSQLEndScripts(dependencies);
                    this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], "SQL end files of all installed components executed.");
                    // The &= keeps any earlier failure; end scripts run whatever the outcome so
                    // far, including after failed begin scripts or a failed migration.
                    success &= !executor.HasExecutionError;
                }
                catch (Exception ex)
                {
                    this.Output.Print(OutputLevel.Error, this.Command.Progress[ProgressType.Action], "Executing sql end files failed: " + ex.Message);
                    success = false;
                }
            }

            // Output
            if (success)
            {
                this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], this.Command.WhatIf ? "Migration should run successfully." : "Migration successfully finished.");
            }
            else
            {
                // This is where failure reaches the caller; the detailed reasons have already been
                // printed by the stages.
                throw new Exception(this.Command.WhatIf ? "Migration should fail." : "Migration failed.");
            }
        }

        /// <summary>
        /// Writes the licence release into a legacy version record. It returns the incoming flag,
        /// or false when the write throws. If the executor reports no legacy record, or no usable
        /// release is found, nothing is written and the flag comes back unchanged.
        /// </summary>
        private bool UpdateLegacyInfrastructureVersion(ScriptExecutor scriptExecutor, bool bMigrationSuccess)
        {
            if (scriptExecutor.ExistsLegacyInfrastructureVersion())
            {
                LicenceManager licenceManager = new LicenceManager(this.Command, this.Output);
                ILicence licence = licenceManager.GetLicence();
                // The null-conditional covers a missing licence; a null, empty or whitespace
                // Release skips the update with an info message.
                if (!String.IsNullOrWhiteSpace(licence?.Release))
                {
                    try
                    {
                        this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], "Updating version for legacy infrastructure...");
                        // A failed migration is marked with a suffix. Example: Release "7.4" with
                        // bMigrationSuccess false writes "7.4 (*)"; with true it writes "7.4".
                        string sLegacyVersion = licence.Release + (bMigrationSuccess ? String.Empty : " (*)");
                        scriptExecutor.UpdateLegacyInfrastructureVersion(sLegacyVersion);
                        this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], "Version for legacy infrastructure updated (" + sLegacyVersion + ").");
                    }
                    catch (Exception ex)
                    {
                        this.Output.Print(OutputLevel.Error, this.Command.Progress[ProgressType.Action], ex.Message);
                        // Only an exception from the update turns the result to false; the message
                        // is logged without further context.
                        bMigrationSuccess = false;
                    }
                }
                else
                {
                    this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], "Version for legacy infrastructure cancelled (no valid licence found).");
                }
            }

            return bMigrationSuccess;
        }

        /// <summary>
        /// Runs the database migration.
        /// </summary>
        private bool RunMigration(ICollection<PackageEntry> dependencies, ICollection<PackageDifference> differences)
        {
            // Every stage folds its error state in with &= or sets it to false, so once false it
            // never becomes true again during the run.
            bool success = true;

            // Open connection
            using (SqlConnection connection = new SqlConnection(this.Command.ConnectionString))
            {
                // Open connection
                connection.Open();

                // Set handler for SQL print output
                connection.InfoMessage += (sender, args) => { this.Output.Print(OutputLevel.Trace, this.Command.Progress[ProgressType.Step], args.Message); };

                // Check transaction type
                SqlTransaction transaction = null;
                // Only TransactionType.Single opens one transaction for the whole run; with any
                // other type the transaction stays null and the executor gets none.
                if (this.Command.TrasactionType == TransactionType.Single)
                {
                    transaction = connection.BeginTransaction();
                }

                // With StopExecutingAfterFirstError false, each stage runs all its scripts and
                // reports errors through HasExecutionError, which is checked after every stage;
                // the executor's Transaction is what commit and rollback use below.
                ScriptExecutor executor = new ScriptExecutor(this.Command, this.Output, connection, transaction, this.ModelRepository, this.SQLObjectRepository)
                {
                    StopExecutingAfterFirstError = false
                };

                try
                {
                    this.Command.Progress[ProgressType.Action].Increase();

                    if (!this.Command.WhatIf)
                    {
                        // Execute sql transaction begin scripts
                        try
                        {
                            this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], "Executing transaction begin files of all installed components...");
                            // Skipped in WhatIf mode; any error here aborts the run before any
                            // schema change.
                            executor.ExecuteSQLTransactionBeginScripts(dependencies);
                            this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], "Transaction begin files of all installed components executed.");
                            success &= !executor.HasExecutionError;
                            if (!success)
                            {
                                // Turns the error flag into an exception so that the catch below
                                // and then the outer catch both handle it.
                                throw new Exception("Executing transaction begin files failed.");
                            }
                        }
                        catch (Exception ex)
                        {
                            this.Output.Print(OutputLevel.Error, this.Command.Progress[ProgressType.Action], "Executing transaction begin files failed: " + ex.Message);
                            // Jumps progress ahead before rethrowing; the outer catch repeats the
                            // same jump, which then adds zero because Current is already one below
                            // Total.
                            this.Command.Progress[ProgressType.Action].Increase(this.Command.Progress[ProgressType.Action].Total - this.Command.Progress[ProgressType.Action].Current - 1);
                            throw;
                        }
                    }

                    this.Command.Progress[ProgressType.Action].Increase();

                    // Only Install differences; they drive both the missing-table stage and the
                    // base data stage.
                    List<PackageDifference> newPackages = differences.Where(d => d.Action == MigrationAction.Install).ToList();
                    // Filtered once here from the reversed list and used only by the forced SQL
                    // object stage.
                    ICollection<PackageEntry> indivPackages = dependencies.Where(d => d.Indiv).ToList();

                    // Install missing tables before data transfer because data could be loaded from origin tables
                    if (!this.Command.IgnoreMissingTables)
                    {
                        if (newPackages.Any())
                        {
                            this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], "Installing missing tables of new packages (" + String.Join(", ", newPackages.Select(p => p.Id)) + ")...");
                            executor.ExecuteMissingModels(dependencies, newPackages);
                            this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], "Missing tables of new packages installed.");
                            success &= !executor.HasExecutionError;
                        }
                        else
                        {
                            this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], "No new packages to install missing tables.");
                        }
                    }
                    else
                    {
                        this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], "Installing missing tables of new packages disabled.");
                    }

                    // Check update
                    if (differences.Any(d => d.Action == MigrationAction.Update))
                    {
                        // Execute data transfer.
                        this.Command.Progress[ProgressType.Action].Increase();
                        this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], "Checking for sql begin files of all changed components...");
                        // Begin scripts, migration scripts and end scripts run in this order on
                        // the difference list; an error in one step does not stop the next, it
                        // only clears success.
                        executor.ExecuteMigrationBeginScripts(differences);
                        this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], "Sql begin files of all changed components checked.");
                        success &= !executor.HasExecutionError;

                        this.Command.Progress[ProgressType.Action].Increase();
                        this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], "Checking for migration files...");
                        executor.ExecuteMigrationScripts(differences);
                        this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], "Migration files checked.");
                        success &= !executor.HasExecutionError;

                        this.Command.Progress[ProgressType.Action].Increase();
                        this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], "Checking for sql end files of all changed components...");
                        executor.ExecuteMigrationEndScripts(differences);
                        this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], "Sql end files of all changed components checked.");
                        success &= !executor.HasExecutionError;
                    }
                    else
                    {
                        // Adds 3 to match the three increases of the update branch, so the Action
                        // counter reaches the same value either way.
                        this.Command.Progress[ProgressType.Action].Increase(3);
                        this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], "No packages to upgrade.");
                    }

                    // Install missing indexes
                    this.Command.Progress[ProgressType.Action].Increase();
                    // With TransactionType.Statement, this and each later stage run even after
                    // earlier errors; with any other type, a previous failure skips the stage.
                    if (this.Command.TrasactionType == TransactionType.Statement || success)
                    {
                        if (!this.Command.IgnoreIndexes)
                        {
                            this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], "Checking for different or missing indexes...");
                            executor.ExecuteModels(dependencies, ModelAction.Index);
                            this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], "Different or missing indexes checked.");
                            success &= !executor.HasExecutionError;
                        }
                        else
                        {
                            this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], "Installing different or missing indexes disabled.");
                        }
                    }

                    // Install missing relations
                    this.Command.Progress[ProgressType.Action].Increase();
                    if (this.Command.TrasactionType == TransactionType.Statement || success)
                    {
                        if (!this.Command.IgnoreRelations)
                        {
                            this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], "Checking for different or missing relations...");
                            executor.ExecuteModels(dependencies, ModelAction.Relation);
                            this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], "Different or missing relations checked.");
                            success &= !executor.HasExecutionError;
                        }
                        else
                        {
                            this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], "Installing different or missing relations disabled.");
                        }
                    }

                    // Install missing sql objects
                    this.Command.Progress[ProgressType.Action].Increase();
                    if (this.Command.TrasactionType == TransactionType.Statement || success)
                    {
                        if (!this.Command.IgnoreSQLObjects)
                        {
                            this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], "Checking for different or missing sql objects...");
                            // IgnoreIndexes is passed through to the SQL object run, so the index
                            // option also reaches this stage.
                            executor.ExecuteSQLObjects(dependencies, true, this.Command.IgnoreIndexes);
                            this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], "Different or missing sql objects checked.");
                            success &= !executor.HasExecutionError;
                        }
                        // Even if sql objects aren't supposed to be installed, install sql objects of indiv packages if option -forceindiv is provided
                        else if (this.Command.ForceIndivPackages)
                        {
                            // ForceIndivPackages with no Indiv packages only logs and leaves
                            // success untouched.
                            if (indivPackages.Any())
                            {
                                this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], "Checking for sql objects of indiv packages...");
                                executor.ExecuteSQLObjects(indivPackages, true, this.Command.IgnoreIndexes);
                                this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], "Sql objects of indiv packages checked.");
                                success &= !executor.HasExecutionError;
                            }
                            else
                            {
                                this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], "No indiv packages found for forced installation of sql objects.");
                            }
                        }
                        else
                        {
                            this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], "Installing sql objects disabled.");
                        }
                    }

                    // Install missing base data
                    this.Command.Progress[ProgressType.Action].Increase();
                    if (this.Command.TrasactionType == TransactionType.Statement || success)
                    {
                        if (!this.Command.IgnoreBaseData)
                        {
                            // There are newer components which should be preseeded with missing base data
                            if (newPackages.Any())
                            {
                                // Reversing the reversed list restores the topological order that
                                // MigrateDB got from DependencyManager.
                                ICollection<PackageEntry> dependenciesTopological = dependencies.Reverse().ToList();
                                this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], "Installing base data of new packages (" + String.Join(", ", newPackages.Select(p => p.Id)) + ")...");
                                // The returned bool only decides whether the success message
                                // prints; success itself follows HasExecutionError.
                                if (executor.ExecuteMissingBaseData(dependenciesTopological, newPackages))
                                {
                                    this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], "Base data of new packages installed.");
                                }
                                success &= !executor.HasExecutionError;
                            }
                            else
                            {
                                this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], "No new packages with base data.");
                            }
                        }
                        else
                        {
                            this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], "Installing base data of new packages disabled.");
                        }
                    }

                    // Insert missing standard data
                    this.Command.Progress[ProgressType.Action].Increase();
                    if (this.Command.TrasactionType == TransactionType.Statement || success)
                    {
                        if (!this.Command.IgnoreStandardData)
                        {
                            ICollection<PackageEntry> dependenciesTopological = dependencies.Reverse().ToList();
                            this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], "Applying standard data...");
                            // Unlike base data, standard data is applied across all dependencies
                            // in topological order, not only for new packages.
                            if (executor.ExecuteStandardData(dependenciesTopological))
                            {
                                this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], "Standard data applied.");
                            }
                            success &= !executor.HasExecutionError;
                        }
                        else
                        {
                            this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], "Applying standard data disabled.");
                        }
                    }

                    this.Command.Progress[ProgressType.Action].Increase();

                    // Update database versions so that comparison would be ok next time
                    if (success)
                    {
                        this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], "Updating package versions in the database...");
                        DatabaseVersionManager databaseVersionManager = new DatabaseVersionManager(this.Command, this.Output);
                        try
                        {
                            // Stores the current package versions so the next GetDifferences call
                            // finds none; it runs only when every stage succeeded, so a failed run
                            // keeps the old versions and shows the same differences next time.
                            executor.ExecuteBatchScript(databaseVersionManager.GetDBVersionScript());
                            bool exitstate = !executor.HasExecutionError;
                            success &= exitstate;
                            if (exitstate)
                            {
                                this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], "Package versions in the database updated.");
                            }
                            else
                            {
                                this.Output.Print(OutputLevel.Error, this.Command.Progress[ProgressType.Action], "Failed to update package versions in the database.");
                            }
                        }
                        catch (Exception ex)
                        {
                            this.Output.Print(OutputLevel.Error, this.Command.Progress[ProgressType.Action], "Updating package versions in the database failed. Reason: " + ex.Message);
                            success = false;
                        }
                    }
                    else
                    {
                        this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], "Skipping updating package versions in the database because of errors.");
                    }

                    // The current flag is passed in, so after earlier failures the legacy record
                    // gets the "(*)" suffix, and a throwing legacy update clears success.
                    success &= this.UpdateLegacyInfrastructureVersion(executor, success);

                    this.Command.Progress[ProgressType.Action].Increase();

                    // Execute sql transaction end scripts
                    if (!this.Command.WhatIf)
                    {
                        // Transaction end scripts run only outside WhatIf and only when every
                        // earlier stage succeeded.
                        if (success)
                        {
                            try
                            {
                                this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], "Executing transaction end files of all installed components...");
                                executor.ExecuteSQLTransactionEndScripts(dependencies);
                                if (!executor.HasExecutionError)
                                {
                                    this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], "Transaction end files of all installed components executed.");
                                }
                                else
                                {
                                    this.Output.Print(OutputLevel.Error, this.Command.Progress[ProgressType.Action], "One of the transaction end files of all installed components failed.");
                                }

                                success &= !executor.HasExecutionError;
                            }
                            catch (Exception ex)
                            {
                                this.Output.Print(OutputLevel.Error, this.Command.Progress[ProgressType.Action], "Executing transaction end files failed: " + ex.Message);
                                success = false;
                            }
                        }
                        else
                        {
                            this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], "Skipping transaction end files because of previous errors.");
                        }
                    }

                    // Commit and rollback transaction
                    if (success)
                    {
                        if (!this.Command.WhatIf)
                        {
                            // Uses the executor's Transaction; when there is none, or
                            // SqlTransaction.Connection is already null because the transaction
                            // has completed, no commit is attempted.
                            if (executor.Transaction?.Connection != null)
                            {
                                executor.Transaction.Commit();
                            }

                            this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], "Transaction commited. Migration succeded.");
                        }
                        else
                        {
                            // In WhatIf mode even a successful run is rolled back, so the
                            // transaction commits nothing.
                            if (executor.Transaction?.Connection != null)
                            {
                                executor.Transaction.Rollback();
                            }

                            this.Output.Print(OutputLevel.Error, this.Command.Progress[ProgressType.Action], "Transaction rollbacked. Migration failed.");
                        }
                    }
                    else
                    {
                        // Without an active transaction nothing is rolled back and no message
                        // prints here; the false result still reaches MigrateDB.
                        if (executor.Transaction?.Connection != null)
                        {
                            this.Output.Print(OutputLevel.Error, this.Command.Progress[ProgressType.Action], "Rollback transaction. Migration failed.");
                            executor.Transaction.Rollback();
                        }
                    }
                }
                catch (Exception ex)
                {
                    this.Output.Print(OutputLevel.Error, this.Command.Progress[ProgressType.Action], "Migration aborted. Reason: " + ex.Message);
                    // Adds Total − Current − 1, so Current ends one below Total and the Increase
                    // that follows in MigrateDB completes the counter.
                    this.Command.Progress[ProgressType.Action].Increase(this.Command.Progress[ProgressType.Action].Total - this.Command.Progress[ProgressType.Action].Current - 1);

                    // Rollback
                    try
                    {
                        // If Rollback itself throws, the finally still clears success, but that
                        // exception leaves the method once the using block has disposed the
                        // connection.
                        if (executor.Transaction?.Connection != null)
                        {
                            executor.Transaction.Rollback();
                        }
                    }
                    finally
                    {
                        success = false;
                    }
                }
            }

            // The connection has been disposed by the using block when this value returns;
            // MigrateDB then runs the end scripts and turns false into an exception.
            return success;
        }

        #endregion
    }
}
