using GalmeZo.Common;
using GalmeZo.Database.Common;
using GalmeZo.DataFile.Database;
using GalmeZo.DataModel.Common;
using GalmeZo.DataModel.Model;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Runtime.CompilerServices;
namespace GalmeZo.CommandLine {
    /// <summary>
    /// Contains the GalmeZo CommandLine return values.
    /// </summary>
    public enum Result {
        
        /// <summary>
        /// Operation succeded.
        /// </summary>
        Success = 0,
        
        /// <summary>
        /// Codes are grouped in tens by area, with related codes inside a group counting up from
        /// its base, e.g. 21 and 31. A new code should go into the matching group. These values are
        /// process exit codes, so renumbering changes what calling scripts see.
        /// </summary>
        UnknownOperation = 10,
        
        /// <summary>
        /// This is the base of the general group; 21 follows it as a more specific case.
        /// </summary>
        GeneralError = 20,
        
        DirectoryNotFoundError = 21,
        
        RepositoryError = 30,
        
        PackageResolvingError = 40,
        
        /// <summary>
        /// Both package codes sit in the 50 group, with PackageNotFound at 51.
        /// </summary>
        PackageAlreadyDeleted = 50,
        
        PackageNotFound = 51,
        
        UnknownSettingKey = 60,
        
        /// <summary>
        /// SQL failures use 70, and DatabaseNotFound refines this as 71.
        /// </summary>
        SQLError = 70,
        
        DatabaseNotFound = 71,
        
        ParserError = 80,
        
        /// <summary>
        /// This is currently the highest code. Success (0) is the only non-failure value.
        /// </summary>
        WrongArguments = 90,
    }
}

namespace GalmeZo.Common {
    
    /// <summary>
    /// Mode in which the code of a container should be compiled.
    /// </summary>
    public enum DeployEnvironment {
        
        /// <summary>
        /// Compiles the code for the the application.
        /// </summary>
        Application,
        
        /// <summary>
        /// Compiles the code for the database.
        /// </summary>
        Database,
    }
    
    /// <summary>
    /// Dependency describing a package which has to be resolved.
    /// </summary>
    public interface IDependency {
        
        /// <summary>
        /// Id of the dependency.
        /// </summary>
        string Id { get; }
        
        /// <summary>
        /// Version of the dependency.
        /// </summary>
        NuGet.Versioning.NuGetVersion Version { get; }
        
        /// <summary>
        /// Indicates if the entities inside locally exists.
        /// </summary>
        bool Local { get; }
        
        /// <summary>
        /// Indicates if a key of a entity in locally exists.
        /// </summary>
        bool Indiv { get; }
        
        /// <summary>
        /// Level of the dependency.
        /// </summary>
        long Level { get; set; }
        
        /// <summary>
        /// Indicates if this dependency is from the top level
        /// </summary>
        bool IsTopLevel { get; }
        
        /// <summary>
        /// Indicates if this dependency is from the bottom level
        /// </summary>
        bool IsBottomLevel { get; }
        
        /// <summary>
        /// Gets an array of package reference.
        /// </summary>
        string[] GetReferences();
        
        /// <summary>
        /// Gets an array of package reference.
        /// </summary>
        string[] GetReferences(NuGet.Versioning.NuGetVersion version);
        
        /// <summary>
        /// Accepts a visitor for executing some operations.
        /// </summary>
        void Accept(IVisitor visitor);
    }
    
    /// <summary>
    /// Licence providing infos about the product.
    /// </summary>
    public interface ILicence {
        
        /// <summary>
        /// Id of the customer.
        /// </summary>
        string CustomerId { get; set; }
        
        /// <summary>
        /// Product key.
        /// </summary>
        string Product { get; set; }
        
        /// <summary>
        /// Release key.
        /// </summary>
        string Release { get; set; }
        
        /// <summary>
        /// List of referenced packages.
        /// </summary>
        GalmeZo.Output.JSON.JSONPackage[] Packages { get; set; }
        
        /// <summary>
        /// Summary of includend technologies.
        /// </summary>
        string TechSummary { get; }
        
