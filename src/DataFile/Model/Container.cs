/*
 * Holds the data files, tables and pending changes, and drives the steps that load XML data files,
 * compare them with a database or with another data file, and then apply the resulting changes or
 * write them as SQL scripts. Data objects come from templates, from copies or from XML files, and
 * their sets share Table objects that GetTable looks up by name. The comparison methods load
 * schema metadata first, then database or file records, and then call BuildChanges, which turns
 * record actions into ordered Change objects stored in _changes. ApplyChangesToDatabase,
 * GetErrorCount and GetErrorSummary read that stored list, so a compare has to run before them.
 * DataCollectionFileFilter narrows every step that goes through DataCollection.
 */
using System;
using System.IO;
using System.Linq;
using GalmeZo.DataFile.Database;
using GalmeZo.DataFile.MetaData;
using GalmeZo.Common;
using System.Text;
using GalmeZo.DataFile.Xml;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.ComponentModel;
using System.Security.Principal;
using GalmeZo.DataFile.Common;
using GalmeZo.DataFile.Constraints;
using System.Threading.Tasks;

namespace GalmeZo.DataFile.Model
{
    /// <summary>
    /// DataStructure for holding all kind of data-related things needed to apply XmlDataFiles to databases or to write
    /// changes to SQL-Scripts.
    /// </summary>
    public class Container
    {

        #region Constants

        /// <summary>
        /// Used in place of every character that CleanInvalidPathCharacters strips from parameter
        /// values before they become part of a file name.
        /// </summary>
        private const char FILE_REPLACE_CHARACTER = '_';
        private const int ERROR_COUNT = 10;
        /// <summary>
        /// Compared against the lower-cased extension, so '.XML' files are accepted too; it also
        /// forms the '*.xml' search pattern used when folders are scanned.
        /// </summary>
        private const string XML_FILE_EXTENSION = ".xml";

        #endregion

        #region Fields

        /// <summary>
        /// Every Data object owned by this container, in load or creation order; DataCollection
        /// exposes it, possibly filtered.
        /// </summary>
        private readonly List<Data> _data = new List<Data>();
        /// <summary>
        /// Tables in creation order, kept in step with _tablesByName; GetTable is the only method
        /// here that adds to either collection.
        /// </summary>
        private readonly List<Table> _tables = new List<Table>();

        /// <summary>
        /// Buffer for performance reasons: lookup of existing Table-Objects by TableName, compared OrdinalIgnoreCase.
        /// For creation use the GetTable()-method in this class.
        /// </summary>
        private readonly Dictionary<string, Table> _tablesByName = new Dictionary<string, Table>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Replaced as a whole by each compare; it starts empty, so applying changes before any
        /// compare sends nothing to the provider.
        /// </summary>
        private List<Change> _changes = new List<Change>();
        private string _strCurrentUser;
        /// <summary>
        /// While this is null, CurrentDateTime reads the clock anew on every access.
        /// </summary>
        private DateTime? _dtCurrent;
        /// <summary>
        /// Fixed at construction. It only changes how LoadDataFilesRecursive reads files; all
        /// updates to the container stay on the calling thread in both modes.
        /// </summary>
        private readonly bool RunInParallel;

        #endregion

