/*
 * Constant strings naming the XML elements and attributes of entity definitions, plus lowercase
 * boolean text. Element names follow the model tree: a container of Entity items, each with SQL
 * and TM parts, fields, relations and indexes. Fields carry ADE, SQL and TM parts, while relations
 * and indexes carry SQL and TM parts and their own field lists. Most attribute names equal the
 * name of a model property, such as Name, PhysName or IsPrimaryKey, and the Generate names come
 * last.
 */
namespace GalmeZo.DataModel.Xml.Serialization
{
    public class EntityXmlConstants
    {
        public const string ENTITYCONTAINER_XMLELEMENT_NAME = "EntityContainer";
        public const string ENTITY_XMLELEMENT_NAME = "Entity";
        public const string SQLENTITY_XMLELEMENT_NAME = "SQLEntity";
        public const string TMENTITY_XMLELEMENT_NAME = "TMEntity";
        public const string FIELD_XMLELEMENT_NAME = "Field";
        public const string RELATION_XMLELEMENT_NAME = "Relation";
        public const string INDEX_XMLELEMENT_NAME = "Index";
        public const string ADEFIELD_XMLELEMENT_NAME = "ADEField";
        public const string SQLFIELD_XMLELEMENT_NAME = "SQLField";
        public const string TMFIELD_XMLELEMENT_NAME = "TMField";
        public const string SQLRELATION_XMLELEMENT_NAME = "SQLRelation";
        public const string TMRELATION_XMLELEMENT_NAME = "TMRelation";
        public const string RELATIONFIELD_XMLELEMENT_NAME = "RelationField";
        public const string SQLINDEX_XMLELEMENT_NAME = "SQLIndex";
        public const string TMINDEX_XMLELEMENT_NAME = "TMIndex";
        public const string INDEXFIELD_XMLELEMENT_NAME = "IndexField";

        /// <summary>
        /// bool.TrueString is "True", so this holds "true". It is static readonly rather than const
        /// because a const cannot hold a method result. Both values match the lowercase literals of
        /// xs:boolean.
        /// </summary>
        public readonly static string TrueString = bool.TrueString.ToLower();
        public readonly static string FalseString = bool.FalseString.ToLower();

        /// <summary>
        /// Entity-level attribute names: Name through Comment, and Subsystem, match Entity
        /// properties, while Alias, PhysName and IsPKeyClustered match SQLEntity members that the
        /// history builder reads.
        /// </summary>
        public const string NAME_XMLATTRIBUTE_NAME = "Name";
        public const string TYPE_XMLATTRIBUTE_NAME = "Type";
        public const string HISTORYTYPE_XMLATTRIBUTE_NAME = "HistoryType";
        public const string SHORTDESCRIPTION_XMLATTRIBUTE_NAME = "ShortDescription";
        public const string DESCRIPTION_XMLATTRIBUTE_NAME = "Description";
        public const string COMMENT_XMLATTRIBUTE_NAME = "Comment";
        public const string ALIAS_XMLATTRIBUTE_NAME = "Alias";
        public const string PHYSNAME_XMLATTRIBUTE_NAME = "PhysName";
        public const string ISPRKEYCLUSTERED_XMLATTRIBUTE_NAME = "IsPKeyClustered";
        public const string PKEYTYPE_XMLATTRIBUTE_NAME = "PKeyType";
        public const string QUERYENTITY_XMLATTRIBUTE_NAME = "QueryEntity";
        public const string SUBSYSTEM_XMLATTRIBUTE_NAME = "Subsystem";

        /// <summary>
        /// Field attribute names matching the Field properties from FormatType to Scale; in XML
        /// these are text, even where the property is bool or int?.
        /// </summary>
        public const string FORMATTYPE_XMLATTRIBUTE_NAME = "FormatType";
        public const string ISPRIMARYKEY_XMLATTRIBUTE_NAME = "IsPrimaryKey";
        public const string MINVALUEINCLUSIVE_XMLATTRIBUTE_NAME = "MinValueInclusive";
        public const string MAXVALUEINCLUSIVE_XMLATTRIBUTE_NAME = "MaxValueInclusive";
        public const string MINLENGTH_XMLATTRIBUTE_NAME = "MinLength";
        public const string MAXLENGTH_XMLATTRIBUTE_NAME = "MaxLength";
        public const string PRECISION_XMLATTRIBUTE_NAME = "Precision";
        public const string SCALE_XMLATTRIBUTE_NAME = "Scale";

        /// <summary>
        /// AllowsNull and DefaultValue exist on both Field and SQLField, so one attribute name can
        /// label either element.
        /// </summary>
        public const string SHORTCAPTION_XMLATTRIBUTE_NAME = "ShortCaption";
        public const string CAPTION_XMLATTRIBUTE_NAME = "Caption";
        public const string ALLOWSNULL_XMLATTRIBUTE_NAME = "AllowsNull";
        public const string DEFAULTVALUE_XMLATTRIBUTE_NAME = "DefaultValue";
        public const string ANSIPADDINGOFF_XMLATTRIBUTE_NAME = "ANSIPaddingOff";

        /// <summary>
        /// ADEField attributes, matching the two properties that ADEField.Clone copies.
        /// </summary>
        public const string DATENTYP_XMLATTRIBUTE_NAME = "Datentyp";
        public const string REFTAB_XMLATTRIBUTE_NAME = "RefTab";