        /// <summary>
        /// Convertes this object to a TopLevelPackage object
        /// </summary>
        TopLevelPackage ConvertToTopLevelPackage();
    }
    
    /// <summary>
    /// Interface for managing output to the consoles.
    /// </summary>
    public interface IOutput {
        
        /// <summary>
        /// Custom output level.
        /// </summary>
        OutputLevel Level { get; set; }
        
        void PrintBeforeExecution(Command command);
        
        void PrintAfterSuccessfullExcution(Command command);
        
        void PrintAfterFailedExecution(Command command, string strErrorMessage);
        
        /// <summary>
        /// A single string argument binds to this overload. The params string[] overload is chosen
        /// only for zero or several strings, or for an explicit array.
        /// </summary>
        void Print(string strMessage);
        
        void Print(OutputLevel level, string strMessage);
        
        /// <summary>
        /// This overload takes an already-built Progress. The next overload takes a Func that
        /// returns one instead.
        /// </summary>
        void Print(OutputLevel level, Progress progress, string strMessage);
        
        /// <summary>
        /// This overload receives a Func&lt;Progress&gt; rather than a Progress value, so the
        /// implementation decides when and whether to call it.
        /// </summary>
        void Print(OutputLevel level, System.Func<Progress> progressFunc, string strMessage);
        
        /// <summary>
        /// The params form also accepts zero arguments, so an empty call is valid.
        /// </summary>
        void Print(params string[] data);
        
        /// <summary>
        /// The params form of tuples is distinct from the string form by element type.
        /// </summary>
        void Print(params System.Tuple<string, string>[] data);
        
        void Print(NuGet.Packaging.Manifest manifest);
        
        void Print(ILicence license);
        
        void Print(System.Collections.Generic.IEnumerable<GalmeZo.Packaging.Package.IPackage> packages);
        
        void Print(System.Collections.Generic.ICollection<PackageDependencyInfo> dependencies);
        
        void Print(GalmeZo.Output.JSON.JSONDBDependencies dependencies);
        
        void Print(System.Collections.Generic.ICollection<GalmeZo.Indiv.Common.IndivPackage> indivPackages);
        
        void Print(GalmeZo.SQLObjects.Model.SQLObject sqlObject);
        
        void Print(System.Collections.Generic.ICollection<GalmeZo.DataFile.Model.Template> templates);
        
        void Print(GalmeZo.DataFile.Model.Template template);
        
        void Print(GalmeZo.DataFile.Model.Container container);
        
        void Print(System.Collections.Generic.ICollection<GalmeZo.FormatTypes.Common.FormatConverter> formatConverters);
        
        void Print(System.Collections.Generic.ICollection<GalmeZo.FormatTypes.Common.FormatType> formatTypes);
        
        void Print(System.Collections.Generic.ICollection<GalmeZo.Output.JSON.JSONDatabaseDifference> differences);
        
        void Print(System.Collections.Generic.ICollection<GalmeZo.Output.JSON.JSONIndivStandardDifference> differences);
        
        void Print(System.Collections.Generic.ICollection<GalmeZo.Output.JSON.JSONServerState> states);
        
        void Print(System.Collections.Generic.ICollection<GalmeZo.Output.JSON.JSONServerInformation> informations);
        
        void Print(System.Collections.Generic.ICollection<GalmeZo.Output.JSON.JSONNameValue> infos);
        
        IOutput Clone();
        
        void Import(string strLogEntry);
    }
    
    /// <summary>
    /// Visitor having a method for visiting a dependency.
    /// </summary>
    public interface IVisitor {
        
        /// <summary>
        /// Visites the dependency.
        /// </summary>
        void Visit(IDependency dependency);
    }
    
    /// <summary>
    /// Specifies the output level of an message.
    /// </summary>
    public enum OutputLevel {
        
        /// <summary>
        /// Levels rise with severity, Trace 1 up to Error 4, so comparisons such as level &gt;=
        /// Warning depend on this order. Zero is unnamed, which makes an unset field no valid
        /// level.
        /// </summary>
        Trace = 1,
        
        Info = 2,
        
        Warning = 3,
        
        Error = 4,
    }
    
    /// <summary>
    /// Type of the progress
    /// </summary>
    public enum ProgressType {
        
