/*
 * Holds the fixed folder, file and package names that the rest of the program combines into paths,
 * plus a database parallelism cap. Except that cap, every member is a compile-time const string,
 * so changing a value changes what other code looks for on disk. The cap is computed once, when
 * the class is first used.
 */
using System;

namespace GalmeZo.Common
{
    using Environment = System.Environment;
    public class Constants
    {
        public const string PACKAGE_ID = "GalmeZo.Exe";

        public const string EXECUTABLE = "GalmeZo.exe";

        public const string WEB_FOLDER = "Web";
        public const string WEBCONTENT_FOLDER = "WebContent";
        public const string DATABASE_FOLDER = "Database";
        public const string INDIV_FOLDER = "Indiv";
        public const string BIN_FOLDER = "bin";
        public const string EXT_FOLDER = "ext";
        public const string HELP_FOLDER = "Help";
        public const string BUILD_FOLDER = "Build";
        public const string TOOLS_FOLDER = "Tools";
        public const string TEST_FOLDER = "Test";

        /// <summary>
        /// Names for the data tree and its subfolders. ManifestHelper.GetDatabaseDirectories
        /// selects manifest file entries whose Source starts with DATA_FOLDER.
        /// </summary>
        public const string DATA_FOLDER = "Data";
        public const string DATA_MODEL_FOLDER = "Model";
        public const string DATA_INITIAL_FOLDER = "Initial";
        public const string DATA_BASE_FOLDER = "Base";
        public const string DATA_STANDARD_FOLDER = "Standard";
        public const string DATA_STATIC_FOLDER = "Static";
        public const string DATA_TEMPLATES_FOLDER = "Templates";
        public const string DATA_SHARED_FOLDER = "Shared";
        public const string DATA_SET_CONFIGURATION_FILENAME = "DataSetConfiguration.json";

        public const string MIGRATION_FOLDER = "Migration";
        public const string MIGRATION_BEGIN_FOLDER = "Begin";
        public const string MIGRATION_END_FOLDER = "End";
        /// <summary>
        /// Two separate values exist here: the bracketed "[Next]" and the plain "Next". Code that
        /// should accept either name must test both constants.
        /// </summary>
        public const string MIGRATION_NEXT_FOLDER = "[Next]";
        public const string MIGRATION_NEXT_LEGACY_FOLDER = "Next";

        public const string SQL_FOLDER = "SQL";
        /// <summary>
        /// These share the strings "Begin" and "End" with the migration constants, but they are
        /// independent constants, so editing one set leaves the other unchanged.
        /// </summary>
        public const string SQL_BEGIN_FOLDER = "Begin";
        public const string SQL_END_FOLDER = "End";
        public const string SQL_INITIAL_FOLDER = "Initial";
        public const string SQL_TRANSACTIONBEGIN_FOLDER = "TransactionBegin";
        public const string SQL_TRANSACTIONEND_FOLDER = "TransactionEnd";
        public const string SQL_FUNCTIONS_FOLDER = "Functions";
        public const string SQL_STOREDPROCEDURES_FOLDER = "StoredProcedures";
        public const string SQL_TRIGGERS_FOLDER = "Triggers";
        public const string SQL_VIEWS_FOLDER = "Views";
        public const string SQL_VIEWINDEXES_FOLDER = "ViewIndexes";

        public const string PACKAGE_ID_UNKNOWN = "Unknown";

        /// <summary>
        /// A single underscore used as a prefix on individual data package names.
        /// </summary>
        public const string INDIV_DATA_PACKAGE_PREFIX = "_";

        public const string DEPENDENCY_XML = "Dependency.xml";

        public const string APP_CONFIG_FILENAME = "app.config";
        public const string WEB_CONFIG_FILENAME = "web.config";
        public const string INDIV_CONFIG_FILENAME = "Indiv.config";
        public const string LICENCE_FILENAME = "licence.json";
        public const string PACKAGES_FILENAME = "packages.json";
        public const string APP_OFFLINE_FILE = "app_offline.htm";
        public const string APP_DATA_FOLDER = "App_Data";
        public const string PACKAGE_METADATA_FILENAME = "package-metadata.json";
        public const string NEW_LICENCE_FILENAME = "newlicence.json";
        public const string ENVIRONMENT_FILENAME = "environment.json";

        public const string LOGS_FOLDER = "logs";
        public const string BACKUP_FOLDER = "Backup";

        /// <summary>
        /// These repeat the values of WEB_FOLDER, INDIV_FOLDER and DATABASE_FOLDER but are separate
        /// constants, so they can be changed independently.
        /// </summary>
        public const string ENVIRONMENT_VERSION_WEB_FOLDER = "Web";
        public const string ENVIRONMENT_VERSION_WEB_INDIV_FOLDER = "Indiv";
        public const string ENVIRONMENT_VERSION_WEB_INDIV_FILE = "Indiv.zip";
        public const string ENVIRONMENT_VERSION_DATABASE_FOLDER = "Database";
        public const string ENVIRONMENT_VERSION_LOAD_SQL_FILENAME = "Load.sql";
        public const string ENVIRONMENT_VERSION_STORAGE_FOLDER = "Storage";

        public const string DATABASE_SCHEMA_DBO = "dbo";
        
        /// <summary>
        /// Caps database parallelism at the processor count and never above 8. With 4 logical
        /// processors the value is 4; with 16 it is 8.
        /// </summary>
        public static readonly int MaxDbParallelism = Math.Min(Environment.ProcessorCount, 8);

        public const string CRT_UPD_USER = @"EXAMPLEDOM\setupuser";
    }
}