        #region Constructors/Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="Container"/> class.
        /// </summary>
        public Container(bool runLoadingInParallel = false)
        {
            RunInParallel = runLoadingInParallel;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets DataCollection.
        /// </summary>
        public ReadOnlyCollection<Data> DataCollection
        {
            get
            {
                // With a filter set, only Data whose full FileName equals the filter (ignoring
                // case) is returned, as a fresh list; without one, the read-only view follows
                // later additions to _data. Because most methods iterate DataCollection, the
                // filter also limits what is saved, compared, reset and changed.
                if (!string.IsNullOrEmpty(DataCollectionFileFilter))
                {
                    return _data.Where(d => d.FileName.Equals(DataCollectionFileFilter, StringComparison.InvariantCultureIgnoreCase)).ToList().AsReadOnly();
                }

                return _data.AsReadOnly();
            }
        }

        /// <summary>
        /// Gets Tables.
        /// </summary>
        public ReadOnlyCollection<Table> Tables
        {
            get
            {
                return _tables.AsReadOnly();
            }
        }

        /// <summary>
        /// Gets Changes.
        /// </summary>
        public ReadOnlyCollection<Change> Changes
        {
            get
            {
                // Read-only view over the current list. A later compare assigns a new list, so a
                // view taken earlier keeps showing the old changes.
                return _changes.AsReadOnly();
            }
        }

        /// <summary>
        /// Gets or sets strCrtUpdUser.
        /// </summary>
        public string CrtUpdUser
        {
            get
            {
                if (!string.IsNullOrEmpty(_strCurrentUser))
                {
                    return _strCurrentUser;
                }

                // Falls back to the account running the process, as DOMAIN\user, whenever no user
                // has been set or the user is empty.
                return System.Environment.UserDomainName + "\\" + System.Environment.UserName;
            }
            set
            {
                _strCurrentUser = value;
            }
        }

        /// <summary>
        /// Gets or sets the date-time, which wil be used for crt_date/upd_date of new or new timestamp for changes records
        /// </summary>
        public DateTime? CurrentDateTime
        {
            get
            {
                if (_dtCurrent != null)
                {
                    return _dtCurrent.Value;
                }

                // Without a fixed time, each read returns a new clock value, so separate reads can
                // differ.
                return DateTime.Now;
            }
            set
            {
                _dtCurrent = value;
            }
        }

        /// <summary>
        /// Gets or sets DataCollectionFileFilter.
        /// </summary>
        public string DataCollectionFileFilter { get; set; }

        /// <summary>
        /// Gets or sets Loading Sets.
        /// </summary>
        private List<Tuple<string, Set>> LoadedSets { get; set; }

        /// <summary>
        /// Gets or sets duplicate Sets.
        /// </summary>
        private List<Tuple<Set, Set>> DuplicateSets { get; set; }

        #endregion

        #region Public methods

        /// <summary>
        /// The new Data is added to _data before it is returned, so it takes part in later saves
        /// and compares.
        /// </summary>
        public Data CreateEmptyData()
        {
            Data result = new Data();
            _data.Add(result);

            return result;
        }

        /// <summary>
        /// Copies the definition of a Data object (caption, template, type, parameters, and sets
        /// with their filter and rules), not its records.
        /// </summary>
        public Data CreateDataFromContainerData(Data dataOld)
        {
            if (dataOld == null)
            {
                throw new ArgumentNullException("dataOld");
            }

            // CreateEmptyData registers the copy in _data before it is filled.
            Data result = CreateEmptyData();
            result.Caption = dataOld.Caption;
            result.Template = dataOld.Template;
            result.Type = dataOld.Type;

            foreach (Parameter parameterOld in dataOld.Parameters)
            {
                // Each parameter is added with a null value first and then given the source's
                // caption, multiplicity flag and value.
                Parameter parameter = result.AddParameter(parameterOld.Name, null);
                parameter.Caption = parameterOld.Caption;
                parameter.AllowMultiple = parameterOld.AllowMultiple;
                parameter.Value = parameterOld.Value;
            }

            foreach (Set setOld in dataOld.Sets)
            {
                // Tables are resolved by name in this container, so a source from another
                // container is mapped onto this container's Table objects.
                Table table = GetTable(setOld.Name);
                Set newSet = new Set(result, table);
                newSet.Filter = setOld.Filter;
                newSet.UpdateRule = setOld.UpdateRule;
                newSet.UpdateCrtUpd = setOld.UpdateCrtUpd;
                newSet.UpdateHistory = setOld.UpdateHistory;

                result.AddSet(newSet);

                foreach (Column column in setOld.Table.Columns)
                {
                    // Only column rules other than Unspecified are copied; other columns get no
                    // per-column rule on the new set.
                    UpdateRule updateRule = setOld.GetUpdateRule(column);
                    if (updateRule != UpdateRule.Unspecified)
                    {
                        newSet.SetUpdateRule(column.Name, updateRule);
                    }
                }
            }

            result.FileName = dataOld.FileName;

            return result;
        }

        /// <summary>
        /// Parses a 'name=value;name=value' string into parameters and hands them to the overload
        /// below; a null or empty string keeps the template's own parameter values.
        /// </summary>
        public Data CreateDataFromTemplate(Template template, string strParameter, string strType, string strWorkingDirectory)
        {
            if (template == null)
            {
                throw new ArgumentNullException("template");
            }

            if (string.IsNullOrEmpty(strType))
            {
                throw new ArgumentNullException("strType");
            }

            if (string.IsNullOrEmpty(strWorkingDirectory))
            {
                throw new ArgumentNullException("strWorkingDirectory");
            }

            ICollection<Parameter> parameters = this.ParseParameters(strParameter);
            return this.CreateDataFromTemplate(template, parameters, strType, strWorkingDirectory);
        }

        public Data CreateDataFromTemplate(Template template, ICollection<Parameter> parameters, string strType, string strWorkingDirectory)
        {
            if (template == null)
            {
                throw new ArgumentNullException("template");
            }

            if (parameters == null)
            {
                throw new ArgumentNullException("parameters");
            }

            if (string.IsNullOrEmpty(strType))
            {
                throw new ArgumentNullException("strType");
            }

            if (string.IsNullOrEmpty(strWorkingDirectory))
            {
                throw new ArgumentNullException("strWorkingDirectory");
            }

            Data result = this.CreateEmptyData();
            // Template stores the template's FileName, and the requested Type also names the
            // output subfolder built below.
            result.Template = template.FileName;
            result.Type = strType;

            // Each template parameter is copied with its default value and then overridden by a
            // passed parameter of the same name, ignoring case; passed parameters the template
            // lacks are ignored.
            foreach (Parameter templateParameter in template.Parameters)
            {
                Parameter parameter = result.AddParameter(templateParameter.Name, null);
                parameter.Caption = templateParameter.Caption;
                parameter.AllowMultiple = templateParameter.AllowMultiple;
                parameter.Value = templateParameter.Value;

                Parameter param = parameters.FirstOrDefault(p => p.Name.Equals(templateParameter.Name, StringComparison.InvariantCultureIgnoreCase));
                if (param != null)
                {
                    parameter.Value = param.Value;
                }
            }

            foreach (TemplateSet templateSet in template.Sets)
            {
                // Each template set becomes a set on this container's table of that name, which
                // GetTable creates if it is not yet known.
                Table table = GetTable(templateSet.Name);
                Set set = new Set(result, table);
                set.Filter = templateSet.Filter;
                set.UpdateRule = templateSet.UpdateRule;
                set.UpdateCrtUpd = templateSet.UpdateCrtUpd;
                set.UpdateHistory = templateSet.UpdateHistory;

                result.AddSet(set);

                foreach (TemplateColumn templateColumn in templateSet.Columns)
                {
                    // Every template column's rule is applied here, including Unspecified, whereas
                    // the copy in CreateDataFromContainerData skips Unspecified.
                    set.SetUpdateRule(templateColumn.Name, templateColumn.UpdateRule);
                }
            }

            string strFilename = template.FilePattern;
            // Each parameter name in the file pattern is replaced, case-sensitively, by its
            // sanitized value, in the order of result.Parameters; a null or empty value removes
            // the placeholder, because string.Replace with a null or empty new value deletes the
            // matches.
            strFilename = result.Parameters.Aggregate(strFilename, (current, parameter) => current.Replace(parameter.Name, CleanInvalidPathCharacters(parameter.Value)));
            // Slashes in the pattern become the platform separator, so a pattern can name
            // subfolders with '/'. Separators inside parameter values were already turned into '_'
            // and never create folders.
            strFilename = strFilename.Replace('/', Path.DirectorySeparatorChar);

            // The result is WorkingDirectory/Data/Type/pattern. Example: "Reports/@lang.xml" with
            // @lang=de becomes .../Data/<Type>/Reports/de.xml.
            result.FileName = Path.Combine(strWorkingDirectory, "Data", result.Type, strFilename);

            return result;
        }

        /// <summary>
        /// Lädt DataFiles rekursiv.
        /// </summary>
        /// <param name="strPackageId">
        /// PackageId.
        /// </param>
        /// <param name="strFolder">
        /// Package.
        /// </param>
        public void LoadDataFilesRecursive(string strPackageId, string strFolder, string strDataFileFilter, List<string> sets)
        {
            this.LoadDataFilesRecursive(strPackageId, strFolder, strDataFileFilter, sets, logAction: null);
        }

        public void LoadDataFilesRecursive(string strPackageId, string strFolder, string strDataFileFilter, Action<string, string> logAction)
        {
            this.LoadDataFilesRecursive(strPackageId, strFolder, strDataFileFilter, sets: null, logAction: logAction);
        }

        public void LoadDataFilesRecursive(string strPackageId, string strFolder, string strDataFileFilter, List<string> sets, Action<string, string> logAction)
        {
            // An empty package id throws, but a null, empty or missing folder returns silently
            // without loading anything.
            if (string.IsNullOrEmpty(strPackageId))
            {
                throw new ArgumentNullException("strPackageId");
            }

            if (string.IsNullOrEmpty(strFolder))
            {
                return;
            }

            if (!Directory.Exists(strFolder))
            {
                return;
            }

            // Sequential mode reads and parses each file in turn. The parallel path below ends
            // with the same files loaded in the same order.
            if (!this.RunInParallel)
            {
                this.LoadDataFilesRecursiveSequential(strPackageId, strFolder, strDataFileFilter, sets, logAction);
                return;
            }

            // Phase 1: walk the directory tree sequentially (never touch the Container here)
            var allFiles = new List<string>();
            // CollectFilesRecursive visits subfolders before a folder's own files, matching the
            // sequential walk, so both modes add Data in the same order.
            CollectFilesRecursive(strFolder, allFiles);
            if (allFiles.Count == 0)
            {
                return;
            }

            // Phase 2: read all file contents in parallel (threads only do file I/O, no Container access)
            var preloaded = new byte[allFiles.Count][];
            // All file bytes stay in memory until parsing finishes. A failing read surfaces from
            // Parallel.For as an AggregateException before any file is parsed.
            Parallel.For(0, allFiles.Count, i => { preloaded[i] = File.ReadAllBytes(allFiles[i]); });

            // Phase 3: parse XML and populate Container sequentially (preserves deterministic order)
            for (int i = 0; i < allFiles.Count; i++)
            {
                // Uses the byte-array overload, which skips the File.Exists check and reads from a
                // MemoryStream instead of the disk.
                this.LoadDataFromFile(strPackageId, allFiles[i], strDataFileFilter, sets, logAction, preloaded[i]);
            }
        }

        public Data LoadDataFromFile(string strFilename)
        {
            // Loads a single file under the package id 'Unknown', with no name filter and no set
            // restriction.
            return this.LoadDataFromFile("Unknown", strFilename, null, null);
        }

        /// <summary>
        /// Lädt DataFile.
        /// </summary>
        /// <param name="strPackageId">
        /// PackageId.
        /// </param>
        /// <param name="strFilename">
        /// Dateiname.
        /// </param>
        /// <returns>
        /// DataFile.
        /// </returns>
        public Data LoadDataFromFile(string strPackageId, string strFilename, string strDataFileFilter, List<string> sets)
        {
            return this.LoadDataFromFile(strPackageId, strFilename, strDataFileFilter, sets, logAction: null);
        }

        public Data LoadDataFromFile(string strPackageId, string strFilename, string strDataFileFilter, List<string> sets, Action<string, string> logAction)
        {
            if (string.IsNullOrEmpty(strPackageId))
            {
                throw new ArgumentNullException("strPackageId");
            }

            if (string.IsNullOrEmpty(strFilename))
            {
                throw new ArgumentNullException("strFilename");
            }

            if (!File.Exists(strFilename))
            {
                throw new ArgumentException("File '" + strFilename + "' doesn't exist.");
            }

            // The extension check ignores case: 'Data.XML' passes, while 'Data.txt' or a name
            // without an extension throws.
            if (string.IsNullOrEmpty(Path.GetExtension(strFilename)) || Path.GetExtension(strFilename).ToLower() != XML_FILE_EXTENSION)
            {
                throw new ArgumentException("File '" + strFilename + "' isn't a valid XML file.");
            }

            Data data = new Data(strFilename);
            data.PackageId = strPackageId;
            // The filter is a wildcard pattern turned into a regular expression and matched
            // case-insensitively against DataFileName rather than the full path; a non-matching
            // file returns null and is not kept.
            if (!string.IsNullOrEmpty(strDataFileFilter)
                && !Regex.IsMatch(data.DataFileName, SearchPattern.WildcardToRegex(strDataFileFilter), RegexOptions.IgnoreCase))
            {
                return null;
            }

            if (logAction != null)
            {
                // The log callback receives the path and a size text, and only for files that
                // passed the filter.
                logAction(strFilename, FileSizeInfo.GetSizeString(new FileInfo(strFilename)));
            }

            ContainerSerializer serializer = new ContainerSerializer(this);
            serializer.Read(data, sets);

            // A file from which no sets were read returns null and is not added to _data; only
            // Data with at least one set is kept.
            if (data.Sets.Count == 0)
            {
                return null;
            }

            _data.Add(data);

            return data;
        }

        /// <summary>
        /// Speichert DataFiles.
        /// </summary>
        public void SaveDataToFile()
        {
            // Writes every Data visible through DataCollection, so with a filter set the other
            // files are not written.
            ContainerSerializer serializer = new ContainerSerializer(this);

            foreach (Data data in DataCollection)
            {
                serializer.Write(data);
            }
        }

        /// <summary>
        /// Speichert DataFile.
        /// </summary>
        /// <param name="data">
        /// Data.
        /// </param>
        /// <param name="strFilename">
        /// Dateiname.
        /// </param>
        public void SaveDataToFile(Data data, string strFilename)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }

