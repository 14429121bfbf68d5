/*
 * Exposes the element names of the entity model XML as C# constants, each taking its text from a
 * constant of EntityXmlConstants, as EntityAttributes does for attributes. As there, the members
 * are compile-time constants copied into the code that uses them, so users need a rebuild after a
 * value changes. They are listed in alphabetical order of their names, ignoring case.
 */
namespace GalmeZo.DataModel.Xml.Serialization
{
    /// <summary>
    /// XML element names of the entity model files under the names EntitySerializer uses; the values are
    /// those of EntityXmlConstants.
    /// </summary>
    public static class EntityElements
    {
        public const string ADEField = EntityXmlConstants.ADEFIELD_XMLELEMENT_NAME;
        public const string DataRowComplete = EntityXmlConstants.DATAROWCOMPLETE_XMLELEMENT_NAME;
        public const string DataRowValidate = EntityXmlConstants.DATAROWVALIDATE_XMLELEMENT_NAME;
        public const string DynamicExpression = EntityXmlConstants.DYNAMICEXPRESSION_XMLELEMENT_NAME;
        public const string DynamicProperty = EntityXmlConstants.DYNAMICPROPERTY_XMLELEMENT_NAME;
        public const string Entity = EntityXmlConstants.ENTITY_XMLELEMENT_NAME;
        public const string EntityContainer = EntityXmlConstants.ENTITYCONTAINER_XMLELEMENT_NAME;
        /// <summary>
        /// Shares FIELD_XMLELEMENT_NAME with EntityAttributes.Field, so the Field element and the
        /// Field attribute always carry the same text.
        /// </summary>
        public const string Field = EntityXmlConstants.FIELD_XMLELEMENT_NAME;
        public const string Generate = EntityXmlConstants.GENERATE_XMLELEMENT_NAME;
        public const string Index = EntityXmlConstants.INDEX_XMLELEMENT_NAME;
        public const string IndexField = EntityXmlConstants.INDEXFIELD_XMLELEMENT_NAME;
        public const string NullableTypes = EntityXmlConstants.NULLABLETYPES_XMLELEMENT_NAME;
        public const string PostPersist = EntityXmlConstants.POSTPERSIST_XMLELEMENT_NAME;
        public const string PrePersist = EntityXmlConstants.PREPERSIST_XMLELEMENT_NAME;
        public const string Relation = EntityXmlConstants.RELATION_XMLELEMENT_NAME;
        public const string RelationField = EntityXmlConstants.RELATIONFIELD_XMLELEMENT_NAME;
        public const string SQLEntity = EntityXmlConstants.SQLENTITY_XMLELEMENT_NAME;
        public const string SQLField = EntityXmlConstants.SQLFIELD_XMLELEMENT_NAME;
        public const string SQLIndex = EntityXmlConstants.SQLINDEX_XMLELEMENT_NAME;
        public const string SQLRelation = EntityXmlConstants.SQLRELATION_XMLELEMENT_NAME;
        public const string TableModule = EntityXmlConstants.TABLEMODULE_XMLELEMENT_NAME;
        public const string TMEntity = EntityXmlConstants.TMENTITY_XMLELEMENT_NAME;
        public const string TMField = EntityXmlConstants.TMFIELD_XMLELEMENT_NAME;
        public const string TMIndex = EntityXmlConstants.TMINDEX_XMLELEMENT_NAME;
        public const string TMRelation = EntityXmlConstants.TMRELATION_XMLELEMENT_NAME;
        /// <summary>
        /// ValidateTable reads VALIDATEDATATABLE_XMLELEMENT_NAME. The member name leaves out the
        /// Data of the constant's name, which matters when searching for one by the other.
        /// </summary>
        public const string ValidateTable = EntityXmlConstants.VALIDATEDATATABLE_XMLELEMENT_NAME;
    }
}
