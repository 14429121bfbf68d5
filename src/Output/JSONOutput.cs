/*
 * Prints values as JSON on the console. Domain objects are first converted into JSON model types,
 * through ConvertFrom helpers or direct construction, and plain strings become JSONMessage
 * objects. Every path ends in WriteJSON, which serializes with DataContractJsonSerializer into
 * memory, reads the text back and hands it to WriteToConsole. WriteToConsole rewrites slashes and
 * backslashes and replaces the characters listed in SpecialCharacters. Only the three level-taking
 * Print overloads look at Level. The before-execution and success hooks print nothing, so the
 * console carries only results, messages and failure texts.
 */
using System.Text;
using GalmeZo.Common;
using GalmeZo.DataFile.Common;
using GalmeZo.DataFile.Model;
using GalmeZo.FormatTypes.Common;
using GalmeZo.Indiv.Common;
using GalmeZo.Output.JSON;
using GalmeZo.Packaging.Package;
using NuGet.Packaging;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using GalmeZo.SQLObjects.Model;

namespace GalmeZo.Output
{
	public class JSONOutput : IOutput
	{
		#region Properties

		/// <summary>
		/// Checked only by the three Print overloads that take a level; the default is Info. Every
		/// other overload always writes.
		/// </summary>
		public OutputLevel Level { get; set; }

		#endregion

        #region Constructors

        public JSONOutput()
		{
			Level = OutputLevel.Info;
		}

		#endregion

		#region Methods

		#region Methods for INotificationService

		/// <summary>
		/// Level and progress do not appear in the JSON. A message that passes the filter becomes
		/// the same single JSONMessage object that Print(string) writes.
		/// </summary>
		public void Print(OutputLevel level, string strMessage)
		{
			if (level < Level)
				return;

			Print(strMessage);
		}

		public void Print(OutputLevel level, Progress progress, string strMessage)
		{
			if (level < Level)
				return;

			Print(strMessage);
		}

		public void Print(OutputLevel level, Func<Progress> progressFunc, string strMessage)
		{
			if (level < Level)
				return;

			Print(strMessage);
		}

        /// <summary>
        /// Each string becomes its own JSONMessage, and the whole set is written as one JSON array;
        /// for example, two strings give an array of two message objects.
        /// </summary>
        public void Print(params string[] data)
        {
			ICollection<JSONMessage> messages = new Collection<JSONMessage>();
			foreach (string strData in data)
				messages.Add(new JSONMessage { Message = strData });
            WriteJSON(messages);
        }

        public void Print(string strMessage)
        {
			WriteJSON(new JSONMessage { Message = strMessage });
        }

        /// <summary>
        /// Item1 becomes Key and Item2 becomes Value, one object per tuple, in array order.
        /// </summary>
        public void Print(params Tuple<string, string>[] data)
        {
			ICollection<JSONData> datas = new Collection<JSONData>();
			foreach (Tuple<string, string> tpl in data)
				datas.Add(new JSONData { Key = tpl.Item1, Value = tpl.Item2 });
			WriteJSON(datas);
		}

		public void Print(IEnumerable<IPackage> packages)
		{
			ICollection<JSONPackageMetadata> jsonPackages = new Collection<JSONPackageMetadata>();
			foreach (IPackage package in packages)
				jsonPackages.Add(JSONPackageMetadata.ConvertFrom(package));
			WriteJSON(jsonPackages);
        }

        public void Print(ICollection<PackageDependencyInfo> dependencies)
        {
			// Only null is skipped; an empty list prints "[]", which readers of -gd take as no
			// dependencies.
			if (dependencies == null)
				return;

			// Because the static type is Collection<T>, the single-object WriteJSON overload is
			// picked. The serializer still writes a collection as a JSON array, so the result
			// matches the ICollection path.
			Collection<JSONDependencyInfo> jsonDependencies = new Collection<JSONDependencyInfo>();
			foreach (PackageDependencyInfo dependency in dependencies)
				jsonDependencies.Add(JSONDependencyInfo.ConvertFrom(dependency));
			WriteJSON(jsonDependencies);
		}

        public void Print(NuGet.Packaging.Manifest manifest)
        {
            if (manifest == null)
                return;

            WriteJSON(JSONManifest.ConvertFrom(manifest));
        }

        public void Print(ILicence license)
        {
            if (license == null)
                return;

            WriteJSON(license as JSONLicence);
        }

