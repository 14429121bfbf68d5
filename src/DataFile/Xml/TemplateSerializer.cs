/*
 * Parses a template XML file into a Template: the root's attributes, its Parameter elements, and
 * its Set elements with their Column rules. Read drives a forward-only reader through
 * ReadParameter, ReadSet and ReadColumn. Each leaves the reader on its element's end tag, or on
 * the start tag when self-closing, so Read's next call reaches the following sibling. Whitespace
 * is ignored, so nothing but end of input may follow the Template end tag.
 */
using System;
using System.IO;
using System.Xml;
using GalmeZo.DataFile.Common;
using GalmeZo.DataFile.Model;

namespace GalmeZo.DataFile.Xml
{
    public class TemplateSerializer
	{
		/// <summary>
		/// Any error, including the XmlExceptions raised here, is rethrown as a plain Exception
		/// naming the file, and only the original message is kept. FileName is the bare name that
		/// TemplateManager matches on, and FilePath is the full path.
		/// </summary>
		public Template Read(string strFilename)
		{
			var settings = new XmlReaderSettings()
			{
				IgnoreWhitespace = true,
				IgnoreComments = true,
			};

            string strType;
            string strCaption;
            string strFilePattern;
            Template template;
            
            try
            {
                using XmlReader reader = XmlReader.Create(strFilename, settings);
                reader.MoveToContent();

                if (reader.Name != DataFileXmlConstants.TEMPLATE_XMLELEMENT_NAME)
                {
                    ThrowXmlException($"Root element '{DataFileXmlConstants.TEMPLATE_XMLELEMENT_NAME}' not found.", reader);
                }

                strType = reader.GetAttribute(DataFileXmlConstants.TYPE_XMLATTRIBUTE_NAME);
                // A missing caption or description attribute adds nothing to the joined caption.
                strCaption = string.Concat(reader.GetAttribute(DataFileXmlConstants.CAPTION_XMLATTRIBUTE_NAME), reader.GetAttribute(DataFileXmlConstants.DESCRIPTION_XMLATTRIBUTE_NAME));
                strFilePattern = reader.GetAttribute(DataFileXmlConstants.FILEPATTERN_XMLATTRIBUTE_NAME);

                template = new Template
                {
                    FileName = Path.GetFileName(strFilename),
                    FilePath = Path.GetFullPath(strFilename),
                    Caption = strCaption,
                    FilePattern = strFilePattern,
                    Type = strType
                };


                // The loop stops at the first node that is not a Parameter or Set start tag.
                // ReadEndElement then requires that node to be the Template end tag.
                while (reader.Read() && reader.IsStartElement() && (reader.Name == DataFileXmlConstants.PARAMETER_XMLELEMENT_NAME || reader.Name == DataFileXmlConstants.SET_XMLELEMENT_NAME))
                {
                    if (reader.Name == DataFileXmlConstants.PARAMETER_XMLELEMENT_NAME)
                    {
                        this.ReadParameter(reader, template);
                    }
                    else if (reader.Name == DataFileXmlConstants.SET_XMLELEMENT_NAME)
                    {
                        this.ReadSet(reader, template);
                    }
                }

                reader.ReadEndElement();
                if (reader.NodeType != XmlNodeType.None)
                    ThrowXmlException("End expected.", reader);
            }
            catch (Exception ex)
            {
                throw new Exception($"Error reading file '{strFilename}': {ex.Message}");
            }
            return template;
		}

        /// <summary>
        /// Name is required. allowmultiple falls back to false when missing or not a boolean, and a
        /// self-closing element gives an empty default value.
        /// </summary>
        private void ReadParameter(XmlReader reader, Template template)
        {
            string strName = reader.GetAttribute(DataFileXmlConstants.NAME_XMLATTRIBUTE_NAME);

            if (string.IsNullOrEmpty(strName))
            {
                ThrowXmlException($"Missing required attribute '{DataFileXmlConstants.NAME_XMLATTRIBUTE_NAME}'.", reader);
            }

            string strCaption = reader.GetAttribute(DataFileXmlConstants.CAPTION_XMLATTRIBUTE_NAME);
            bool.TryParse(reader.GetAttribute(DataFileXmlConstants.ALLOWMULTIPLE_XMLATTRIBUTE_NAME), out bool allowMultiple);

            string strValue = "";
            if (!reader.IsEmptyElement)
            {
                reader.Read();
                strValue = reader.ReadContentAsString();
            }
            Parameter parameter = new Parameter(strName)
            {
                Caption = strCaption,
                AllowMultiple = allowMultiple,
                Value = strValue
            };
            template.Parameters.Add(parameter);
        }

