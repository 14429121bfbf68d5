/*
 * Names the operations an environment's Operation field is compared to; GetStorageServer uses the
 * two version values as literal strings.
 */
namespace GalmeZo.Environment.Common
{
    public class EnvironmentOperation
    {
        public const string DATABASE_COMPARISON = "Database Comparison";

        public const string DEPLOY_PREVIEW = "Deploy Preview";

        public const string PRELOAD_UPDATE = "Preload Update";

        public const string CHECK_APPLICATION_UPDATE = "Check Application Update";

        public const string APPLICATION_UPDATE = "Application Update";

        public const string LOAD_ENVIRONMENT_VERSION = "Load Environment Version";

        public const string CREATE_ENVIRONMENT_VERSION = "Create Environment Version";
    }
}