        public void Print(ICollection<IndivPackage> indivPackages)
        {
            if (indivPackages == null)
                return;

            ICollection<JSONIndivPackage> jsonIndivPackages = new Collection<JSONIndivPackage>();
            foreach (IndivPackage indiv in indivPackages)
                jsonIndivPackages.Add(JSONIndivPackage.ConvertFrom(indiv));
            WriteJSON(jsonIndivPackages);
        }

        public void Print(SQLObject sqlObject)
        {
            if (sqlObject == null)
                return;

            // Built directly instead of through a ConvertFrom helper: Type is written as the
            // enum's name, and the source file path goes into Path.
            WriteJSON(new JSONSQLObject() { Name = sqlObject.Name, Type = sqlObject.Type.ToString(),
                Indiv = sqlObject.Indiv, DropDefinition = sqlObject.DropDefinition, Definition = sqlObject.Definition,
                FullDefinition = sqlObject.FullDefinition,
                Path = sqlObject.File, PackageId = sqlObject.PackageId });
        }

        public void Print(ICollection<Template> templates)
        {
            ICollection<JSONDataFileTemplate> jsonTemplates = new Collection<JSONDataFileTemplate>();
            foreach (Template template in templates)
                jsonTemplates.Add(JSONDataFileTemplate.ConvertFrom(template));
            WriteJSON(jsonTemplates);
        }

        public void Print(Template template)
        {
            if (template == null)
                return;

            WriteJSON(JSONDataFileTemplate.ConvertFrom(template));
        }

        public void Print(Container container)
        {
            if (container == null)
                return;

            // Changes from all data entries and sets are collected into one list and written as a
            // single JSON array.
            List<JSONChange> changes = new List<JSONChange>();
            foreach (Data data in container.DataCollection)
            {
                foreach (Set set in data.Sets)
                {
                    // All returns true for a set without records, so empty sets are skipped along
                    // with sets whose records are all None, Ignore or IgnoreDelete.
                    if (set.Records.All(r => r.Action == DatabaseAction.None ||
                        r.Action == DatabaseAction.Ignore ||
                        r.Action == DatabaseAction.IgnoreDelete))
                        continue;

                    // Within a set, inserts come first, then deletes, then updates. Records with
                    // any other action are not output. For example, a set with records Insert,
                    // None and Update yields the insert and then the update.
                    changes.AddRange(GetChanges(set, DatabaseAction.Insert));
                    changes.AddRange(GetChanges(set, DatabaseAction.Delete));
                    changes.AddRange(GetChanges(set, DatabaseAction.Update));
                }
            }
            WriteJSON(changes.ToArray());
        }

        public void Print(ICollection<FormatConverter> formatConverters)
        {
            ICollection<JSONFormatConverter> jsonFormatConverters = new Collection<JSONFormatConverter>();
            foreach (FormatConverter converter in formatConverters)
                jsonFormatConverters.Add(JSONFormatConverter.ConvertFrom(converter));
            WriteJSON(jsonFormatConverters);
        }

        public void Print(ICollection<FormatType> formatTypes)
        {
            ICollection<JSONFormatType> jsonFormatTypes = new Collection<JSONFormatType>();
            foreach (FormatType formatType in formatTypes)
                jsonFormatTypes.Add(JSONFormatType.ConvertFrom(formatType));
            WriteJSON(jsonFormatTypes);
        }

        public void Print(ICollection<JSONDatabaseDifference> differences)
        {
            if (differences == null)
                differences = new List<JSONDatabaseDifference>();
            WriteJSON(differences);
        }

        public void Print(ICollection<JSONIndivStandardDifference> differences)
        {
            if (differences == null)
                differences = new List<JSONIndivStandardDifference>();
            WriteJSON(differences);
        }

        public void Print(ICollection<JSONServerState> states)
        {
            WriteJSON(states);
        }

        public void Print(ICollection<JSONServerInformation> informations)
        {
            WriteJSON(informations);
        }

        public void Print(ICollection<JSONNameValue> infos)
        {
            WriteJSON(infos);
        }

        public void Print(JSONDBDependencies dependencies)
        {
            if (dependencies == null)
                return;
            WriteJSON(dependencies);
        }

        #endregion

        #region Methods for IOutput

        public IOutput Clone()
        {
            return new JSONOutput() { Level = Level };
        }