        /// <summary>
        /// Name is required, filter may be null, and the history flags default to false. The set is
        /// added to the template before its children are read, and only Column children are read.
        /// </summary>
        private void ReadSet(XmlReader reader, Template template)
        {
            string strName = reader.GetAttribute(DataFileXmlConstants.NAME_XMLATTRIBUTE_NAME);

            if (string.IsNullOrEmpty(strName))
            {
                ThrowXmlException($"Missing required attribute '{DataFileXmlConstants.NAME_XMLATTRIBUTE_NAME}'.", reader);
            }

            string strFilter = reader.GetAttribute(DataFileXmlConstants.FILTER_XMLATTRIBUTE_NAME);

            UpdateRule updateRule = (UpdateRule)GetEnumAttribute(reader, DataFileXmlConstants.UPDATERULE_XMLATTRIBUTE_NAME, typeof(UpdateRule), UpdateRule.Unspecified);

            TemplateSet set = new TemplateSet(strName, strFilter, updateRule)
            {
                UpdateHistory = GetBoolAttribute(reader, DataFileXmlConstants.UPDATEHISTORY_XMLATTRIBUTE_NAME, false, false),
                UpdateCrtUpd = GetBoolAttribute(reader, DataFileXmlConstants.UPDATECRTUPD_XMLATTRIBUTE_NAME, false, false)
            };


            template.Sets.Add(set);
            if (reader.IsEmptyElement)
                return;

            while (reader.Read() && reader.IsStartElement() && reader.Name == DataFileXmlConstants.COLUMN_XMLELEMENT_NAME)
            {
                this.ReadColumn(reader, set);
            }
        }

        /// <summary>
        /// The name is not checked. A non-empty Column must have no content, since one Read has to
        /// land on its end tag.
        /// </summary>
        private void ReadColumn(XmlReader reader, TemplateSet set)
        {
            string strName = reader.GetAttribute(DataFileXmlConstants.NAME_XMLATTRIBUTE_NAME);
            UpdateRule updateRule = (UpdateRule)GetEnumAttribute(reader, DataFileXmlConstants.UPDATERULE_XMLATTRIBUTE_NAME, typeof(UpdateRule), UpdateRule.Unspecified);

            set.Columns.Add(new TemplateColumn(strName, updateRule));

            if (!reader.IsEmptyElement)
                reader.Read();
        }

        /// <summary>
        /// An unparseable value returns bDefault before the required check, so bRequired rejects
        /// only a missing or empty attribute. Both callers pass false.
        /// </summary>
        private bool GetBoolAttribute(XmlReader reader, string strName, bool bDefault, bool bRequired)
        {
            string strValue = reader.GetAttribute(strName);

            bool? value = null;
            if (string.IsNullOrEmpty(strValue) == false)
            {
                if (bool.TryParse(strValue, out var b) == false)
                    return bDefault;
                value = b;
            }

            if (value is not null)
                return (bool)value;

            if (bRequired)
            {
                var info = reader as IXmlLineInfo;
                throw new XmlException($"Attribute '{strName}' is required and must be of type bool", null, info?.LineNumber ?? 0, info?.LinePosition ?? 0);
            }

            return bDefault;
        }

        /// <summary>
        /// Enum.Parse here is case-sensitive and accepts numeric strings. On failure oDefault is
        /// returned, and an error is raised only for a null oDefault, which no caller passes.
        /// </summary>
        private static object GetEnumAttribute(XmlReader reader, string strName, Type type, object oDefault)
        {
            string strValue = reader.GetAttribute(strName);

            object oValue = null;
            if (string.IsNullOrEmpty(strValue) == false)
            {
                try
                {
                    oValue = Enum.Parse(type, strValue);
                }
                catch (ArgumentException)
                {
                    oValue = null;
                }
            }

            if (oValue != null)
                return oValue;

            if (oDefault == null)
            {
                ThrowXmlException($"Attribute '{strName}' must be specified and of type '{type.Name}'.", reader);
            }
            return oDefault;
        }

        /// <summary>
        /// Adds line and position when the reader can report them.
        /// </summary>
        private static void ThrowXmlException(string strMessage, XmlReader reader)
        {
            if(reader is IXmlLineInfo info)
            {
                throw new XmlException(strMessage, null, info.LineNumber, info.LinePosition);
            }
            else
            {
                throw new XmlException(strMessage);
            }
        }
    }
}