            if (string.IsNullOrEmpty(strFilename))
            {
                throw new ArgumentNullException("strFilename");
            }

            if (string.IsNullOrEmpty(Path.GetExtension(strFilename)) || Path.GetExtension(strFilename).ToLower() != XML_FILE_EXTENSION)
            {
                throw new ArgumentException("File '" + strFilename + "' isn't a valid XML file.");
            }

            // Membership is checked against the filtered DataCollection, so a Data hidden by
            // DataCollectionFileFilter is rejected even though it is in _data.
            if (!DataCollection.Contains(data))
            {
                throw new ArgumentException("Data isn't in the current Container.");
            }

            // FileName is changed before writing, so the Data keeps the new path for later saves.
            data.FileName = strFilename;

            ContainerSerializer serializer = new ContainerSerializer(this);
            serializer.Write(data);
        }

        public void UpdateDatabase(Command command, SqlDataProvider provider)
        {
            if (command == null)
            {
                throw new ArgumentNullException("command");
            }

            if (provider == null)
            {
                throw new ArgumentNullException("provider");
            }

            // Compare rebuilds _changes from the database, and the apply step then sends that
            // fresh list.
            this.Compare(command, provider);
            this.ApplyChangesToDatabase(provider);
        }

        public void LoadRecordsFromDatabase(Command command, SqlDataProvider provider)
        {
            if (command == null)
            {
                throw new ArgumentNullException("command");
            }

            if (provider == null)
            {
                throw new ArgumentNullException("provider");
            }

            IMetaDataLoader metaDataLoader = new DBMetaDataLoader(command, provider);
            metaDataLoader.LoadMetaData(this);

            // Loads metadata and database rows without building changes, passing true for
            // bIgnoreRecordsFromXmlInDB.
            this.LoadRecords(provider, false, true, false);
        }

        public void WriteFullScript(IMetaDataLoader metaDataLoader, string strSQLScriptFile, string strReason)
        {
            if (metaDataLoader == null)
            {
                throw new ArgumentNullException("metaDataLoader");
            }

            if (string.IsNullOrEmpty(strSQLScriptFile))
            {
                throw new ArgumentNullException("strSQLScriptFile");
            }

            // 1. Aktuelle Metainfos aus dem Schema holen
            metaDataLoader.LoadMetaData(this);

            // The private overload discards pending changes, builds a fresh sorted list and writes
            // one record statement per change; _changes itself is not updated.
            this.WriteFullScript(strSQLScriptFile, strReason);
        }

        /// <summary>
        /// Schreibt Aktualisierungsdifferenzen.
        /// </summary>
        /// <param name="command">
        /// SqlCommand.
        /// </param>
        /// <param name="provider">
        /// DataArchive-Provider.
        /// </param>
        /// <param name="strSQLScriptFile">
        /// SqlSkriptDatei.
        /// </param>
        public void WriteDiffScript(Command command, SqlDataProvider provider, string strSQLScriptFile, string strReason)
        {
            if (command == null)
            {
                throw new ArgumentNullException("command");
            }

            if (provider == null)
            {
                throw new ArgumentNullException("provider");
            }

            if (string.IsNullOrEmpty(strSQLScriptFile))
            {
                throw new ArgumentNullException("strSQLScriptFile");
            }

            // 1. Noch nicht aktualisierte Änderungen verwerfen
            this.DiscardChanges();

            // 2. Daten und Aktualisierungsmechanismen aus der Datenbank holen
            this.Compare(command, provider);

            // A copy is taken, so the script is written from a fixed snapshot of the compare
            // result.
            List<Change> changesToWrite = Changes.ToList();

            // 3. Aktualisierung als SQL schreiben
            using (StringWriter writer = new StringWriter())
            {
                // The StringWriter only buffers the script text; WriteChanges is what writes it to
                // strSQLScriptFile.
                this.WriteChanges(strSQLScriptFile, strReason, changesToWrite, writer, UpdateType.Difference);
            }
        }

        public void WriteDataFileDiffScript(IMetaDataLoader metaDataLoader, string strSQLScriptFile, string strFileToCompareTo, string strReason)
        {
            if (metaDataLoader == null)
            {
                throw new ArgumentNullException("metaDataLoader");
            }

            if (string.IsNullOrEmpty(strSQLScriptFile))
            {
                throw new ArgumentNullException("strSQLScriptFile");
            }

            if (string.IsNullOrEmpty(strFileToCompareTo))
            {
                throw new ArgumentNullException("strFileToCompareTo");
            }

            // 1. Noch nicht aktualisierte Änderungen verwerfen
            this.DiscardChanges();

            // 2. Daten und Aktualisierungsmechanismen aus der Datenbank holen
            this.CompareToDataFile(metaDataLoader, strFileToCompareTo, true);

            List<Change> changesToWrite = Changes.ToList();

            // 3. Aktualisierung als SQL schreiben
            using (StringWriter writer = new StringWriter())
            {
                // DifferenceSameOriginalValue sets all four WriteChange flags, whereas Difference
                // sets only the first and the third.
                this.WriteChanges(strSQLScriptFile, strReason, changesToWrite, writer, UpdateType.DifferenceSameOriginalValue);
            }
        }

        /// <summary>
        /// Gibt die Anzahl fehlgeschlagener Änderungen zurück.
        /// </summary>
        /// <returns>
        /// Anzahl der Änderungen.
        /// </returns>
        public int GetErrorCount()
        {
            // Counts the changes in the current _changes list whose Result is Failed; a new
            // compare replaces the list that is counted.
            return _changes.Count(c => c.Result == ChangeResult.Failed);
        }