        /// <summary>
        /// The text is not parsed and not level-filtered; any non-blank entry is written as one
        /// JSONMessage.
        /// </summary>
        public void Import(string strLogEntry)
        {
            if (string.IsNullOrWhiteSpace(strLogEntry))
				return;

			Print(strLogEntry);
		}

		public void PrintBeforeExecution(Command command)
		{
		}

		public void PrintAfterSuccessfullExcution(Command command)
		{
		}

		/// <summary>
		/// Only the error text is written, as a plain JSONMessage, without the operation name.
		/// </summary>
		public void PrintAfterFailedExecution(Command command, string strErrorMessage)
		{
			Print(strErrorMessage);
		}

        #endregion

        /// <summary>
        /// Builds one JSONChange per record whose action equals the given one, keeping the order of
        /// set.Records. Each change carries the set name, the action's enum name, the key and the
        /// differing columns.
        /// </summary>
        private JSONChange[] GetChanges(Set set, DatabaseAction action)
        {
            List<JSONChange> jsonChanges = new List<JSONChange>();

            foreach (Record record in set.Records.Where(r => r.Action == action))
            {
                JSONChange jsonChange = new JSONChange()
                {
                    Set = record.Set.Name,
                    Action = action.ToString(),
                    PrimaryKey = GetPKey(record),
                    Differences = GetDifferences(record)
                };
                jsonChanges.Add(jsonChange);
            }

            return jsonChanges.ToArray();
        }

        /// <summary>
        /// Walks every column of the record's table and keeps only those whose data-file value and
        /// database value differ, so unchanged columns are left out of the change.
        /// </summary>
        private JSONFieldDifference[] GetDifferences(Record record)
        {
            List<JSONFieldDifference> differences = new List<JSONFieldDifference>();
            foreach (Column column in record.Set.Table.Columns)
            {
                JSONFieldDifference difference = new JSONFieldDifference()
                {
                    Column = column.Name,
                    ValueInDataFile = record.GetContainerValue(column),
                    ValueInDatabase = record.GetCurrentValue(column)
                };

                object oValueInDataFile = record.GetContainerValue(column);
                object oValueInDatabase = record.GetCurrentValue(column);
                // A column where both values are null is skipped without any comparison.
                if (oValueInDataFile != null || oValueInDatabase != null)
                {
                    // DBNull is written as JSON null, but the comparison below still uses the raw
                    // values.
                    if (oValueInDataFile is DBNull)
                        difference.ValueInDataFile = null;
                    if (oValueInDatabase is DBNull)
                        difference.ValueInDatabase = null;

                    // Compares with boxed Equals both ways. For example, data file 5 and database
                    // 5 of the same type are equal and left out. Int32 5 against Int64 5 is
                    // listed, and so is DBNull against null, which is written with both values
                    // null.
                    if (oValueInDataFile != null && !oValueInDataFile.Equals(oValueInDatabase) ||
                        oValueInDatabase != null && !oValueInDatabase.Equals(oValueInDataFile))
                        differences.Add(difference);
                }
            }

            return differences.ToArray();
        }

        /// <summary>
        /// Pairs the i-th primary key column with the i-th entry of NewKey.Values. This requires
        /// NewKey to hold at least as many values as the key has columns, in the same order.
        /// </summary>
        private static JSONChangePKeyColumn[] GetPKey(Record record)
        {
            List<JSONChangePKeyColumn> changePKeyColumns = new List<JSONChangePKeyColumn> ();
            for (int i = 0; i < record.Set.Table.PrimaryKeyConstraint.Columns.Count; i++)
            {
                JSONChangePKeyColumn changePKeyColumn = new JSONChangePKeyColumn()
                {
                    Column = record.Set.Table.PrimaryKeyConstraint.Columns[i].Name,
                    Value = record.NewKey.Values[i]
                };
                changePKeyColumns.Add(changePKeyColumn);
            }
            return changePKeyColumns.ToArray();
        }

        #region Write

