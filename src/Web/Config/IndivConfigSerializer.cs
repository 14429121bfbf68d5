using GalmeZo.Common;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;

namespace GalmeZo.Web.Config
{
    /// <summary>
    /// Stores per-installation settings as appSettings/add elements with key and value attributes
    /// in Indiv.config under the command's directory.
    /// </summary>
    public class IndivConfigSerializer
    {
        public string IndivConfigFile
        {
            get
            {
                return Path.Combine(Command.IndivDirectory, "Indiv.config");
            }
        }
        private const string KEY_ATTRIBUTE = "key";
        private const string VALUE_ATTRIBUTE = "value";
        private const string ADD_ELEMENT = "add";
        private const string APPSETTINGS_ELEMENT = "appSettings";

        private Command Command { get; }

        public IndivConfigSerializer(Command command)
        {
            if (command == null)
                throw new ArgumentNullException("command");

            Command = command;
        }

        public static string ToString(IDictionary<string, string> entries)
        {
            var doc = new XDocument(new XElement(APPSETTINGS_ELEMENT, GetEntriesElements(entries)));
            return doc.ToString();
        }

        public static void Write(StreamWriter writer, IDictionary<string, string> entries)
        {
            var doc = new XDocument(new XElement(APPSETTINGS_ELEMENT, GetEntriesElements(entries)));
            doc.Save(writer);
        }

        public string Write(IDictionary<string, string> entries, string strComment, bool bOverwrite)
        {
            XDocument doc;
            if (string.IsNullOrWhiteSpace(strComment))
                doc = new XDocument(new XElement(APPSETTINGS_ELEMENT, GetEntriesElements(entries)));
            else
                doc = new XDocument(new XComment(" " + strComment.Trim() + " "), new XElement(APPSETTINGS_ELEMENT, GetEntriesElements(entries)));

            // Without overwrite, an existing file is an error even when its content would be
            // identical.
            if (!bOverwrite && File.Exists(IndivConfigFile))
            {
                throw new Exception("Indiv config file '" + IndivConfigFile + "' already exists.");
            }
            else if (File.Exists(IndivConfigFile))
            {
                XDocument currentDoc = XDocument.Load(IndivConfigFile);
                // XDocument.ToString omits the XML declaration, so this compares the comment and
                // the entries only. When they match, the file is left untouched.
                if (doc.ToString().Equals(currentDoc.ToString()))
                {
                    return IndivConfigFile;
                }
            }

            // In WhatIf mode neither the directory nor the file is created, but the path is still
            // returned.
            if (!Directory.Exists(Command.IndivDirectory) && !Command.WhatIf)
                Directory.CreateDirectory(Command.IndivDirectory);

            try
            {
                if (!Command.WhatIf)
                    doc.Save(IndivConfigFile);
            }
            catch (Exception ex)
            {
                throw new Exception("Saving indiv config file '" + IndivConfigFile + "' failed. Reason: " + ex.Message);
            }

            return IndivConfigFile;
        }

        public IDictionary<string, string> Read()
        {
            if (!File.Exists(IndivConfigFile))
                return new Dictionary<string, string>();

            try
            {
                XDocument dom = XDocument.Load(IndivConfigFile);
                IDictionary<string, string> dictionary = new Dictionary<string, string>();

                // Descendants finds add elements at any depth, not only under appSettings.
                foreach (var elem in dom.Descendants(ADD_ELEMENT))
                {
                    var key = elem.Attribute(KEY_ATTRIBUTE)?.Value;
                    var value = elem.Attribute(VALUE_ATTRIBUTE)?.Value;
                    // Entries with a missing or whitespace-only key are dropped. A missing value
                    // is stored as null. For a duplicate key, the last element wins.
                    if (!string.IsNullOrWhiteSpace(key))
                        dictionary[key] = value;
                }

                return dictionary;
            }
            catch (Exception ex)
            {
                throw new Exception("Corrupt indiv config file. Reason: " + ex.Message);
            }
        }