        public string GetErrorSummary()
        {
            StringBuilder strResult = new StringBuilder();

            // A header line is written whenever the file name differs from that of the previous
            // failed change, so failures of one file that are interleaved with another file's
            // failures produce repeated headers.
            string strDataFileName = "";
            foreach (Change change in _changes.Where(c => c.Result == ChangeResult.Failed))
            {
                if (strDataFileName != change.Record.Set.Data.FileName)
                {
                    strResult.AppendLine("Data file: " + change.Record.Set.Data.FileName + ", Data type: '" + change.Record.Set.Data.Type + "'");
                    strDataFileName = change.Record.Set.Data.FileName;
                }
                // When a record has no ContainerKey, its CurrentKey is printed instead.
                strResult.AppendLine(string.Format("Table '{0}', Key '{1}', Action '{2}': {3}", change.Record.Set.Table, change.Record.ContainerKey ?? change.Record.CurrentKey, change.Record.Action, change.Error.Message));
            }

            // Returns an empty string when no change failed.
            return strResult.ToString();
        }

        /// <summary>
        /// Determines the table with the specified name.
        /// If no table with this name is currently loaded, it returns null;
        /// </summary>
        /// <param name="strTableName">Name of the table.</param>
        /// <returns>Requested table or null</returns>
        public Table FindTable(string strTableName)
        {
            Table table;
            // On a miss, TryGetValue leaves table null. The lookup ignores case, and a null name
            // throws ArgumentNullException from the dictionary.
            _tablesByName.TryGetValue(strTableName, out table);

            return table;
        }

        /// <summary>
        /// Determines the table with the specified name.
        /// if no table with this name is currently loaded, it will be created.
        /// </summary>
        /// <param name="strTableName">Name of the table.</param>
        /// <returns>Requested table</returns>
        public Table GetTable(string strTableName)
        {
            Table result;
            // The lookup ignores case, so 'Users' and 'USERS' share one Table, whose Name is the
            // spelling requested first.
            if (_tablesByName.TryGetValue(strTableName, out result))
            {
                return result;
            }

            result = new Table(strTableName);
            // Both collections are updated together, so FindTable and Tables stay consistent.
            _tables.Add(result);
            _tablesByName[strTableName] = result;
            return result;
        }

        public void CompareStandardData(Command command, SqlDataProvider provider)
        {
            if (command == null)
            {
                throw new ArgumentNullException("command");
            }

            if (provider == null)
            {
                throw new ArgumentNullException("provider");
            }

            IMetaDataLoader metaDataLoader = new DBMetaDataLoader(command, provider);
            metaDataLoader.LoadMetaData(this);

            // The last flag, bKeepUserModifiedRows, is set here; changes are then built and sorted
            // as in Compare.
            this.LoadRecords(provider, false, false, true);

            _changes = this.BuildChanges(true);
        }

        /// <summary>
        /// Vergleicht das Dataarchiv mit dem DataArchive des angegebenen SQL-Servers.
        /// </summary>
        /// <param name="command">
        /// Command.
        /// </param>
        /// <param name="provider">
        /// DataArchive-Provider.
        /// </param>
        public void Compare(Command command, SqlDataProvider provider)
        {
            if (command == null)
            {
                throw new ArgumentNullException("command");
            }

            if (provider == null)
            {
                throw new ArgumentNullException("provider");
            }

            // 1. Datenbankkatalog holen
            IMetaDataLoader metaDataLoader = new DBMetaDataLoader(command, provider);
            // LoadRecords uses each table's column types and primary key to decide which sets to
            // load, so metadata is loaded first.
            metaDataLoader.LoadMetaData(this);

            // 2. Datenzeilen holen
            this.LoadRecords(provider, false, false, false);

            // 3. Aktualisierungsmechanismen ermitteln
            _changes = this.BuildChanges(true);
        }

        /// <summary>
        /// Differs from Compare in two ways: a set that fails to load only has its records set to
        /// None while the other sets continue, and dependency sorting is skipped.
        /// </summary>
        public void CompareOnly(Command command, SqlDataProvider provider)
        {
            if (command == null)
            {
                throw new ArgumentNullException("command");
            }

            if (provider == null)
            {
                throw new ArgumentNullException("provider");
            }

            // 1. Datenbankkatalog holen
            IMetaDataLoader metaDataLoader = new DBMetaDataLoader(command, provider);
            metaDataLoader.LoadMetaData(this);

            // 2. Datenzeilen holen
            this.LoadRecords(provider, true, false, false);

            // 3. Aktualisierungsmechanismen ermitteln
            _changes = this.BuildChanges(false);
        }

        public void CompareToDataFile(IMetaDataLoader metaDataLoader, string strDataFile)
        {
            // Compares without dependency sorting.
            this.CompareToDataFile(metaDataLoader, strDataFile, false);
        }

        /// <summary>
        /// Vergleicht mit weiterer Datendatei.
        /// </summary>
        /// <param name="metaDataLoader">
        /// Metadatenlader.
        /// </param>
        /// <param name="strDataFile">
        /// Weitere Datendatei.
        /// </param>
        /// <param name="bSortChanges">
        /// Determines if changes are sorted or not.
        /// </param>
        public void CompareToDataFile(IMetaDataLoader metaDataLoader, string strDataFile, bool bSortChanges)
        {
            if (metaDataLoader == null)
            {
                throw new ArgumentNullException("metaDataLoader");
            }

            // 1. Datenbankkatalog holen
            metaDataLoader.LoadMetaData(this);

            // 2. Änderungen löschen
            this.DiscardChanges();

            // 2. Datenzeilen holen, falls vorhanden
            if (!string.IsNullOrEmpty(strDataFile) && File.Exists(strDataFile))
            {
                // The other file is loaded through serializer.Container rather than through this
                // container, so it is not added to _data here.
                ContainerSerializer serializer = new ContainerSerializer();
                // A file that yields no sets is compared as an empty data file.
                Data data = serializer.Container.LoadDataFromFile(strDataFile) ?? new Data();
                metaDataLoader.LoadMetaData(serializer.Container); // Load MetaData from the serializer to be able to create Set with existing tables.

                // Data nur anlegen, falls das einlesen des Datafile einzelne Sets entfernt hat (Target Existing falsch)
                Data newData = new Data();
                foreach (Set set in data.Sets)
                {
                    // A set of the other file whose AbstractSetName matches no visible set here
                    // (ignoring case) gets an empty counterpart on this container's table, so its
                    // rows can still be compared.
                    if (!DataCollection.SelectMany(d => d.Sets).Any(s => s.AbstractSetName.Equals(set.AbstractSetName, StringComparison.OrdinalIgnoreCase)))
                    {
                        Table table = GetTable(set.Table.Name);
                        Set newSet = new Set(data, table);
                        newSet.Filter = set.Filter;
                        newSet.UpdateRule = set.UpdateRule;
                        newSet.UpdateHistory = set.UpdateHistory;
                        newSet.UpdateCrtUpd = set.UpdateCrtUpd;
                        newData.AddSet(newSet);
                    }
                }
                metaDataLoader.LoadMetaData(this); // switch back to original metaDataLoader

                // newData joins _data only if it received at least one set.
                if (newData.Sets.Any())
                {
                    this._data.Add(newData);
                }

                foreach (Set set in DataCollection.SelectMany(d => d.Sets))
                {
                    // Each visible set is paired with the set of the other file that has the same
                    // AbstractSetName, or with null when that file lacks one, in which case
                    // LoadFileRecords does nothing. When the file is missing, no pairing happens
                    // and changes are built from the records as they stand after the discard.
                    LoadFileRecords(set, data.Sets.FirstOrDefault(s => s.AbstractSetName.Equals(set.AbstractSetName, StringComparison.OrdinalIgnoreCase)));
                }
            }

            // 3. Aktualisierungsmechanismen ermitteln
            _changes = this.BuildChanges(bSortChanges);
        }

        public ICollection<string> GetDuplicateSetMessages()
        {
            List<string> messages = new List<string>();

            // The list stays empty until LoadRecords has run and found sets that share a SetName.
            if (DuplicateSets == null || DuplicateSets.Count == 0)
            {
                return messages;
            }

            // Item1 is the later set and Item2 the earlier set with the same SetName; Distinct
            // collapses repeated messages when the same two files share several set names.
            messages.AddRange(DuplicateSets
                                                    .Select(
                                                        ignoredSet =>
                                                        string.Format("Duplicate Set Warning: Data-File '{1}' possibly overrides Data-File '{0}'.", ignoredSet.Item1.Data.FileName, ignoredSet.Item2.Data.FileName))
                                                    .Distinct());

            return messages;
        }