        /// <summary>
        /// Numbering starts at 1, so 0 is not a named progress type.
        /// </summary>
        Action = 1,
        
        Step = 2,
    }
    
    /// <summary>
    /// Contains many flags of the types that the server can have.
    /// </summary>
    [System.FlagsAttribute()]
    public enum ServerType {
        
        /// <summary>
        /// The server is a application server.
        /// </summary>
        Application = 1,
        
        /// <summary>
        /// The server is a database server.
        /// </summary>
        Database = 2,
        
        PartnerWeb = 4,
        
        SharedApplication = 8,
        
        /// <summary>
        /// Values jump from 8 to 256, leaving bits 16 to 128 unused. Because this is a flags enum,
        /// a server can hold several types at once, e.g. Application | Database = 3. Test
        /// membership with HasFlag or a bitwise AND, not equality.
        /// </summary>
        Storage = 256,
        
        /// <summary>
        /// Unknown is its own bit, so it can be combined with the known types. Checking "==
        /// Unknown" only matches servers with no other bit set.
        /// </summary>
        Unknown = 512,
    }
    
    /// <summary>
    /// Contains the framework types that you can use.
    /// </summary>
    public enum TargetFramework {
        
        /// <summary>
        /// WebForms is 0 and is therefore what an unset TargetFramework field holds.
        /// </summary>
        WebForms = 0,
        
        Blazor = 1,
    }
    
    /// <summary>
    /// A TransactionType defines a behavior for a transaction.
    /// </summary>
    public enum TransactionType {
        
        /// <summary>
        /// Creates a transaction that is based on a single entity/record. If the operation fails the entity/record is rolled back.
        /// </summary>
        Single = 1,
        
        /// <summary>
        /// Creates a transaction that is based a of container. If the operation fails the entities/records of this container are rolled back.
        /// </summary>
        Package = 2,
        
        /// <summary>
        /// Creates a transaction that is based a of complete SQL statement.
        /// </summary>
        Statement = 4,
    }
}

namespace GalmeZo.DataFile.Common {
    
    /// <summary>
    /// Defines the state of change in the data file.
    /// </summary>
    public enum ChangeResult {
        
        /// <summary>
        /// The change was not executed.
        /// </summary>
        Pending = 0,
        
        /// <summary>
        /// The change was executed successfully.
        /// </summary>
        Executed = 1,
        
        /// <summary>
        /// The change failed and was not executed.
        /// </summary>
        Failed = 2,
    }
    
    /// <summary>
    /// Defines how a record should be handled during synchronization.
    /// </summary>
    public enum DatabaseAction {
        
        /// <summary>
        /// The record handling is undefined.
        /// </summary>
        None = 0,
        
        /// <summary>
        /// The record should be inserted.
        /// </summary>
        Insert = 1,
        
        /// <summary>
        /// The record should be updated.
        /// </summary>
        Update = 2,
        
        /// <summary>
        /// The record should be deleted.
        /// </summary>
        Delete = 3,
        
        /// <summary>
        /// The record should be ignored.
        /// </summary>
        Ignore = 4,
        
        /// <summary>
        /// The record should be ignored or deleted.
        /// </summary>
        IgnoreDelete = 5,
        
        /// <summary>
        /// The primary key of the record should be updated.
        /// </summary>
        UpdatePrimaryKey = 6,
    }
    
    /// <summary>
    /// Defines a version of a record in an container.
    /// </summary>
    public enum RecordVersion {
        
        /// <summary>
        /// The record from the package/container.
        /// </summary>
        Container = 0,
        
        /// <summary>
        /// The actual database version of the record.
        /// </summary>
        Current = 1,
        
        /// <summary>
        /// The new calculated version of the record.
        /// </summary>
        New = 2,
    }
    
    /// <summary>
    /// Rule when updating records.
    /// </summary>
    public enum UpdateRule {
        
        /// <summary>
        /// Zero means no rule was chosen. An unset field is Unspecified, not Overwrite or
        /// KeepChanges.
        /// </summary>
        Unspecified = 0,
        
        /// <summary>
        /// Always overwrite changes.
        /// </summary>
        Overwrite = 1,
        
