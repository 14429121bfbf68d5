namespace GalmeZo.Database.DatabaseDifference
{
    /// <summary>
    /// Constants for difference type.
    /// </summary>
    public class DifferenceConsts
    {
        /// <summary>
        /// Difference type only in database.
        /// </summary>
        public const string DIFFERENCE_ONLY_IN_DATABASE = "OnlyInDatabase";

        /// <summary>
        /// Difference type data/entity/sqlobject difference.
        /// </summary>
        public const string DIFFERENCE_DIFFERENCE = "Difference";

        /// <summary>
        /// Difference type data/entity/sqlobject missing in database.
        /// </summary>
        public const string DIFFERENCE_MISSING_IN_DATABASE = "MissingInDatabase";

        /// <summary>
        /// Analized type was enitty.
        /// </summary>
        public const string DIFFERENCE_TYPE_ENTITY = "Entity";

        /// <summary>
        /// Analized type was data.
        /// </summary>
        public const string DIFFERENCE_TYPE_DATA = "Data";

        /// <summary>
        /// Analized type was SQl object.
        /// </summary>
        public const string DIFFERENCE_TYPE_SQLOBJECT = "SQLObject";

        /// <summary>
        /// Type of entity difference was from field.
        /// </summary>
        public const string DIFFERENCETYPE_FIELD = "Field";

        /// <summary>
        /// Type of entity difference was from relation.
        /// </summary>
        public const string DIFFERENCETYPE_RELATION = "Relation";

        /// <summary>
        /// Type of entity difference was from index.
        /// </summary>
        public const string DIFFERENCETYPE_INDEX = "Index";

        /// <summary>
        /// Type of entity difference was from property ansi padding.
        /// </summary>
        public const string DIFFERENCETYPE_ANSI_PADDING = "ANSIPadding";

        /// <summary>
        /// Type of entity difference was from property quoted identifier.
        /// </summary>
        public const string DIFFERENCETYPE_QUOTED_IDENTIFIER = "QuotedIdentifier";

        /// <summary>
        /// Type of entity difference was from property ansi nulls.
        /// </summary>
        public const string DIFFERENCETYPE_ANSI_NULLS = "ANSINulls";

        /// <summary>
        /// Type of entity difference was from inconsistent metada.
        /// </summary>
        public const string DIFFERENCETYPE_INCONSISTENT_METADATA = "InconstistentMetadata";

        /// <summary>
        /// Type of entity difference was from trivial difference.
        /// </summary>
        public const string DIFFERENCETYPE_TRIVIAL = "Trivial";

        /// <summary>
        /// Type of entity difference was from field order.
        /// </summary>
        public const string DIFFERENCETYPE_ENTITY_FIELD_ORDER = "EntityFieldOrder";

        /// <summary>
        /// Group of entity to analize.
        /// </summary>
        public const string DIFFERENCE_GROUP_ENTITY_CODE = "Code";

        /// <summary>
        /// Group of data entity analize.
        /// </summary>
        public const string DIFFERENCE_GROUP_ENTITY_DATA = "Data";

        /// <summary>
        /// Group type SQL object stored procedures.
        /// </summary>
        public const string DIFFERENCE_GROUP_SQLOBJECT_STOREDPROCEDURE = "StoredProcedure";

        /// <summary>
        /// Group SQL object type functions.
        /// </summary>
        public const string DIFFERENCE_GROUP_SQLOBJECT_FUNCTION = "Function";

        /// <summary>
        /// Group SQL object type view.
        /// </summary>
        public const string DIFFERENCE_GROUP_SQLOBJECT_VIEW = "View";

        /// <summary>
        /// Group SQL object type view index.
        /// </summary>
        public const string DIFFERENCE_GROUP_SQLOBJECT_VIEWINDEX = "ViewIndex";

        /// <summary>
        /// Group SQl object type trigger.
        /// </summary>
        public const string DIFFERENCE_GROUP_SQLOBJECT_TRIGGER = "Trigger";
    }
}