        /// <summary>
        /// Determines if duplicate Keys in unique constraints are possible when applying the changes in a certain sequence.
        /// </summary>
        public void BuildDuplicateInformation()
        {
            // Groups the records of each table by their primary key in the Current version. A
            // record that already has a group is skipped, so each group list is built once and
            // shared by all of its members.
            foreach (Table table in Tables)
            {
                UniqueKeyConstraint constraint = table.PrimaryKeyConstraint;
                // Tables without a primary key get no duplicate groups.
                if (constraint != null)
                {
                    foreach (Record record in table.Records)
                    {
                        if (record.DuplicatedRecords != null)
                        {
                            continue;
                        }

                        List<Record> duplicates = constraint.FindAll(record.ContainerKey, RecordVersion.Current, true);

                        foreach (Record item in duplicates)
                        {
                            item.DuplicatedRecords = duplicates;
                        }
                    }
                }
            }
        }

        public void ApplyStandardChangesToDatabase(SqlDataProvider provider)
        {
            // Same as the public apply, except that true is passed for bIgnoreFailedDeletes.
            this.ApplyChangesToDatabase(provider, true);
        }

        public void ApplyChangesToDatabaseWithTSQLMerge(Command command, SqlDataProvider provider, bool isStandardData, IMetaDataLoader metaDataLoader = null)
        {
            if (command == null)
            {
                throw new ArgumentNullException("command");
            }

            if (provider == null)
            {
                throw new ArgumentNullException("provider");
            }

            // For standard data, UpdateCrtUpd is switched on for every visible set before merging.
            if (isStandardData)
            {
                SetUpdateCrtUpdTrue();
            }

            // 1. Datenbankkatalog holen
            IMetaDataLoader loader = metaDataLoader ?? new DBMetaDataLoader(command, provider);

            // A loader passed in replaces the default database metadata loader.
            loader.LoadMetaData(this);

            // 2. Anwenden der Änderungen
            bool bDeleteChanges = isStandardData && command.IsCreateDB == false;
            // Deletes are requested only for standard data when IsCreateDB is false. ReOrderTables
            // throws on a foreign-key cycle before the provider is called, and this merge path
            // does not use _changes.
            var tablesInOrder = ReOrderTables();
            provider.TSQLMergeOperation(tablesInOrder, DataCollection, bDeleteChanges);
        }

        public void ApplyChangesToDatabase(SqlDataProvider provider)
        {
            ApplyChangesToDatabase(provider, false);
        }

        public void SetUpdateCrtUpdTrue()
        {
            // Only visible sets are changed; sets hidden by DataCollectionFileFilter keep their
            // setting.
            foreach (var set in DataCollection.SelectMany(s => s.Sets).Where(@set => !@set.UpdateCrtUpd))
            {
                set.UpdateCrtUpd = true;
            }
        }

        public List<Change> BuildChanges(bool bSortChanges)
        {
            // Buffer pkey-uniqueContraints, since we're using them now at least 2 times
            foreach (UniqueKeyConstraint uniqueKeyConstraint in Tables.Select(table => table.PrimaryKeyConstraint).Where(pkeyConstraint => pkeyConstraint != null))
            {
                uniqueKeyConstraint.SetDuplicatesToIgnore();
            }

            // Runs before collecting, so records flagged for deletion that were never in the
            // database drop out of the action filter below.
            IgnoreDeletedMarkedRecords();

            // nChange increments inside ToDictionary, after the orderby, so deletes get the lowest
            // numbers. OrderBy keeps the original order among equal keys: for [Update A, Delete B,
            // Insert C], B gets 1, A gets 2 and C gets 3.
            int nChange = 1;
            var changes = (from data in this.DataCollection
                           from set in data.Sets
                           from record in set.Records
                           where record.Action == DatabaseAction.Insert || record.Action == DatabaseAction.Update || record.Action == DatabaseAction.Delete
                           orderby record.Action == DatabaseAction.Delete ? 0 : 1
                           select record).ToDictionary(record => record, record => new Change(record, nChange++));

            if (bSortChanges)
            {
                // All dependencies are registered before any EvaluateSort runs, and each call
                // receives the total number of changes.
                ApplyDependencies(changes);
                foreach (Change change in changes.Values)
                {
                    change.EvaluateSort(changes.Count);
                }
            }

            // The final OrderBy uses Change's own comparison, so it runs whether or not
            // bSortChanges is set.
            return changes.Values.OrderBy(c => c).ToList();
        }

        /// <summary>
        /// Validates schema alignment between data files and database schema.
        /// Returns warnings for columns that exist in data files but not in database schema.
        /// </summary>
        /// <returns>List of warning messages for schema mismatches</returns>
        public List<string> ValidateSchemaAlignment()
        {
            var warnings = new List<string>();

            // Checks every table in the container, including tables reached only through Data
            // hidden by the file filter.
            foreach (var table in _tables)
            {
                foreach (var column in table.Columns)
                {
                    // If column type is null, it doesn't exist in database schema
                    if (column.Type == null && !column.IsHidden)
                    {
                        warnings.Add($"Column '{column.Name}' in table '{table.Schema}.{table.Name}' exists in data files but not in database schema. Data for this column will be skipped.");
                    }
                }
            }

            return warnings;
        }

        #endregion

        #region Non-public methods

        private void LoadDataFilesRecursiveSequential(string strPackageId, string strFolder, string strDataFileFilter, List<string> sets, Action<string, string> logAction)
        {
            // Subfolders are loaded depth-first, before the folder's own files, and each file goes
            // through the public loader with its existence check.
            foreach (var strDernFolder in Directory.GetDirectories(strFolder))
            {
                LoadDataFilesRecursiveSequential(strPackageId, strDernFolder, strDataFileFilter, sets, logAction);
            }

            foreach (var strDernFile in Directory.GetFiles(strFolder, "*" + XML_FILE_EXTENSION))
            {
                this.LoadDataFromFile(strPackageId, strDernFile, strDataFileFilter, sets, logAction);
            }
        }

        /// <summary>
        /// Recursively collects all data file paths without reading their content.
        /// </summary>
        private static void CollectFilesRecursive(string strFolder, List<string> files)
        {
            foreach (var strDernFolder in Directory.GetDirectories(strFolder))
            {
                CollectFilesRecursive(strDernFolder, files);
            }

            // A folder's files are appended after the files of all its subfolders, the same order
            // the sequential loader uses.
            files.AddRange(Directory.GetFiles(strFolder, "*" + XML_FILE_EXTENSION));
        }

        /// <summary>
        /// Loads data from a pre-read file content (bytes) — no file I/O, safe to call from the main thread after parallel pre-reading.
        /// </summary>
        private Data LoadDataFromFile(string strPackageId, string strFilename, string strDataFileFilter, List<string> sets, Action<string, string> logAction, byte[] fileContent)
        {
            if (string.IsNullOrEmpty(strPackageId))
            {
                throw new ArgumentNullException("strPackageId");
            }

            if (string.IsNullOrEmpty(strFilename))
            {
                throw new ArgumentNullException("strFilename");
            }

            if (string.IsNullOrEmpty(Path.GetExtension(strFilename)) || Path.GetExtension(strFilename).ToLower() != XML_FILE_EXTENSION)
            {
                throw new ArgumentException("File '" + strFilename + "' isn't a valid XML file.");
            }

            Data data = new Data(strFilename);
            data.PackageId = strPackageId;
            if (!string.IsNullOrEmpty(strDataFileFilter)
                && !Regex.IsMatch(data.DataFileName, SearchPattern.WildcardToRegex(strDataFileFilter), RegexOptions.IgnoreCase))
            {
                return null;
            }

            if (logAction != null)
            {
                // The size text comes from the byte count, because no FileInfo is opened here.
                logAction(strFilename, FileSizeInfo.GetSizeString((decimal)fileContent.Length));
            }

            ContainerSerializer serializer = new ContainerSerializer(this);
            // The stream wraps the preloaded bytes and is disposed as soon as Read returns.
            using (var stream = new MemoryStream(fileContent))
            {
                serializer.Read(data, sets, stream);
            }

            // Same rule as the disk loader: a file without sets returns null and is not kept.
            if (data.Sets.Count == 0)
            {
                return null;
            }

            _data.Add(data);

            return data;
        }

