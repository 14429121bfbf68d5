/*
 * Reads and writes container XML files that hold the parameters and record sets of a Data object.
 * Reading walks the document with a forward-only XmlReader. ReadData, ReadParameter, ReadSet,
 * ReadColumn and ReadRecord are each entered on their element's start tag and return on its end
 * tag, or on the start tag when it is self-closing, so the caller's next Read reaches the
 * following sibling. Sets are resolved to tables through this instance's Container. Writing emits
 * a Container root with one Data element.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using GalmeZo.DataFile.Model;
using GalmeZo.DataFile.Common;

namespace GalmeZo.DataFile.Xml
{
	public class ContainerSerializer
	{
        /// <summary>
        /// These are the characters counted by IsTagPolluted. POLLUTION_LIMIT is how many a value
        /// needs before Write stores it as CDATA instead of escaped text.
        /// </summary>
        private static readonly char[] TAG_CHARS = new char[] { '<', '>', '&' };
        private const int POLLUTION_LIMIT = 3;

		public Container Container
		{
			get;
		}

		public ContainerSerializer()
		{
            this.Container = new Container(false);
		}

		/// <summary>
		/// A null container keeps the one made by the parameterless constructor, so Container is
		/// never null.
		/// </summary>
		public ContainerSerializer(Container container)
			: this()
		{
            if (container is not null)
            {
                this.Container = container;
            }
		}

        /// <summary>
        /// Keeps only the sets named in setFilter, or all sets when it is null or empty. Whitespace
        /// nodes are kept, which is why ReadXml accepts trailing whitespace. Any failure is
        /// rethrown as a plain Exception naming the file, and only the original message is kept,
        /// not the exception.
        /// </summary>
        public void Read(Data data, IList<string> setFilter)
		{
            if (data is null)
            {
                throw new ArgumentNullException(nameof(data));
            }

			var settings = new XmlReaderSettings()
			{
                IgnoreWhitespace = false,
				IgnoreComments = true,
			};

            try
            {
                using XmlReader reader = XmlReader.Create(data.FileName, settings);

                this.ReadXml(reader, data, setFilter);
            }
            catch (Exception ex)
            {
                throw new Exception("Error reading file '" + data.FileName + "': " + ex.Message);
            }
		}

        /// <summary>
        /// data.FileName appears only in the error message. CloseInput keeps its default of false,
        /// so disposing the reader leaves the caller's stream open.
        /// </summary>
        public void Read(Data data, IList<string> setFilter, Stream stream)
        {
            if (data is null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            if (stream is null)
            {
                throw new ArgumentNullException(nameof(stream));
            }

            var settings = new XmlReaderSettings()
            {
                IgnoreWhitespace = false,
                IgnoreComments = true,
            };

            try
            {
                using (XmlReader reader = XmlReader.Create(stream, settings))
                {
                    this.ReadXml(reader, data, setFilter);
                }
			}
            catch (Exception ex)
            {
                throw new Exception("Error reading file '" + data.FileName + "': " + ex.Message);
            }
        }

        /// <summary>
        /// Creates the target directory if needed. Caption and template go on the Data element,
        /// where ReadData reads them back.
        /// </summary>
        public void Write(Data data)
		{
            if (data is null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            if (string.IsNullOrEmpty(data.FileName) == true)
            {
                throw new ArgumentException("No filename specified.");
            }

			string strPath = Path.GetDirectoryName(data.FileName);
            if(!string.IsNullOrEmpty(strPath) && !Directory.Exists(strPath))
            {
                Directory.CreateDirectory(strPath);
            }

            var settings = new XmlWriterSettings()
            {
                Indent = true,
                NewLineHandling = NewLineHandling.None,
                Encoding = System.Text.Encoding.UTF8,
            };

            using XmlWriter writer = XmlWriter.Create(data.FileName, settings);
            writer.WriteStartDocument();

            // Data and Container get no explicit end calls: disposing the writer at method end
            // closes the open elements. The braces only mirror the nesting.
            writer.WriteStartElement("Container");
            {
                writer.WriteStartElement("Data");
                {
                    if (string.IsNullOrEmpty(data.Caption) == false)
                    {
                        writer.WriteAttributeString("caption", data.Caption);
                    }
                    if (data.Template != null)
                    {
                        writer.WriteAttributeString(DataFileXmlConstants.TEMPLATE_XMLATTRIBUTE_NAME, data.Template);
                    }

                    foreach (Parameter parameter in data.Parameters)
                    {
                        writer.WriteStartElement("Parameter");
                        writer.WriteAttributeString(DataFileXmlConstants.NAME_XMLATTRIBUTE_NAME, parameter.Name);
                        if (!string.IsNullOrEmpty(parameter.Caption))
                            writer.WriteAttributeString("caption", parameter.Caption);
                        // bool.ToString writes 'True' or 'False', which bool.TryParse accepts on
                        // reading.
                        writer.WriteAttributeString("allowmultiple", parameter.AllowMultiple.ToString());
                        if (!string.IsNullOrEmpty(parameter.Value))
                            writer.WriteValue(parameter.Value);
                        writer.WriteEndElement();
                    }

                    foreach (Set set in data.Sets)
                    {
                        writer.WriteStartElement("Set");
                        writer.WriteAttributeString(DataFileXmlConstants.NAME_XMLATTRIBUTE_NAME, set.Table.Name);
                        if (string.IsNullOrEmpty(set.Filter) == false)
                        {
                            writer.WriteAttributeString(DataFileXmlConstants.FILTER_XMLATTRIBUTE_NAME, set.Filter);
                        }
                        // Default values are omitted: Unspecified rules and false flags.
                        // GetEnumAttribute and GetBoolAttribute restore them on reading.
                        if (set.UpdateRule != UpdateRule.Unspecified)
                        {
                            writer.WriteAttributeString(DataFileXmlConstants.UPDATERULE_XMLATTRIBUTE_NAME, set.UpdateRule.ToString());
                        }
                        if (set.UpdateHistory)
                        {
                            writer.WriteAttributeString(DataFileXmlConstants.UPDATEHISTORY_XMLATTRIBUTE_NAME, set.UpdateHistory.ToString());
                        }
                        if (set.UpdateCrtUpd)
                        {
                            writer.WriteAttributeString(DataFileXmlConstants.UPDATECRTUPD_XMLATTRIBUTE_NAME, set.UpdateCrtUpd.ToString());
                        }
                        
                        //Column updaterules
                        foreach (Column column in set.Table.Columns)
                        {
                            // Hidden columns are skipped here and in the field loop below, so they
                            // never appear in the file.
                            if (column.IsHidden)
                                continue;
                            // Only set-level rules other than Unspecified are written, and
                            // ReadColumn feeds them back into SetUpdateRule.
                            UpdateRule columnUpdaterule = set.GetUpdateRule(column);
                            if (columnUpdaterule != UpdateRule.Unspecified)
                            {
                                writer.WriteStartElement("Column");
                                writer.WriteAttributeString(DataFileXmlConstants.NAME_XMLATTRIBUTE_NAME, column.Name);
                                writer.WriteAttributeString(DataFileXmlConstants.UPDATERULE_XMLATTRIBUTE_NAME, columnUpdaterule.ToString());
                                writer.WriteEndElement();
                            }
                        }
                        // Keeps records whose Action is not Insert and whose numeric Action value
                        // is below 4.
                        IEnumerable<Record> records = set.Records.Where<Record>(record => (record.Action != DatabaseAction.Insert && (int)record.Action <4));
                        
                        foreach (Record record in records)
                        {
                            writer.WriteStartElement("Record");
                            if (record.UpdateRule != UpdateRule.Unspecified)
                            {
                                writer.WriteAttributeString(DataFileXmlConstants.UPDATERULE_XMLATTRIBUTE_NAME, record.UpdateRule.ToString());
                            }
                            if (record.Delete)
                            {
                                writer.WriteAttributeString(DataFileXmlConstants.DELETE_XMLATTRIBUTE_NAME, record.Delete.ToString());
                            }

                            foreach (Column column in set.Table.Columns)
                            {
                                if (column.IsHidden == false && column.IsIdentity == false)
                                {
                                    // The current value wins, and the container value is the
                                    // fallback. A column with neither is left out of the record.
                                    object value = record.GetCurrentValue(column);
                                    if (value == null)
                                    {
                                        value = record.GetContainerValue(column);
                                        if (value == null)
                                            continue;
                                    }

                                    // With UpdateCrtUpd set, columns flagged IsUpdCrtColumn are
                                    // not written.
                                    if (set.UpdateCrtUpd == false || column.IsUpdCrtColumn == false)
                                    {
                                        writer.WriteStartElement(DataFileXmlConstants.FIELD_XMLELEMENT_NAME);
                                        writer.WriteAttributeString(DataFileXmlConstants.NAME_XMLATTRIBUTE_NAME, column.Name);
                                        if (record.GetUpdateRule(column) != UpdateRule.Unspecified)
                                        {
                                            writer.WriteAttributeString(DataFileXmlConstants.UPDATERULE_XMLATTRIBUTE_NAME, record.GetUpdateRule(column).ToString());
                                        }

                                        // A null string leaves a self-closing Field, which
                                        // ReadRecord reads back as DBNull.Value.
                                        string strValue = TypeConverter.ConvertToString(value);
                                        if (strValue is not null)
                                        {
                                            // For example, 'a < b' has one marker and is escaped.
                                            // '<b>x</b>' reaches the limit of three and goes into
                                            // CDATA.
                                            if (IsTagPolluted(strValue))
                                            {
                                                writer.WriteCData(strValue);
                                            }
                                            else
                                            {
                                                writer.WriteValue(strValue);
                                            }
                                        }

                                        writer.WriteEndElement();
                                    }
                                }
                            }

                            writer.WriteEndElement();
                        }
                        writer.WriteEndElement();
                    }

                }
            }
		}

        /// <summary>
        /// The root must be Container, and its caption is the caption and description attributes
        /// joined, where a missing one adds nothing. The loop accepts a Data element or Parameter
        /// and Set elements directly under the root, and stops at the first other node.
        /// ReadEndElement then requires the Container end tag, after which only whitespace or end
        /// of input may follow.
        /// </summary>
        private void ReadXml(XmlReader reader, Data data, IList<string> setFilter)
        {
            reader.MoveToContent();

            if (reader.Name != "Container")
                ThrowXmlException("Root element 'Container' not found.", reader);

            string caption = string.Concat(reader.GetAttribute("caption"), reader.GetAttribute("description"));
            string strTemplate = reader.GetAttribute("template");

            data.Caption = caption;
            data.Template = strTemplate;

            while (reader.Read() && reader.IsStartElement() && (reader.Name == "Data" || reader.Name == "Parameter" || reader.Name == "Set"))
            {
                if (reader.Name == "Data")
                {
                    this.ReadData(reader, data, setFilter);
                }
                else if (reader.Name == "Parameter")
                {
                    this.ReadParameter(reader, data);
                }
                else if (reader.Name == "Set")
                {
                    this.ReadSet(reader, data, setFilter);
                }
            }

            reader.ReadEndElement();
            if (reader.NodeType != XmlNodeType.Whitespace && reader.NodeType != XmlNodeType.None)
                ThrowXmlException("End expected.", reader);

        }

        /// <summary>
        /// Caption and template here replace those taken from the root. The loop stops on the Data
        /// end tag.
        /// </summary>
        private void ReadData(XmlReader reader, Data data, IList<string> setFilter)
        {
            string caption = string.Concat(reader.GetAttribute("caption"), reader.GetAttribute("description"));
            string strTemplate = reader.GetAttribute("template");

            data.Caption = caption;
            data.Template = strTemplate;

            if (reader.IsEmptyElement)
                return;

            while (reader.Read() && reader.IsStartElement() && (reader.Name == "Parameter" || reader.Name == "Set"))
            {
                if (reader.Name == "Parameter")
                {
                    this.ReadParameter(reader, data);
                }
                else if (reader.Name == "Set")
                {
                    this.ReadSet(reader, data, setFilter);
                }
            }
        }

        /// <summary>
        /// Name is required. A missing or non-boolean allowmultiple gives false, and a self-closing
        /// element gives an empty value.
        /// </summary>
        private void ReadParameter(XmlReader reader, Data data)
        {
            string strName = reader.GetAttribute("name");

            if (string.IsNullOrEmpty(strName))
                ThrowXmlException("Missing required attribute 'name'.", reader);

            string strCaption = reader.GetAttribute("caption");
            bool.TryParse(reader.GetAttribute("allowmultiple"), out bool allowMultiple);

            string strValue = string.Empty;
            if (reader.IsEmptyElement == false)
            {
                reader.Read();
                strValue = reader.ReadContentAsString();
            }

            Parameter parameter = data.AddParameter(strName, strValue);
            parameter.Caption = strCaption;
            parameter.AllowMultiple = allowMultiple;
        }

        private void ReadSet(XmlReader reader, Data data, IList<string> setFilter)
        {
            string strName = reader.GetAttribute("name");

            if (string.IsNullOrEmpty(strName))
                ThrowXmlException("Missing required attribute 'name'.", reader);

            // For example, with ['Orders'] a Set named 'orders' is read and 'Lines' is skipped.
            // Disposing a subtree reader leaves the outer reader on the Set end tag, as callers
            // expect.
            if (setFilter != null && setFilter.Count > 0 && setFilter.Any(s => s.Equals(strName, StringComparison.InvariantCultureIgnoreCase)) == false)
            {
                if (reader.IsEmptyElement == false)
                {
                    using (reader.ReadSubtree()) { }
                }
                return;
            }

            Table table = this.Container.GetTable(strName);
            Set set = new Set(data, table)
            {
                Filter = reader.GetAttribute("filter"),
                UpdateRule = (UpdateRule)GetEnumAttribute(reader, "updaterule", typeof(UpdateRule), UpdateRule.Unspecified),
                UpdateHistory = GetBoolAttribute(reader, "updatehistory", false),
                UpdateCrtUpd = GetBoolAttribute(reader, "updatecrtupd", false),
            };
            
            data.AddSet(set);
            if (reader.IsEmptyElement)
                return;

            // 'Property' is read the same way as 'Column'.
            while (reader.Read() && reader.IsStartElement() && (reader.Name == "Column" || reader.Name == "Property" || reader.Name == "Record"))
            {
                if (reader.Name == "Column" || reader.Name == "Property")
                {
                    this.ReadColumn(reader, set);
                }
                else
                {
                    this.ReadRecord(reader, set);
                }
            }
        }

        /// <summary>
        /// The name is not checked. For a non-empty element, one Read must land on the end tag, so
        /// the element must have no content.
        /// </summary>
        private void ReadColumn(XmlReader reader, Set set)
        {
            string strName = reader.GetAttribute("name");
            UpdateRule updateRule = (UpdateRule)GetEnumAttribute(reader, "updaterule", typeof(UpdateRule), UpdateRule.Unspecified);
            set.SetUpdateRule(strName, updateRule);
            if(reader.IsEmptyElement == false) 
                reader.Read();
            
        }

        /// <summary>
        /// Each child is one field, named by its name attribute or else by the element name, so
        /// &lt;Field name="Id"&gt;5&lt;/Field&gt; and &lt;Id&gt;5&lt;/Id&gt; both set Id. Any
        /// element name is accepted.
        /// </summary>
        private void ReadRecord(XmlReader reader, Set set)
        {
            UpdateRule updateRule = (UpdateRule)GetEnumAttribute(reader, "updaterule", typeof(UpdateRule), UpdateRule.Unspecified);
            bool delete = GetBoolAttribute(reader, DataFileXmlConstants.DELETE_XMLATTRIBUTE_NAME, false);

            Record record = set.AddRecord(updateRule, delete);
            if (reader.IsEmptyElement)
                return;

            while (reader.Read() && reader.IsStartElement())
            {
                string strName = reader.GetAttribute("name");
                if (string.IsNullOrEmpty(strName))
                    strName = reader.Name;

                updateRule = (UpdateRule)GetEnumAttribute(reader, "updaterule", typeof(UpdateRule), UpdateRule.Unspecified);
                // A self-closing field gives DBNull.Value, while an open and close pair with
                // nothing inside gives an empty string.
                object value = DBNull.Value;

                if (reader.IsEmptyElement == false)
                {
                    reader.Read();
                    // The XML parser normalizes line breaks to \n, so they are widened back to
                    // \r\n.
                    value = reader.ReadContentAsString().Replace("\n", "\r\n");
                }

                record.SetContainerValue(strName, value);
                record.SetUpdateRule(strName, updateRule);
            }
        }

        /// <summary>
        /// Counting stops once POLLUTION_LIMIT is reached.
        /// </summary>
        private static bool IsTagPolluted(string strValue)
        {
            int index = strValue.IndexOfAny(TAG_CHARS);
            int nPollution = 0;

            while (index >= 0 && nPollution < POLLUTION_LIMIT)
            {
                nPollution++;
                index = strValue.IndexOfAny(TAG_CHARS, index + 1);
            }

            return nPollution >= POLLUTION_LIMIT;
        }

        /// <summary>
        /// Missing, empty or unparseable values all give bDefault.
        /// </summary>
        private bool GetBoolAttribute(XmlReader reader, string strName, bool bDefault)
        {
            string strValue = reader.GetAttribute(strName);

            bool? value = null;
            if (string.IsNullOrEmpty(strValue) == false)
            {
                if (bool.TryParse(strValue, out var b) == false)
                    return bDefault;
                value = b;
            }
            return value ?? bDefault;
        }

        /// <summary>
        /// Enum.Parse here is case-sensitive and also accepts numeric strings. A failed parse
        /// returns oDefault, and the exception is raised only when oDefault is null, which no
        /// caller here passes.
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
                ThrowXmlException("Attribute '" + strName + "' must be specified and of type '" + type.Name + "'.", reader);

            return oDefault;
        }

        /// <summary>
        /// Line and position come from IXmlLineInfo when the reader supports it, and are 0
        /// otherwise.
        /// </summary>
        private static void ThrowXmlException(string strMessage, XmlReader reader)
        {
            var info = reader as IXmlLineInfo;
            throw new XmlException(strMessage, null, info?.LineNumber ?? 0, info?.LinePosition ?? 0);
        }
    }
}