        /// <summary>
        /// Pairs of a single character and the escape text that WriteToConsole writes in its place.
        /// Only characters above 255 are looked up here.
        /// </summary>
        private static readonly List<Tuple<string, string>> SpecialCharacters = new List<Tuple<string, string>>{
            new Tuple<string, string>("€", "\\u20AC"),
            new Tuple<string, string>("‚", "\\u201A"),
            new Tuple<string, string>("ƒ", "\\u0192"),
            new Tuple<string, string>("„", "\\u201E"),
            new Tuple<string, string>("…", "\\u2026"),
            new Tuple<string, string>("†", "\\u2020"),
            new Tuple<string, string>("‡", "\\u2021"),
            new Tuple<string, string>("ˆ", "\\u02C6"),
            new Tuple<string, string>("‰", "\\u2030"),
            new Tuple<string, string>("Š", "\\u0160"),
            new Tuple<string, string>("‹", "\\u2039"),
            new Tuple<string, string>("Œ", "\\u0152"),
            new Tuple<string, string>("Ž", "\\u017D"),
            new Tuple<string, string>("‘", "\\u2018"),
            new Tuple<string, string>("’", "\\u2019"),
            new Tuple<string, string>("“", "\\u201C"),
            new Tuple<string, string>("”", "\\u201D"),
            new Tuple<string, string>("•", "\\u2022"),
            new Tuple<string, string>("–", "\\u2013"),
            new Tuple<string, string>("—", "\\u2014"),
            new Tuple<string, string>("˜", "\\u02DC"),
            new Tuple<string, string>("™", "\\u2122"),
            new Tuple<string, string>("š", "\\u0161"),
            new Tuple<string, string>("›", "\\u203A"),
            new Tuple<string, string>("œ", "\\u0153"),
            new Tuple<string, string>("ž", "\\u017E"),
            new Tuple<string, string>("Ÿ", "\\u0178")
        };

        /// <summary>
        /// Serializes using the compile-time type T, so arrays and collections passed here are
        /// written with their own data contract.
        /// </summary>
        private static void WriteJSON<T>(T jsonObject)
		{
			DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(T));

			WriteJSON(jsonObject, ser);
		}

		/// <summary>
		/// The collection is copied into an array and serialized as T[], which gives a JSON array
		/// in the collection's enumeration order.
		/// </summary>
		private static void WriteJSON<T>(ICollection<T> jsonObjects)
		{
			DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(T[]));
			WriteJSON(jsonObjects.ToArray(), ser);
		}

		/// <summary>
		/// DataContractJsonSerializer writes UTF-8 into the memory stream. Writing leaves the
		/// position at the end, so it is reset to 0 before the text is read back with the same
		/// encoding.
		/// </summary>
		private static void WriteJSON(object jsonObject, DataContractJsonSerializer ser)
		{
			using (MemoryStream stream = new MemoryStream())
			{
				ser.WriteObject(stream, jsonObject);
				stream.Flush();
				stream.Position = 0;

				using (StreamReader sr = new StreamReader(stream, Encoding.UTF8))
				{
					WriteToConsole(sr.ReadToEnd());
                }
			}
		}

        private static void WriteToConsole(string strOutput)
        {
            // workaround, um "/" nicht als "\/" anzeigen zu lassen;
            // aber dann müssen wir unsere "\" auch anpassen zu "\\"
            // und für alle (ohne LF).
            strOutput = strOutput.Replace("\\/", "/");
            // Order matters: "\/" is collapsed first, so its backslash is not doubled. For
            // example, a serialized a\/b becomes a/b, while a serialized \\ becomes \\\\.
            strOutput = strOutput.Replace("\\", "\\\\");

            StringBuilder sb = new StringBuilder(strOutput.Length);
            for (int i = 0; i < strOutput.Length; i++)
            {
                char nextChar = strOutput[i];
                // Characters up to 255 are copied as they are. Higher characters are looked up by
                // comparing them with the first character of each table entry.
                if (nextChar <= 255)
                    sb.Append(nextChar);
                else
                {
                    // console hat Probleme mit Unicode Zeichen
                    Tuple<string, string> specialCharacter = SpecialCharacters
                        .FirstOrDefault(c => c.Item1.ToCharArray()[0] == strOutput[i]);
                    // The table's escape text is added after the doubling step, so it keeps its
                    // single backslash. A character missing from the table is written unchanged.
                    if (specialCharacter != null)
                        sb.Append(specialCharacter.Item2);
                    else
                        sb.Append(nextChar);
                }
            }

            // Console.Write adds no line break, so documents from consecutive calls follow each
            // other directly on the console.
            Console.Write(sb.ToString());
        }

        #endregion

        #endregion
    }
}