        /// <summary>
        /// Reorders tables according to Foreign Key dependencies.
        /// Inserts into FK target tables are performed before FK source tables.
        /// </summary>
        private List<Table> ReOrderTables()
        {
            // Collect all unique tables from container
            var allTables = new HashSet<Table>(_tables);
            // Indegree counts, for each table, its foreign keys that point at other tables in the
            // container; each adjacency list holds the dependents of a referenced table.
            var tableIndegree = new Dictionary<Table, int>();
            var tableAdjacency = new Dictionary<Table, List<Table>>();

            // Initialize structures
            foreach (var table in allTables)
            {
                if (!tableIndegree.ContainsKey(table))
                {
                    tableIndegree[table] = 0;
                }

                if (!tableAdjacency.ContainsKey(table))
                {
                    tableAdjacency[table] = new List<Table>();
                }
            }

            // Build dependency graph: a referenced table gets outgoing edges to all tables referencing it
            foreach (var table in allTables)
            {
                // A table with two foreign keys to the same parent gets two edges and an indegree
                // of two, which the two later decrements balance out. Foreign keys to tables
                // outside the container are ignored.
                foreach (ForeignKeyConstraint strkey in table.Constraints.OfType<ForeignKeyConstraint>())
                {
                    // Only consider FK relationships where the referenced table exists in our container
                    if (strkey.ReferencedTable != table && allTables.Contains(strkey.ReferencedTable))
                    {
                        // This table depends on the referenced table, so the referenced table must come first
                        tableIndegree[table]++;
                        tableAdjacency[strkey.ReferencedTable].Add(table);
                    }
                }
            }

            // Kahn's algorithm for topological sort
            var queue = new Queue<Table>();
            // Tables with no foreign keys into the container start the queue. Example: Orders
            // references Customers, so Customers starts at 0 and Orders at 1; dequeuing Customers
            // drops Orders to 0, which gives the order Customers, Orders.
            foreach (var kvp in tableIndegree.Where(kvp => kvp.Value == 0))
            {
                queue.Enqueue(kvp.Key);
            }

            var orderedTables = new List<Table>();
            while (queue.Count > 0)
            {
                var current = queue.Dequeue();
                orderedTables.Add(current);

                foreach (var dependent in tableAdjacency[current])
                {
                    tableIndegree[dependent]--;
                    if (tableIndegree[dependent] == 0)
                    {
                        queue.Enqueue(dependent);
                    }
                }
            }

            // Handle circular dependencies
            if (orderedTables.Count < allTables.Count)
            {
                // Tables on a cycle, and any table that depends on one, never reach indegree 0, so
                // their names are listed in the exception.
                var missingTables = allTables.Where(t => !orderedTables.Contains(t)).Select(t => t.Name);
                throw new InvalidOperationException($"Circular FK dependency detected among tables: {string.Join(", ", missingTables)}");
            }
            return orderedTables;
        }

        /// <summary>
        /// Wendet Änderungen an.
        /// </summary>
        /// <param name="provider">
        /// DataArchive-Provider.
        /// </param>
        private void ApplyChangesToDatabase(SqlDataProvider provider, bool bIgnoreFailedDeletes)
        {
            if (provider == null)
            {
                throw new ArgumentNullException("provider");
            }

            // None, Ignore and IgnoreDelete changes are marked executed without being sent, and
            // nothing is sent when no other change remains.
            List<Change> changesToApply = _changes.Where(c => c.Action != DatabaseAction.None && c.Action != DatabaseAction.Ignore && c.Action != DatabaseAction.IgnoreDelete).ToList();
            foreach (Change change in _changes.Except(changesToApply))
            {
                change.MarkAsExecuted();
            }

            if (!changesToApply.Any())
            {
                return;
            }

            // Jetzt die eigentliche Aktualisierung ausführen
            provider.ApplyChanges(changesToApply, bIgnoreFailedDeletes, ERROR_COUNT);
        }

        /// <summary>
        /// Builds its list locally with BuildChanges(true); _changes is left unchanged.
        /// </summary>
        private void WriteFullScript(string strSQLScriptFile, string strReason)
        {
            if (string.IsNullOrEmpty(strSQLScriptFile))
            {
                throw new ArgumentNullException("strSQLScriptFile");
            }

            // 1. Noch nicht aktualisierte Änderungen verwerfen
            this.DiscardChanges();

            // 3. Aktualisierungsmechanismen ermitteln
            List<Change> changesToWrite = this.BuildChanges(true);

            // 4. Aktualisierung als SQL schreiben
            using (StringWriter writer = new StringWriter())
            {
                this.WriteChanges(strSQLScriptFile, strReason, changesToWrite, writer, UpdateType.Record);
            }
        }

        private void WriteChanges(string strSQLScriptFile, string strReason, List<Change> changes, StringWriter writer, UpdateType updateType)
        {
            // The writer gets the fixed time or the current clock, and UseGetDateFunction is set
            // before any output is written.
            SqlWriter sqlWriter = new SqlWriter(GetCurrentDateTime(), null);
            sqlWriter.UseGetDateFunction = true;
            // The header takes the reason and CrtUpdUser.
            sqlWriter.WriteScriptHeader(strReason, this.CrtUpdUser);
            sqlWriter.WriteCurrentDateVariable();

            foreach (Change change in changes)
            {
                // Each change is preceded by an empty line; an UpdateType outside the three cases
                // writes only that line.
                sqlWriter.WriteLine(string.Empty);
                switch (updateType)
                {
                    case UpdateType.Difference:
                        sqlWriter.WriteChange(change, true, false, true, false);
                        break;
                    case UpdateType.DifferenceSameOriginalValue:
                        sqlWriter.WriteChange(change, true, true, true, true);
                        break;
                    case UpdateType.Record:
                        sqlWriter.WriteRecord(change.Record);
                        break;
                }
            }

            sqlWriter.WriteTo(writer);

            // 3. Script into file
            var strDirName = Path.GetDirectoryName(strSQLScriptFile);
            // A bare file name has no directory part and is written relative to the working
            // directory; otherwise any missing folders are created.
            if (!string.IsNullOrEmpty(strDirName) && !Directory.Exists(strDirName))
            {
                Directory.CreateDirectory(strDirName);
            }

            // Code page 1252 is used unless any column of any table, hidden by the filter or not,
            // is Unicode, in which case the whole script is written as UTF-8.
            Encoding encoding = Encoding.GetEncoding(1252);
            if (Tables.Any(t => t.Columns.Any(c => c.IsUnicode)))
            {
                encoding = Encoding.UTF8;
            }

            // An existing script file is overwritten.
            File.WriteAllText(strSQLScriptFile, writer.ToString(), encoding);
        }

        /// <summary>
        /// Sanitize parameter values to generate valid file names.
        /// </summary>
        /// <param name="strValue">
        /// The string to cleanup from invalid file characters.
        /// </param>
        /// <returns>
        /// The cleaned up string.
        /// </returns>
        private string CleanInvalidPathCharacters(string strValue)
        {
            if (string.IsNullOrEmpty(strValue))
            {
                // Null or empty values come back unchanged.
                return strValue;
            }

            // 1. Unzulässige Pfadzeichen
            strValue = Path.GetInvalidPathChars().Aggregate(strValue, (current, pathCharacter) => current.Replace(pathCharacter, FILE_REPLACE_CHARACTER));

            // 2. Unzulässige Dateizeichen
            strValue = Path.GetInvalidFileNameChars().Aggregate(strValue, (current, pathCharacter) => current.Replace(pathCharacter, FILE_REPLACE_CHARACTER));

            // 3. Verzeichniszeichen mit Dateiersatzzeichen ersetzen
            strValue = strValue.Replace(Path.DirectorySeparatorChar, FILE_REPLACE_CHARACTER);
            strValue = strValue.Replace(Path.AltDirectorySeparatorChar, FILE_REPLACE_CHARACTER);

            // Example on Windows: 'de/AT:1' becomes 'de_AT_1', because '/' and ':' are invalid
            // file name characters there.
            return strValue;
        }

