namespace GalmeZo.Indiv.Common
{
    /// <summary>
    /// Collection of constants used for the individualisation framework.
    /// </summary>
    public class IndivConsts
    {
        /// <summary>
        /// Names of the individualisation kinds; TYPE_UNKNOWN covers any kind that matches none of
        /// the others.
        /// </summary>
        public const string TYPE_ENTITY = "Entity";
        public const string TYPE_DATA = "Data";
        public const string TYPE_SQLOBJECT = "SQLObject";
        public const string TYPE_FILE = "File";
        public const string TYPE_UNKNOWN = "Unknown";
    }
}