        /// <summary>
        /// Always keep changes.
        /// </summary>
        KeepChanges = 2,
    }
    
    /// <summary>
    /// Denfines the type of an update
    /// </summary>
    public enum UpdateType {
        
        /// <summary>
        /// Record is 0 and is the value of an unset field.
        /// </summary>
        Record = 0,
        
        Difference = 1,
        
        DifferenceSameOriginalValue = 2,
    }
}

namespace GalmeZo.DataFile.DataApply {
    /// <summary>
    /// Operation mode of the DataApply utility.
    /// </summary>
    public interface IDataApplyStrategy {
        
        /// <summary>
        /// Executes the operation mode.
        /// </summary>
        void ApplyData(GalmeZo.DataFile.Model.Container container, GalmeZo.Common.Command command, GalmeZo.DataFile.Database.SqlDataProvider provider, GalmeZo.Common.IOutput output, bool isStandardData);
    }
}

namespace GalmeZo.DataFile.MetaData {
    /// <summary>
    /// Interface of a Metadata Loader.
    /// </summary>
    public interface IMetaDataLoader {
        
        /// <summary>
        /// Loads the metadata for the container.
        /// </summary>
        void LoadMetaData(GalmeZo.DataFile.Model.Container container);
    }
}

namespace GalmeZo.DataModel.Common {
    
    /// <summary>
    /// Contains the alignment options.
    /// </summary>
    public enum Alignment {
        
        /// <summary>
        /// Left alignment.
        /// </summary>
        Left = 0,
        
        /// <summary>
        /// Center alignment.
        /// </summary>
        Center = 1,
        
        /// <summary>
        /// Right alignment.
        /// </summary>
        Right = 2,
    }
    
    public enum ControlType {
        
        /// <summary>
        /// TextBox is 0 and is the value of an unset field.
        /// </summary>
        TextBox = 0,
        
        DropDownList = 1,
        
        CheckBox = 2,
        
        RadioButtonList = 3,
        
        FKey = 4,
        
        Picture = 5,
        
        CheckBoxList = 6,
        
        RichTextBox = 7,
    }
    
    /// <summary>
    /// Default has the same value as Public (0), so the two compare equal and cannot be told apart
    /// at runtime. Converting 0 back to text may yield either name. This is also the value of an
    /// uninitialised field.
    /// </summary>
    public enum GenerationType {
        
        /// <summary>
        /// Defines a publicly visible entity.
        /// </summary>
        Public = 0,
        
        /// <summary>
        /// Defines an internal layout entity.
        /// </summary>
        Internal = 1,
        
        /// <summary>
        /// Defines a not generated entity.
        /// </summary>
        None = 2,
        
        /// <summary>
        /// Defines a default entity
        /// </summary>
        Default = 0,
    }
    
    /// <summary>
    /// The values are powers of two although the enum has no Flags attribute. A combined value such
    /// as 3 prints as a number rather than as member names.
    /// </summary>
    public enum HistoryType {
        
        /// <summary>
        /// A snapshot history.
        /// </summary>
        SnapshotHistory = 1,
        
        /// <summary>
        /// A history.
        /// </summary>
        History = 2,
        
        /// <summary>
        /// The classic snapshot history
        /// </summary>
        ClassicSnapshotHistory = 4,
        
        /// <summary>
        /// The trigger snapshot history.
        /// </summary>
        TriggerSnapshotHistory = 8,
    }
    
    public interface IModelRepository {
        
        GalmeZo.DataModel.Model.Entity Resolve(string strName);
        
        GalmeZo.DataModel.Model.Entity ResolveByPhysName(string strPhysName);
        
        System.Collections.Generic.ICollection<GalmeZo.DataModel.Model.Entity> ResolveByFile(string strFile);
        
        System.Collections.Generic.ICollection<GalmeZo.DataModel.Model.Entity> Search(string strText);
        
        System.Collections.Generic.ICollection<GalmeZo.DataModel.Model.Entity> GetEntities();
        
        System.Collections.Generic.ICollection<GalmeZo.DataModel.Model.Entity> GetEntities(string strPackageId);
        