        private DateTime GetCurrentDateTime()
        {
            // Returns the fixed time when one is set, otherwise the current local time.
            return CurrentDateTime ?? DateTime.Now;
        }

        private ICollection<Parameter> ParseParameters(string strParameter)
        {
            ICollection<Parameter> result = new Collection<Parameter>();
            if (string.IsNullOrEmpty(strParameter))
            {
                // Null or empty input yields an empty collection.
                return result;
            }

            // Example: 'Lang=de;@Region=EU' gives '@lang' with 'de' and '@region' with 'EU'.
            string[] strParameterArray = strParameter.Split(';');
            foreach (string strSplittedParameter in strParameterArray)
            {
                string[] strSubParameterArray = strSplittedParameter.Split('=');
                // A segment without exactly one '=' throws, including the empty segment left by a
                // trailing ';' and a value that contains '='.
                if (strSubParameterArray.Length != 2)
                {
                    throw new ArgumentException("Invalid parameter format: '" + strSplittedParameter + "'. Expected format: 'Key=Value'.");
                }

                // Names are lower-cased and get a single leading '@', added only when missing;
                // values keep their case.
                var strName = strSubParameterArray[0][0] == '@' ? strSubParameterArray[0].ToLower() : "@" + strSubParameterArray[0].ToLower();
                var strValue = strSubParameterArray[1];
                result.Add(new Parameter(strName) { Value = strValue });
            }

            return result;
        }

        /// <summary>
        /// Ignore Records which are deleted (Action=Delete), and haven't been inserted into the database.
        /// </summary>
        private void IgnoreDeletedMarkedRecords()
        {
            foreach (Set set in DataCollection.SelectMany(data => data.Sets))
            {
                foreach (Record record in set.Records.Where(r => r.Delete && r.Action == DatabaseAction.Insert))
                {
                    // A record flagged Delete whose action is Insert was never in the database, so
                    // there is nothing to remove; IgnoreDelete keeps it out of BuildChanges and
                    // out of the apply step.
                    record.Action = DatabaseAction.IgnoreDelete;
                }
            }
        }

        private void DiscardChanges()
        {
            // Only visible sets are reset.
            foreach (Set set in DataCollection.SelectMany(data => data.Sets))
            {
                set.DiscardChanges();
            }
        }

        /// <summary>
        /// Lädt DataRecords.
        /// </summary>
        /// <param name="provider">
        /// DataArchive-Provider.
        /// </param>
        /// <param name="bIgnoreErrors">
        /// Fehlermeldungen ignorieren oder nicht.
        /// </param>
        /// <param name="bIgnoreRecordsFromXmlInDB">
        /// Fehlermeldungen ignorieren oder nicht.
        /// </param>
        private void LoadRecords(SqlDataProvider provider, bool bIgnoreErrors, bool bIgnoreRecordsFromXmlInDB, bool bKeepUserModifiedRows)
        {
            // Keep a track of the sets loaded when Target is Existing.
            LoadedSets = new List<Tuple<string, Set>>();
            // Both lists are recreated on every call, so duplicate warnings reflect only the last
            // load.
            DuplicateSets = new List<Tuple<Set, Set>>();

            Set[] sets = DataCollection.SelectMany(data => data.Sets).ToArray();
            // Schemas are collected before any schema mapping, so the provider is asked about the
            // schema names used in the data files.
            string[] schemas = sets.Select(@set => @set.Table.Schema).Distinct().ToArray();
            var emptyTables = provider.GetEmptyTables(schemas);
            foreach (Set set in sets)
            {
                // Previous actions of the set are discarded before its rows are loaded.
                set.DiscardChanges();

                try
                {
                    string strSetName = set.SetName;
                    // Finds an earlier set with the same SetName, ignoring case.
                    Set existingSet = LoadedSets.Any(s => s.Item1.Equals(strSetName, StringComparison.OrdinalIgnoreCase)) ? LoadedSets.First(s => s.Item1.Equals(strSetName, StringComparison.OrdinalIgnoreCase)).Item2 : null;

                    // A duplicate is loaded only when the earlier set received records. If the
                    // earlier one got none, this set is not loaded either, but it is still
                    // recorded as a duplicate.
                    if (existingSet == null || existingSet.Records.Count > 0)
                    {
                        string schema = set.Table.Schema;

                        if (provider.Command.MapDBSchemas.Any(m => m.Item1.Equals(schema, StringComparison.OrdinalIgnoreCase)))
                        {
                            // The mapping rewrites the schema of the shared Table, so any later
                            // set on the same table already sees the mapped name.
                            set.Table.Schema = provider.Command.MapDBSchemas.First(m => m.Item1.Equals(schema, StringComparison.OrdinalIgnoreCase)).Item2;
                        }

                        // A table that the provider reports as empty in its schema is skipped, and
                        // the set's rows stay unloaded.
                        if (!(emptyTables.TryGetValue(set.Table.Schema, out var emptyTable) && emptyTable.Contains(set.Table.Name)))
                        {
                            // Prüfen, ob die Tabelle virtuelle Spalten enthaellt
                            // In diesem Fall existiert die Tabelle in der Datenbank nicht.
                            var isVirtualTable = set.Table.Columns.Any(c => c.Type == null);

                            // Rows are loaded when the table has a primary key or when all of its
                            // columns have a type from the database.
                            if (set.Table.PrimaryKeyConstraint != null || !isVirtualTable)
                            {
                                provider.LoadRecords(set, bIgnoreRecordsFromXmlInDB, bKeepUserModifiedRows);
                            }
                        }
                    }
                    // A set is recorded once its step completes, whether or not rows were loaded;
                    // a set whose load threw is not recorded.
                    this.LoadedSets.Add(new Tuple<string, Set>(strSetName, set));
                    if (existingSet != null)
                    {
                        this.DuplicateSets.Add(new Tuple<Set, Set>(set, existingSet));
                    }
                }
                catch
                {
                    // With bIgnoreErrors, a failing set is neutralised: all of its records get
                    // Action None, so they yield no changes. Otherwise the exception propagates
                    // and the remaining sets are not loaded.
                    if (!bIgnoreErrors)
                    {
                        throw;
                    }

                    foreach (Record record in set.Records)
                    {
                        record.Action = DatabaseAction.None;
                    }
                }
            }
        }

        /// <summary>
        /// This method checks for records in that existing sets which don't exist in the current Special Data set. This would imply the record should be deleted.
        /// </summary>
        /// <param name="existingSet">Existing set.</param>
        /// <param name="set">The newly loaded set.</param>
        private void LoadFileRecords(Set existingSet, Set set)
        {
            if (existingSet == null)
            {
                // No existing set so no point checking further.
                return;
            }

            if (set == null)
            {
                // No records available for this target existing set so no point checking further.
                return;
            }
            
            // existingSet belongs to this container and set to the other data file; each record of
            // the file is matched by its ContainerKey through the primary key.
            foreach (Record currentRecord in set.Records)
            {
                Record existingRecord = existingSet.Find(currentRecord.ContainerKey, existingSet.Table.PrimaryKeyConstraint, RecordVersion.Container);
                if (existingRecord == null)
                {
                    // A key found only in the other file is added here as a new record with Action
                    // Delete.
                    existingRecord = existingSet.AddRecord(UpdateRule.Unspecified);
                    existingRecord.Action = DatabaseAction.Delete;
                }
                else
                {
                    // A matching record that is flagged for deletion becomes Ignore; otherwise its
                    // action is reset to None before the columns are compared.
                    existingRecord.Action = existingRecord.Delete ? DatabaseAction.Ignore : DatabaseAction.None;
                }

                foreach (Column column in existingRecord.Set.Table.Columns)
                {
                    // Every column then receives the other file's value through
                    // SetCurrentValueAndUpdateAction.
                    existingRecord.SetCurrentValueAndUpdateAction(column, currentRecord.GetContainerValue(column.Name));
                }
            }
        }