        public static IDictionary<string, string> Parse(string strContent)
        {
            // Empty or whitespace content parses to an empty dictionary instead of an XML error.
            if (string.IsNullOrWhiteSpace(strContent))
                return new Dictionary<string, string>();

            try
            {
                using (TextReader reader = new StringReader(strContent))
                {
                    XDocument dom = XDocument.Load(reader);
                    IDictionary<string, string> dictionary = new Dictionary<string, string>();

                    foreach (var elem in dom.Descendants(ADD_ELEMENT))
                    {
                        var key = elem.Attribute(KEY_ATTRIBUTE)?.Value;
                        var value = elem.Attribute(VALUE_ATTRIBUTE)?.Value;
                        if (!string.IsNullOrWhiteSpace(key))
                            dictionary[key] = value;
                    }

                    return dictionary;
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Corrupt indiv config file. Reason: " + ex.Message);
            }
        }

        private static IEnumerable<XElement> GetEntriesElements(IDictionary<string, string> entries)
        {
            if (entries == null || entries.Count == 0)
            {
                // Null rather than an empty sequence, because LINQ to XML ignores null content. An
                // empty or null dictionary therefore yields a bare <appSettings /> element.
                return null;
            }

            // XAttribute rejects a null value. The XElement constructor enumerates this sequence,
            // so an entry with a null value fails at that point.
            return entries.Select(kv => new XElement(ADD_ELEMENT,
                                                new List<XAttribute>
                                                    {
                                                        new XAttribute(KEY_ATTRIBUTE, kv.Key),
                                                        new XAttribute(VALUE_ATTRIBUTE, kv.Value)
                                                    }));
        }
    }

