/*
 * Names of the XML elements and attributes used in template and container files. XML names are
 * case-sensitive, so these must match the files exactly.
 */
namespace GalmeZo.DataFile.Xml
{
    /// <summary>
    /// TemplateSerializer reads through these constants, while ContainerSerializer uses some and
    /// writes many names as literals. Changing a value here therefore does not change every place
    /// that name appears.
    /// </summary>
    public class DataFileXmlConstants
    {
        public const string TEMPLATE_XMLELEMENT_NAME = "Template";
        public const string CONTAINER_XMLELEMENT_NAME = "Container";
        public const string DATA_XMLELEMENT_NAME = "Data";
        public const string PARAMETER_XMLELEMENT_NAME = "Parameter";
        public const string SET_XMLELEMENT_NAME = "Set";
        public const string RECORD_XMLELEMENT_NAME = "Record";
        public const string COLUMN_XMLELEMENT_NAME = "Column";
        /// <summary>
        /// Write uses Field for record values, but ReadRecord accepts any element name there.
        /// </summary>
        public const string FIELD_XMLELEMENT_NAME = "Field";
        public const string PROPERTY_XMLELEMENT_NAME = "Property";

        public const string FILEPATTERN_XMLATTRIBUTE_NAME = "filepattern";
        public const string TYPE_XMLATTRIBUTE_NAME = "type";
        public const string DESCRIPTION_XMLATTRIBUTE_NAME = "description";
        public const string CAPTION_XMLATTRIBUTE_NAME = "caption";
        public const string ALLOWMULTIPLE_XMLATTRIBUTE_NAME = "allowmultiple";
        public const string TEMPLATE_XMLATTRIBUTE_NAME = "template";
        public const string NAME_XMLATTRIBUTE_NAME = "name";
        public const string FILTER_XMLATTRIBUTE_NAME = "filter";
        public const string UPDATERULE_XMLATTRIBUTE_NAME = "updaterule";
        public const string UPDATEHISTORY_XMLATTRIBUTE_NAME = "updatehistory";
        public const string UPDATECRTUPD_XMLATTRIBUTE_NAME = "updatecrtupd";
        public const string DELETE_XMLATTRIBUTE_NAME = "delete";
    }
}
