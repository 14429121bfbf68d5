/*
 * Exposes the attribute names of the entity model XML as C# constants. Each one takes its text
 * from a constant of EntityXmlConstants, so the attribute text itself is set in that one place.
 * This class only supplies the names under which code refers to it. The members hold no logic and
 * share no state, and none depends on another or on any order of use.
 */
namespace GalmeZo.DataModel.Xml.Serialization
{
    /// <summary>
    /// XML attribute names of the entity model files under the names EntitySerializer uses; the values are
    /// those of EntityXmlConstants. Field is the attribute of RelationField and IndexField, written with
    /// the same text as the Field element.
    /// </summary>
    public static class EntityAttributes
    {
        /// <summary>
        /// Every member is a const bound to another const. The compiler therefore copies the final
        /// string into each assembly that uses it. After a value in EntityXmlConstants changes,
        /// code built against the old value keeps the old text until it is rebuilt. Being
        /// compile-time constants, these names can also stand in switch case labels and in
        /// attribute arguments.
        /// </summary>
        public const string Alias = EntityXmlConstants.ALIAS_XMLATTRIBUTE_NAME;
        public const string Alignment = EntityXmlConstants.ALIGNMENT_XMLATTRIBUTE_NAME;
        public const string AllowsNull = EntityXmlConstants.ALLOWSNULL_XMLATTRIBUTE_NAME;
        public const string ANSIPaddingOff = EntityXmlConstants.ANSIPADDINGOFF_XMLATTRIBUTE_NAME;
        public const string AutoPostBack = EntityXmlConstants.AUTOPOSTBACK_XMLATTRIBUTE_NAME;
        public const string Caption = EntityXmlConstants.CAPTION_XMLATTRIBUTE_NAME;
        public const string CellHeight = EntityXmlConstants.CELLHEIGHT_XMLATTRIBUTE_NAME;
        public const string CellWidth = EntityXmlConstants.CELLWIDTH_XMLATTRIBUTE_NAME;
        public const string Comment = EntityXmlConstants.COMMENT_XMLATTRIBUTE_NAME;
        public const string ControlType = EntityXmlConstants.CONTROLTYPE_XMLATTRIBUTE_NAME;
        public const string Converter = EntityXmlConstants.CONVERTER_XMLATTRIBUTE_NAME;
        public const string DataType = EntityXmlConstants.DATATYPE_XMLATTRIBUTE_NAME;
        /// <summary>
        /// Datentyp reads DATENTYP_XMLATTRIBUTE_NAME, a constant separate from the one behind
        /// DataType. Each of the two members follows only its own constant, so changing one leaves
        /// the other as it is.
        /// </summary>
        public const string Datentyp = EntityXmlConstants.DATENTYP_XMLATTRIBUTE_NAME;
        public const string DefaultValue = EntityXmlConstants.DEFAULTVALUE_XMLATTRIBUTE_NAME;
        public const string DeleteRule = EntityXmlConstants.DELETERULE_XMLATTRIBUTE_NAME;
        public const string Description = EntityXmlConstants.DESCRIPTION_XMLATTRIBUTE_NAME;
        public const string DisplayFormat = EntityXmlConstants.DISPLAYFORMAT_XMLATTRIBUTE_NAME;
        public const string EditFormat = EntityXmlConstants.EDITFORMAT_XMLATTRIBUTE_NAME;
        public const string EditHeight = EntityXmlConstants.EDITHEIGHT_XMLATTRIBUTE_NAME;
        public const string EditWidth = EntityXmlConstants.EDITWIDTH_XMLATTRIBUTE_NAME;
        public const string Enable = EntityXmlConstants.ENABLE_XMLATTRIBUTE_NAME;
        public const string Expression = EntityXmlConstants.EXPRESSION_XMLATTRIBUTE_NAME;
        /// <summary>
        /// EntityElements.Field reads the same FIELD_XMLELEMENT_NAME constant. Changing that one
        /// value therefore renames the Field element and this attribute together. For the attribute
        /// to get a text of its own, it would need a constant of its own in EntityXmlConstants.
        /// </summary>
        public const string Field = EntityXmlConstants.FIELD_XMLELEMENT_NAME;
        public const string FillFactor = EntityXmlConstants.FILLFACTOR_XMLATTRIBUTE_NAME;
        public const string Filter = EntityXmlConstants.FILTER_XMLATTRIBUTE_NAME;
        public const string FormatType = EntityXmlConstants.FORMATTYPE_XMLATTRIBUTE_NAME;
        public const string FullTextKeyIndex = EntityXmlConstants.FULLTEXTKEYINDEX_XMLATTRIBUTE_NAME;
        public const string GenerationType = EntityXmlConstants.GENERATIONTYPE_XMLATTRIBUTE_NAME;
        public const string History = EntityXmlConstants.HISTORY_XMLATTRIBUTE_NAME;
        public const string HistoryType = EntityXmlConstants.HISTORYTYPE_XMLATTRIBUTE_NAME;
        public const string IsClustered = EntityXmlConstants.ISCLUSTERED_XMLATTRIBUTE_NAME;
        public const string IsForeignKeyConstraint = EntityXmlConstants.ISFOREIGNKEYCONSTRAINT_XMLATTRIBUTE_NAME;
        public const string IsFullText = EntityXmlConstants.ISFULLTEXT_XMLATTRIBUTE_NAME;
        public const string IsInclude = EntityXmlConstants.ISINCLUDE_XMLATTRIBUTE_NAME;
        /// <summary>
        /// The member name drops the R of the constant's name, ISPRKEYCLUSTERED. A search for
        /// IsPKeyClustered therefore does not turn up the constant it reads.
        /// </summary>
        public const string IsPKeyClustered = EntityXmlConstants.ISPRKEYCLUSTERED_XMLATTRIBUTE_NAME;
        public const string IsPrimaryKey = EntityXmlConstants.ISPRIMARYKEY_XMLATTRIBUTE_NAME;
        public const string IsUniqueConstraint = EntityXmlConstants.ISUNIQUECONSTRAINT_XMLATTRIBUTE_NAME;
        public const string IsXML = EntityXmlConstants.ISXML_XMLATTRIBUTE_NAME;
        public const string ListDataSource = EntityXmlConstants.LISTDATASOURCE_XMLATTRIBUTE_NAME;
        public const string ListDisplayMember = EntityXmlConstants.LISTDISPLAYMEMBER_XMLATTRIBUTE_NAME;
        public const string ListValueMember = EntityXmlConstants.LISTVALUEMEMBER_XMLATTRIBUTE_NAME;
        public const string MaxCellWidth = EntityXmlConstants.MAXCELLWIDTH_XMLATTRIBUTE_NAME;
        public const string MaxEditMode = EntityXmlConstants.MAXEDITMODE_XMLATTRIBUTE_NAME;
        public const string MaxLength = EntityXmlConstants.MAXLENGTH_XMLATTRIBUTE_NAME;
        public const string MaxValueInclusive = EntityXmlConstants.MAXVALUEINCLUSIVE_XMLATTRIBUTE_NAME;
        public const string MinCellWidth = EntityXmlConstants.MINCELLWIDTH_XMLATTRIBUTE_NAME;
        public const string MinLength = EntityXmlConstants.MINLENGTH_XMLATTRIBUTE_NAME;
        public const string MinValueInclusive = EntityXmlConstants.MINVALUEINCLUSIVE_XMLATTRIBUTE_NAME;
        public const string Name = EntityXmlConstants.NAME_XMLATTRIBUTE_NAME;
        public const string Options = EntityXmlConstants.OPTIONS_XMLATTRIBUTE_NAME;
        public const string PhysName = EntityXmlConstants.PHYSNAME_XMLATTRIBUTE_NAME;
        public const string PKeyType = EntityXmlConstants.PKEYTYPE_XMLATTRIBUTE_NAME;
        public const string Precision = EntityXmlConstants.PRECISION_XMLATTRIBUTE_NAME;
        public const string QueryEntity = EntityXmlConstants.QUERYENTITY_XMLATTRIBUTE_NAME;
        public const string RefEntity = EntityXmlConstants.REFENTITY_XMLATTRIBUTE_NAME;
        public const string RefField = EntityXmlConstants.REFFIELD_XMLATTRIBUTE_NAME;
        public const string RefTab = EntityXmlConstants.REFTAB_XMLATTRIBUTE_NAME;
        public const string Scale = EntityXmlConstants.SCALE_XMLATTRIBUTE_NAME;
        public const string ShortCaption = EntityXmlConstants.SHORTCAPTION_XMLATTRIBUTE_NAME;
        public const string ShortDescription = EntityXmlConstants.SHORTDESCRIPTION_XMLATTRIBUTE_NAME;
        public const string SortDirection = EntityXmlConstants.SORTDIRECTION_XMLATTRIBUTE_NAME;
        public const string SortFormat = EntityXmlConstants.SORTFORMAT_XMLATTRIBUTE_NAME;
        public const string SortNr = EntityXmlConstants.SORTNR_XMLATTRIBUTE_NAME;
        public const string Subsystem = EntityXmlConstants.SUBSYSTEM_XMLATTRIBUTE_NAME;
        public const string SuppressFill = EntityXmlConstants.SUPPRESSFILL_XMLATTRIBUTE_NAME;
        public const string Type = EntityXmlConstants.TYPE_XMLATTRIBUTE_NAME;
        /// <summary>
        /// The members, this last one included, run in alphabetical order of their names, ignoring
        /// case; for example PhysName comes before PKeyType and PKeyType before Precision. Keeping
        /// to that order makes the place of a new attribute plain and a duplicate easy to spot.
        /// </summary>
        public const string UpdateRule = EntityXmlConstants.UPDATERULE_XMLATTRIBUTE_NAME;
    }
}