    /// <summary>
    /// Merges several .config files into one destination file.
    /// Later source files update the values of matching elements and add those elements
    /// that do not exist yet.
    /// </summary>
    public class ConfigFileMerger
    {
        /// <summary>
        /// Merges the source files into the destination file.
        /// </summary>
        /// <param name="sourceFiles">The source files.</param>
        /// <param name="strDestinationFile">The destination file.</param>
        /// <param name="bWhatIf">If true, the destination file is not written.</param>
        /// <returns>False if the merged result is identical to the destination file, otherwise true.</returns>
        public static bool Merge(IEnumerable<string> sourceFiles, string strDestinationFile, bool bWhatIf)
        {
            var mergedXML = BuildMergedConfig(sourceFiles);

            // When the content is identical, nothing is written, even in WhatIf mode.
            if (IsIdenticalToDestination(mergedXML, strDestinationFile))
            {
                // The file is identical, skip writing changes
                return false;
            }

            if (bWhatIf)
            {
                // In WhatIf mode the write path still runs, but into a discarded MemoryStream. The
                // method still reports true to signal a change.
                WriteStream(mergedXML, () => new MemoryStream());
            }
            else WriteStream(mergedXML, () =>
            {
                // FileMode.Create truncates an existing destination.
                Stream output = File.Open(strDestinationFile, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
                return output;
            });

            return true;
        }

        private static void WriteStream(MemoryStream mergedXML, Func<Stream> GetStream)
        {
            using (Stream output = GetStream.Invoke())
            {
                mergedXML.Position = 0;
                // GetBuffer returns the whole underlying array, which can be longer than the data,
                // so only Length bytes are written.
                var buffer = mergedXML.GetBuffer();
                output.Write(buffer, 0, (int)mergedXML.Length);
            }
        }

        /// <summary>
        /// Builds the merged config based on the file names passed as a parameter.
        /// </summary>
        /// <param name="sourceFiles">The source files.</param>
        /// <returns>A MemoryStream that contains the merged config file with the settings from the source files.</returns>
        private static MemoryStream BuildMergedConfig(IEnumerable<string> sourceFiles)
        {
            // Define the root element for the configuration file:
            const string configRoot =
                "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n" +
                "<!-- autogenerated config file - changes will be lost if the file is regenerated -->\r\n" +
                "<configuration />";

            // Create the destination document:
            XmlDocument destDoc = new XmlDocument();
            destDoc.LoadXml(configRoot);

            // Order matters here. Each later file overwrites attribute values on the elements it
            // matches.
            foreach (var sourceFile in sourceFiles)
            {
                XmlDocument sourceDoc = new XmlDocument();
                sourceDoc.Load(sourceFile);
                MergeConfigDocuments(sourceDoc.DocumentElement, destDoc.DocumentElement);
            }

            // Defaults are applied only after every source has been merged, so an explicit value
            // from any file wins over a default from any file. Dashed attributes also take part in
            // matching while the merge runs.
            ApplyDefaultAttributes(destDoc.DocumentElement);

            // Save to destination
            MemoryStream memoryStream = new MemoryStream();
            destDoc.Save(memoryStream);
            return memoryStream;
        }

        private static bool IsIdenticalToDestination(MemoryStream stream, string strDestinationFile)
        {
            if (!File.Exists(strDestinationFile))
                return false;

            using (FileStream fs = File.Open(strDestinationFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // The stream is rewound because Save left its position at the end.
                stream.Position = 0;
                int newValue = 0, oldValue = 0;
                // The loop stops at the first differing byte or at the end of either stream. The
                // result is equal only when both streams end together. For example, 10 new bytes
                // against 12 old bytes compares -1 with a data byte and returns false.
                while (newValue == oldValue && newValue != -1 && oldValue != -1)
                {
                    newValue = stream.ReadByte();
                    oldValue = fs.ReadByte();
                };

                return newValue == oldValue;
            }
        }

        /// <summary>
        /// Merges the configuration files by iterating the first level of elements and 
        /// checking for matches in the resulting document. 
        /// This method only checks the first level, since the second level 
        /// is repeatedly called by the algorithm.
        /// </summary>
        /// <param name="sourceContainer">The source container.</param>
        /// <param name="destContainer">The destination container.</param>
        private static void MergeConfigDocuments(XmlElement sourceContainer, XmlElement destContainer)
        {
            foreach (XmlNode sourceNode in sourceContainer.ChildNodes)
            {
                // The text of an element (e.g. <value>abc</value>) replaces the destination's text
                if (sourceNode.NodeType == XmlNodeType.Text || sourceNode.NodeType == XmlNodeType.CDATA)
                    destContainer.InnerText = sourceNode.Value;
                // Do nothing if not an element node (i.e. comments, whitespace, etc)
                if (sourceNode.NodeType != XmlNodeType.Element)
                    continue;

                XmlElement sourceElement = (XmlElement)sourceNode;

                // Find elements matching the source name
                XmlNodeList destNodes = destContainer.SelectNodes(sourceNode.Name);
                XmlElement destElement = null;

                foreach (XmlElement node in destNodes)
                {
                    // Consider the node a match if it has the same attribute signature as the source node
                    bool match = true;
                    // A destination element matches when every source attribute is missing or
                    // empty on it, or has the same value. For example, a destination <add
                    // key="a"/> matches a source <add key="a" value="2"/>, but <add key="a"
                    // value="1"/> does not, and the source is then appended as a second element.
                    foreach (XmlAttribute attr in sourceElement.Attributes)
                    {
                        string foundValue = node.GetAttribute(attr.Name);
                        if (!string.IsNullOrEmpty(foundValue) && foundValue != attr.Value)
                        {
                            match = false;
                            break;
                        }
                    }
                    if (match)
                    {
                        // Found a match, it must be merged
                        destElement = node;
                        // Make sure the attributes values are overwritten
                        foreach (XmlAttribute attr in sourceElement.Attributes)
                            destElement.SetAttribute(attr.Name, attr.Value);
                        break;
                    }
                }
                if (destElement == null)
                {
                    // Not existing, so create a new node and import it as a document-specific node
                    destElement = (XmlElement)destContainer.OwnerDocument.ImportNode(sourceNode, false);
                    // The .NET configuration system requires configSections to be the first child
                    // of configuration.
                    if (destElement.Name == "configSections")
                    {
                        // configSections has to be the first child element
                        destContainer.PrependChild(destElement);
                    }
                    else
                    {
                        destContainer.AppendChild(destElement);
                    }
                }

                // Finally handle all children
                MergeConfigDocuments(sourceElement, destElement);
            }
        }

        /// <summary>
        /// Recursively resolves default attributes across the whole merged tree.
        /// </summary>
        private static void ApplyDefaultAttributes(XmlElement element)
        {
            // The attributes are copied to an array because the loop removes and adds attributes,
            // which would invalidate a live enumeration.
            XmlAttribute[] attributes = new XmlAttribute[element.Attributes.Count];
            element.Attributes.CopyTo(attributes, 0);
            foreach (XmlAttribute attribute in attributes)
            {
                // An attribute ending in "-" is a default. For example, timeout-="30" becomes
                // timeout="30" unless timeout is already set, and the dashed attribute is always
                // removed.
                if (attribute.Name.EndsWith("-"))
                {
                    // Remove temporary attribute
                    element.RemoveAttribute(attribute.Name);
                    // Only apply value if not already set
                    string attribName = attribute.Name.Substring(0, attribute.Name.Length - 1);
                    if (!element.HasAttribute(attribName))
                        element.SetAttribute(attribName, attribute.Value);
                }
            }
            // Besides element nodes, the merged tree holds only the text of elements.
            foreach (XmlElement child in element.ChildNodes.OfType<XmlElement>())
                ApplyDefaultAttributes(child);
        }
    }
}
