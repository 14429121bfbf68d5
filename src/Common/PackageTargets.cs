/*
 * Names for the content target categories a package can address.
 */
namespace GalmeZo.Common
{
    public class PackageTargets {
        public const string WEB_CONTENT_TARGET = "WebContent";
        public const string DB_CONTENT_TARGET = "DbContent";
        public const string DEV_CONTENT_TARGET = "DevContent";
        public const string TOOLS_TARGET = "Tools";
    }
}