        System.Collections.Generic.ICollection<GalmeZo.DataModel.Model.Entity> GetEntities(string strPackageId, string strDBSchema);
        
        System.Collections.Generic.ICollection<GalmeZo.DataModel.Model.Entity> GetOverridenEntities(GalmeZo.DataModel.Model.Entity entity);
        
        void RemapDBSchemas(string strExistingDBSchema, string strNewDBSchema);
    }
    
    public enum MaxEditMode {
        
        /// <summary>
        /// Hidden is 0, so an unset field means hidden, not editable.
        /// </summary>
        Hidden = 0,
        
        ReadOnly = 1,
        
        Editable = 2,
    }
    
    public enum PKeyType {
        
        /// <summary>
        /// None is 0 and is the value of an unset field.
        /// </summary>
        None = 0,
        
        Editable = 1,
        
        AutoIncrementIni = 2,
        
        GUID = 3,
        
        AutoIncrementLog = 4,
    }
    
    public enum RelationRule {
        
        /// <summary>
        /// None is 0, so no relation rule applies unless one is set.
        /// </summary>
        None = 0,
        
        Cascade = 1,
        
        SetNull = 2,
        
        SetDefault = 3,
    }
    
    /// <summary>
    /// Powers of two without the Flags attribute, as in HistoryType. A combined value is unnamed.
    /// </summary>
    public enum TableType {
        
        /// <summary>
        /// Defines a normal table with records.
        /// </summary>
        Data = 1,
        
        /// <summary>
        /// Defines a table or view without records.
        /// </summary>
        Virtual = 2,
        
        /// <summary>
        /// Defines a table with code.
        /// </summary>
        Code = 4,
        
        /// <summary>
        /// Defines a query.
        /// </summary>
        Query = 8,
        
        /// <summary>
        /// Defines a report.
        /// </summary>
        Report = 16,
    }
}

namespace GalmeZo.Database.Common {
    
    /// <summary>
    /// The MigrationAction.
    /// </summary>
    public enum MigrationAction {
        
        Update = 1,
        
        Install = 2,
        
        Uninstall = 3,
        
        /// <summary>
        /// None is 4, not 0, so default(MigrationAction) is the unnamed value 0 rather than None.
        /// Callers that rely on a zero-initialised field must assign None explicitly.
        /// </summary>
        None = 4,
    }
    
    /// <summary>
    /// The ModelAction.
    /// </summary>
    [System.FlagsAttribute()]
    public enum ModelAction {
        
        /// <summary>
        /// None is 0 so that an empty combination is a named value. HasFlag(None) is always true,
        /// so test for None with equality.
        /// </summary>
        None = 0,
        
        Model = 1,
        
        Relation = 2,
        
        Index = 4,
        
        /// <summary>
        /// Each action is its own bit, e.g. Model | Index = 5. A new member needs the next power of
        /// two, 16.
        /// </summary>
        LegacyInfrastructure = 8,
    }
}

namespace GalmeZo.Database.Dependency {
    /// <summary>
    /// Interface for sorting dependencies.
    /// </summary>
    public interface IDBDependencySorter {
        
        /// <summary>
        /// Sorts the dependency list.
        /// </summary>
        System.Collections.Generic.ICollection<GalmeZo.Database.Package.DBPackageEntry> SortDependencyList(System.Collections.Generic.ICollection<GalmeZo.Database.Package.DBPackageEntry> dependencies);
    }
    
    /// <summary>
    /// Interface for analyzing references between db packages.
    /// </summary>
    public interface IDBPackageDependencyAnalyzer {
        
        /// <summary>
        /// Analyzes the references of packages.
        /// </summary>
        System.Collections.Generic.ICollection<GalmeZo.Database.Package.DBPackageEntry> Analyze(System.Collections.Generic.ICollection<GalmeZo.Database.Package.DBPackage> packages);
        
        /// <summary>
        /// Validates the references of packages.
        /// </summary>
        System.Collections.Generic.ICollection<GalmeZo.Database.Package.DBPackageEntry> Validate(System.Collections.Generic.ICollection<GalmeZo.Database.Package.DBPackage> packages);
    }
}
