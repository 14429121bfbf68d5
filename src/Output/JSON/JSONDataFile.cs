/*
 * Converts a template model (Template with its Parameter, TemplateSet and TemplateColumn children)
 * into serializable data contracts. JSONDataFileTemplate.ConvertFrom is the entry point. It copies
 * the scalar fields, then calls JSONDataFileParameter.ConvertFrom and JSONDataFileSet.ConvertFrom
 * for each child. Each set in turn calls JSONDataFileColumn.ConvertFrom for its columns. Every
 * converter returns null for null input. Child arrays stay null rather than empty when the source
 * has no children, so those members are written as null.
 */
using GalmeZo.DataFile.Common;
using GalmeZo.DataFile.Model;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.Serialization;

namespace GalmeZo.Output.JSON
{
    #region Data Contracts
    [DataContract]
    public class JSONDataFileColumn
    {
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public string UpdateRule { get; set; }

        /// <summary>
        /// Returns null for a null column; UpdateRule is stored as whatever its ToString yields,
        /// not as the original value.
        /// </summary>
        public static JSONDataFileColumn ConvertFrom(TemplateColumn column)
        {
            if (column == null)
                return null;

            return new JSONDataFileColumn
            {
                Name = column.Name,
                UpdateRule = column.UpdateRule.ToString()
            };
        }
    }

    [DataContract]
    public class JSONDataFileParameter
    {
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public string Caption { get; set; }
        [DataMember]
        public bool AllowMultiple { get; set; }
        /// <summary>
        /// EmitDefaultValue = false drops Value from the output while it is null, so a parameter
        /// without a value serializes with only Name, Caption and AllowMultiple.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string Value { get; set; }

        public static JSONDataFileParameter ConvertFrom(Parameter parameter)
        {
            if (parameter == null)
                return null;

            return new JSONDataFileParameter
            {
                Name = parameter.Name,
                Caption = parameter.Caption,
                AllowMultiple = parameter.AllowMultiple,
                Value = parameter.Value
            };
        }
    }

    [DataContract]
    public class JSONDataFileSet
    {
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public string Filter { get; set; }
        [DataMember]
        public string UpdateRule { get; set; }
        [DataMember]
        public bool UpdateHistory { get; set; }
        [DataMember]
        public bool UpdateCrtUpd { get; set; }
        [DataMember]
        public JSONDataFileColumn[] Columns { get; set; }

        /// <summary>
        /// Columns keeps its null default unless the set has at least one column; a set with two
        /// columns yields a two-element array in source order. A null entry in set.Columns would
        /// convert to a null array element.
        /// </summary>
        public static JSONDataFileSet ConvertFrom(TemplateSet set)
        {
            if (set == null)
                return null;

            var result = new JSONDataFileSet
            {
                Name = set.Name,
                Filter = set.Filter,
                UpdateRule = set.UpdateRule.ToString(),
                UpdateHistory = set.UpdateHistory,
                UpdateCrtUpd = set.UpdateCrtUpd
            };
            if (set.Columns.Any())
            {
                ICollection<JSONDataFileColumn> columns = new Collection<JSONDataFileColumn>();
                foreach (var column in set.Columns)
                    columns.Add(JSONDataFileColumn.ConvertFrom(column));
                if (columns.Any())
                    result.Columns = columns.ToArray();
            }

            return result;
        }
    }

    [DataContract]
    public class JSONDataFileTemplate
    {
        [DataMember]
        public string Caption { get; set; }
        [DataMember]
        public string FileName { get; set; }
        [DataMember]
        public string FilePath { get; set; }
        [DataMember]
        public string FilePattern { get; set; }
        [DataMember]
        public string Type { get; set; }
        [DataMember]
        public string PackageId { get; set; }
        [DataMember]
        public JSONDataFileParameter[] Parameters { get; set; }
        [DataMember]
        public JSONDataFileSet[] Sets { get; set; }

        /// <summary>
        /// Parameters and Sets are filled independently: a template with three sets and no
        /// parameters ends up with a Sets array of length three and Parameters left null.
        /// </summary>
        public static JSONDataFileTemplate ConvertFrom(Template template)
        {
            if (template == null)
                return null;

            var result = new JSONDataFileTemplate
            {
                Caption = template.Caption,
                FileName = template.FileName,
                FilePath = template.FilePath,
                FilePattern = template.FilePattern,
                Type = template.Type,
                PackageId = template.PackageId
            };
            if (template.Parameters.Any())
            {
                ICollection<JSONDataFileParameter> parameters = new Collection<JSONDataFileParameter>();
                foreach (var parameter in template.Parameters)
                    parameters.Add(JSONDataFileParameter.ConvertFrom(parameter));
                if (parameters.Any())
                    result.Parameters = parameters.ToArray();
            }
            if (template.Sets.Any())
            {
                ICollection<JSONDataFileSet> sets = new Collection<JSONDataFileSet>();
                foreach (var set in template.Sets)
                    sets.Add(JSONDataFileSet.ConvertFrom(set));
                if (sets.Any())
                    result.Sets = sets.ToArray();
            }

            return result;
        }
    }
    #endregion
}