        /// <summary>
        /// Column attributes; DataType matches the SQLField property that AddDelDatField sets to
        /// datetime2.
        /// </summary>
        public const string DATATYPE_XMLATTRIBUTE_NAME = "DataType";
        public const string DISPLAYFORMAT_XMLATTRIBUTE_NAME = "DisplayFormat";
        public const string EDITFORMAT_XMLATTRIBUTE_NAME = "EditFormat";
        public const string SORTFORMAT_XMLATTRIBUTE_NAME = "SortFormat";
        public const string CONTROLTYPE_XMLATTRIBUTE_NAME = "ControlType";
        public const string CELLWIDTH_XMLATTRIBUTE_NAME = "CellWidth";
        public const string CELLHEIGHT_XMLATTRIBUTE_NAME = "CellHeight";
        public const string EDITWIDTH_XMLATTRIBUTE_NAME = "EditWidth";
        public const string EDITHEIGHT_XMLATTRIBUTE_NAME = "EditHeight";
        public const string MINCELLWIDTH_XMLATTRIBUTE_NAME = "MinCellWidth";
        public const string MAXCELLWIDTH_XMLATTRIBUTE_NAME = "MaxCellWidth";
        public const string MAXEDITMODE_XMLATTRIBUTE_NAME = "MaxEditMode";
        public const string ALIGNMENT_XMLATTRIBUTE_NAME = "Alignment";
        public const string LISTDATASOURCE_XMLATTRIBUTE_NAME = "ListDataSource";
        public const string LISTVALUEMEMBER_XMLATTRIBUTE_NAME = "ListValueMember";
        public const string LISTDISPLAYMEMBER_XMLATTRIBUTE_NAME = "ListDisplayMember";
        public const string SUPPRESSFILL_XMLATTRIBUTE_NAME = "SuppressFill";
        public const string CONVERTER_XMLATTRIBUTE_NAME = "Converter";
        public const string AUTOPOSTBACK_XMLATTRIBUTE_NAME = "AutoPostBack";
        public const string EXPRESSION_XMLATTRIBUTE_NAME = "Expression";

        public const string SORTNR_XMLATTRIBUTE_NAME = "SortNr";
        public const string SORTDIRECTION_XMLATTRIBUTE_NAME = "SortDirection";

        /// <summary>
        /// Relation attributes: RefEntity and IsForeignKeyConstraint match Relation properties, and
        /// RefField below matches RelationField.RefField, which names the field in the referenced
        /// entity.
        /// </summary>
        public const string REFENTITY_XMLATTRIBUTE_NAME = "RefEntity";
        public const string ISFOREIGNKEYCONSTRAINT_XMLATTRIBUTE_NAME = "IsForeignKeyConstraint";
        public const string DELETERULE_XMLATTRIBUTE_NAME = "DeleteRule";
        public const string UPDATERULE_XMLATTRIBUTE_NAME = "UpdateRule";

        public const string REFFIELD_XMLATTRIBUTE_NAME = "RefField";

        /// <summary>
        /// Index attributes; IsUniqueConstraint matches an Index property and IsClustered a
        /// SQLIndex property, and the history builder sets both.
        /// </summary>
        public const string ISUNIQUECONSTRAINT_XMLATTRIBUTE_NAME = "IsUniqueConstraint";
        public const string ISFULLTEXT_XMLATTRIBUTE_NAME = "IsFullText";
        public const string ISXML_XMLATTRIBUTE_NAME = "IsXML";
        public const string HISTORY_XMLATTRIBUTE_NAME = "History";
        public const string ISCLUSTERED_XMLATTRIBUTE_NAME = "IsClustered";
        public const string FILLFACTOR_XMLATTRIBUTE_NAME = "FillFactor";
        public const string FILTER_XMLATTRIBUTE_NAME = "Filter";
        public const string FULLTEXTKEYINDEX_XMLATTRIBUTE_NAME = "FullTextKeyIndex";

        public const string ISINCLUDE_XMLATTRIBUTE_NAME = "IsInclude";
        public const string OPTIONS_XMLATTRIBUTE_NAME = "Options";

        /// <summary>
        /// Generate element names, one per Generate property. The constant for ValidateDataTable
        /// holds "ValidateTable", so the XML name differs from the property name.
        /// </summary>
        public const string GENERATE_XMLELEMENT_NAME = "Generate";
        public const string NULLABLETYPES_XMLELEMENT_NAME = "NullableTypes";
        public const string TABLEMODULE_XMLELEMENT_NAME = "TableModule";
        public const string PREPERSIST_XMLELEMENT_NAME = "PrePersist";
        public const string POSTPERSIST_XMLELEMENT_NAME = "PostPersist";
        public const string VALIDATEDATATABLE_XMLELEMENT_NAME = "ValidateTable";
        public const string DATAROWVALIDATE_XMLELEMENT_NAME = "DataRowValidate";
        public const string DATAROWCOMPLETE_XMLELEMENT_NAME = "DataRowComplete";
        public const string DYNAMICPROPERTY_XMLELEMENT_NAME = "DynamicProperty";
        public const string DYNAMICEXPRESSION_XMLELEMENT_NAME = "DynamicExpression";

        /// <summary>
        /// Attribute names for the Generate child elements; Generate holds a bool for NullableTypes
        /// and a GenerationType for each other switch.
        /// </summary>
        public const string ENABLE_XMLATTRIBUTE_NAME = "Enable";
        public const string GENERATIONTYPE_XMLATTRIBUTE_NAME = "GenerationType";
    }
}