        private static void ApplyDependencies(Dictionary<Record, Change> changes)
        {
            // Every change is checked against each constraint of its own table; foreign keys and
            // non-primary unique keys add ordering, and primary key constraints are skipped.
            foreach (Change change in changes.Values)
            {
                foreach (Constraint constraint in change.Record.Set.Table.Constraints)
                {
                    var fkeyConstraint = constraint as ForeignKeyConstraint;
                    if (fkeyConstraint != null)
                    {
                        ApplyForeignKeyConstraintDependencies(changes, change, fkeyConstraint);
                    }
                    else
                    {
                        var ukeyConstraint = constraint as UniqueKeyConstraint;
                        if (ukeyConstraint != null && !ukeyConstraint.IsPrimaryKey)
                        {
                            ApplyUniqueConstraintDependencies(changes, change, ukeyConstraint);
                        }
                    }
                }
            }
        }

        private static void ApplyForeignKeyConstraintDependencies(IReadOnlyDictionary<Record, Change> changes, Change change, ForeignKeyConstraint fkeyConstraint)
        {
            Record referencedRecord;
            Change changeToExecuteBefore;
            switch (change.Action)
            {
                // An insert needs its parent row present. If the referenced record (New version)
                // is itself being inserted, or updated so that its referenced key changes, that
                // change gets this insert added as one to run after it. Self-references and
                // parents without a change add nothing.
                case DatabaseAction.Insert:
                    referencedRecord = fkeyConstraint.FindReferenced(change.Record, RecordVersion.New);
                    if (referencedRecord == null || referencedRecord == change.Record)
                    {
                        break;
                    }

                    if (!changes.TryGetValue(referencedRecord, out changeToExecuteBefore))
                    {
                        break;
                    }

                    switch (changeToExecuteBefore.Action)
                    {
                        case DatabaseAction.Insert:
                            changeToExecuteBefore.AddChangeToExecuteAfter(change);
                            break;
                        case DatabaseAction.Update:
                            if (fkeyConstraint.GetReferencedKey(referencedRecord, RecordVersion.New)
                                != fkeyConstraint.GetReferencedKey(referencedRecord, RecordVersion.Current))
                            {
                                    changeToExecuteBefore.AddChangeToExecuteAfter(change);
                            }

                            break;
                    }
                    break;

                // A delete uses the Current reference: the parent's delete, or a parent update
                // that changes the referenced key, is added to run after this delete, so the child
                // row goes first.
                case DatabaseAction.Delete:
                    Record referencedRecord2 = fkeyConstraint.FindReferenced(change.Record, RecordVersion.Current);

                    if (referencedRecord2 == null || referencedRecord2 == change.Record)
                    {
                        break;
                    }

                    Change changeToExecuteAfter;
                    if (!changes.TryGetValue(referencedRecord2, out changeToExecuteAfter))
                    {
                        break;
                    }

                    switch (changeToExecuteAfter.Action)
                    {
                        case DatabaseAction.Update:
                            if (fkeyConstraint.GetReferencedKey(referencedRecord2, RecordVersion.New)
                                != fkeyConstraint.GetReferencedKey(referencedRecord2, RecordVersion.Current))
                            {
                                change.AddChangeToExecuteAfter(changeToExecuteAfter);
                            }
                            break;
                        case DatabaseAction.Delete:
                            change.AddChangeToExecuteAfter(changeToExecuteAfter);
                            break;
                    }
                    break;

                case DatabaseAction.Update:
                    // An update can gain a new parent (New version) and leave an old one (Current
                    // version); each side is handled on its own, and nothing is added when both
                    // references are null or both point to the record itself.
                    Record referencedRecord3 = fkeyConstraint.FindReferenced(change.Record, RecordVersion.New);
                    Record referencedRecord4 = fkeyConstraint.FindReferenced(change.Record, RecordVersion.Current);
                    if ((referencedRecord3 == null && referencedRecord4 == null) || (referencedRecord3 == change.Record && referencedRecord4 == change.Record))
                    {
                        break;
                    }

                    Change changeToExecuteBefore2 = null;
                    Change changeToExecuteAfter2 = null;
                    // The new and the current reference are each looked up for a pending change.
                    if (referencedRecord3 != null)
                    {
                        changes.TryGetValue(referencedRecord3, out changeToExecuteBefore2);
                    }
                    if (referencedRecord4 != null)
                    {
                        changes.TryGetValue(referencedRecord4, out changeToExecuteAfter2);
                    }

                    // The new parent's insert, or its update when that update changes the
                    // referenced key, must come before this update.
                    if (changeToExecuteBefore2 != null && changeToExecuteBefore2.Action == DatabaseAction.Insert)
                    {
                        changeToExecuteBefore2.AddChangeToExecuteAfter(change);
                    }
                    else if (changeToExecuteBefore2 != null && changeToExecuteBefore2.Action == DatabaseAction.Update
                             && fkeyConstraint.GetReferencedKey(referencedRecord3, RecordVersion.New) != fkeyConstraint.GetReferencedKey(referencedRecord3, RecordVersion.Current))
                    {
                        changeToExecuteBefore2.AddChangeToExecuteAfter(change);
                    }

                    // The old parent's delete, or its key-changing update, must come after this
                    // update. Example: order O moves from customer A, which is deleted, to
                    // customer B, which is inserted; B's insert precedes O's update, and O's
                    // update precedes A's delete.
                    if (changeToExecuteAfter2 != null && changeToExecuteAfter2.Action == DatabaseAction.Delete)
                    {
                        change.AddChangeToExecuteAfter(changeToExecuteAfter2);
                    }
                    else if (changeToExecuteAfter2 != null && changeToExecuteAfter2.Action == DatabaseAction.Update
                             && fkeyConstraint.GetReferencedKey(referencedRecord4, RecordVersion.New) != fkeyConstraint.GetReferencedKey(referencedRecord4, RecordVersion.Current))
                    {
                        change.AddChangeToExecuteAfter(changeToExecuteAfter2);
                    }
                    break;
            }
        }

        private static void ApplyUniqueConstraintDependencies(IReadOnlyDictionary<Record, Change> changes, Change change, Constraint ukeyConstraint)
        {
            // Only inserts and updates take a unique value, so other actions need no ordering.
            if (change.Action != DatabaseAction.Insert && change.Action != DatabaseAction.Update)
            {
                return;
            }

            Key newKey = ukeyConstraint.GetKey(change.Record, RecordVersion.New);
            if (newKey == null)
            {
                return;
            }

            // Looks for a record that currently holds the new value and is not itself an insert,
            // that is, a row that already carries it.
            Record otherRecord = ukeyConstraint.FindAll(newKey, RecordVersion.Current)
                                               .FirstOrDefault(record => record.Action != DatabaseAction.Insert);

            if (otherRecord == null)
            {
                return;
            }

            // When the other record is an update whose new value equals this record's current
            // value, the two swap values and no ordering is added.
            if (otherRecord.Action == DatabaseAction.Update
                && ukeyConstraint.GetKey(otherRecord, RecordVersion.New) == ukeyConstraint.GetKey(change.Record, RecordVersion.Current))
            {
                return;
            }

            Change changeToExecuteBefore;
            if (!changes.TryGetValue(otherRecord, out changeToExecuteBefore))
            {
                return;
            }

            // Otherwise the other record's change runs first and frees the value. Example: row A
            // changes code 'X' to 'Y' while row B is inserted with 'X'; B's insert is added to run
            // after A's update.
            changeToExecuteBefore.AddChangeToExecuteAfter(change);
        }

        #endregion
    }
}
