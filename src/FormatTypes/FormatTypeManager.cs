/*
 * Loads the GalmeZo.Common assembly and every other "*.Common*.dll" from the web directory's bin
 * folder. Reflection over those assemblies builds FormatConverter and FormatType descriptors,
 * which can then be printed through IOutput. LoadTypes and LoadFormatConverters each hook a
 * temporary assembly resolver and call Configure, which loads the assemblies once. They then
 * reflect and cache the result, so later calls return the same collections. The reflected base
 * types are found by name in the loaded common assembly, so they can only be read after Configure.
 * Each format type also gets its SQL type from SQLDataTypeMapper and its ADE type pair from
 * DatentypEvaluator.
 */
using GalmeZo.Common;
using GalmeZo.FormatTypes.ADE;
using GalmeZo.FormatTypes.Common;
using GalmeZo.FormatTypes.Database;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reflection;

namespace GalmeZo.FormatTypes
{
	public class FormatTypeManager
	{
		/// <summary>
		/// Static, so the names the resolver has already tried are shared by all instances for the
		/// whole process; a repeated request for such a name returns null.
		/// </summary>
		static readonly List<string> CheckedAssemblies = new List<string> { };
		#region Fields
		private Type _typeFormatConverter;
		private Type _typeStdFormatTypeBase;
		private Type _typeComplexStorageType;
		private Type _typeRedefinedFormatTypeAttribute;
		/// <summary>
		/// Keyed by simple assembly name: GalmeZo.Common by its assembly name, the others by file
		/// name without extension.
		/// </summary>
		private readonly Dictionary<string, Assembly> _dictionaryCommons = new Dictionary<string, Assembly>();
		#endregion

		/// <summary>
		/// Only stores the dependencies; no assembly is loaded until a Load method runs.
		/// </summary>
		public FormatTypeManager(Command command, IOutput output)
		{
			if (command == null)
			{
				throw new ArgumentNullException("command");
			}
			if (output == null)
			{
				throw new ArgumentNullException("output");
			}
			Command = command;
			Output = output;
		}

		#region Properties
		#region Loaded Types
		/// <summary>
		/// Both stay null until a load finishes, which is how the Load methods tell whether to
		/// reflect again.
		/// </summary>
		public ICollection<FormatConverter> FormatConverters { get; private set; }
		public ICollection<FormatType> FormatTypes { get; private set; }
		#endregion

		#region Typeinfo cache
		private Type FormatConverter
		{
			get
			{
				// Looked up by name in the loaded GalmeZo.Common assembly, so Configure must have
				// run before any of these cached types is read.
				return _typeFormatConverter ??
				       (_typeFormatConverter = GalmeZoCommon.GetType("GalmeZo.Common.FormatConverter"));
			}
		}

		private Type StdFormatTypeBase
		{
			get
			{
				return _typeStdFormatTypeBase ??
				       (_typeStdFormatTypeBase = GalmeZoCommon.GetType("GalmeZo.Common.StdFormatTypeBase"));
			}
		}

		private Type ComplexStorageType
		{
			get
			{
				return _typeComplexStorageType ??
				       (_typeComplexStorageType = GalmeZoCommon.GetType("GalmeZo.Common.ComplexStorageType"));
			}
		}

		/// <summary>
		/// A not public custom attribute in the GalmeZo.Common library. Do not use it directly, because this would add a dependency to the ADE web project!
		/// </summary>
		private Type RedefinedFormatTypeAttribute
		{
			get
			{
				return _typeRedefinedFormatTypeAttribute ??
					(_typeRedefinedFormatTypeAttribute = GalmeZoCommon.GetType("GalmeZo.Common.RedefinedFormatTypeAttribute"));
			}
		}
		#endregion

		private Assembly GalmeZoCommon { get; set; }
		/// <summary>
		/// Non-null only after Configure has finished, and used as its "already done" flag.
		/// </summary>
		private Assembly[] AllCommons { get; set; }
		#endregion

		#region Private
		private string WorkingDirectory
		{
			// Assemblies are loaded from and resolved against <WebDirectory>/bin.
			get { return Path.Combine(Command.WebDirectory, "bin"); }
		}
		private Command Command { get; }

		private IOutput Output { get; }
		#endregion

		public ICollection<FormatConverter> LoadFormatConverters()
		{
			if (FormatConverters != null)
			{
				return FormatConverters;
			}

			// The resolver is attached only while loading and removed in finally, even when
			// Configure or reflection throws. A failed call leaves FormatConverters null, so the
			// next call tries again.
			AppDomain.CurrentDomain.AssemblyResolve += AssemblyResolve;
			try
			{
				// load assemblies
				Configure();

				FormatConverters = ReflectFormatConverters();

				return FormatConverters;
			}
			finally
			{
				AppDomain.CurrentDomain.AssemblyResolve -= AssemblyResolve;
			}
		}

		public ICollection<FormatType> LoadTypes()
		{
			if (FormatTypes != null)
			{
				return FormatTypes;
			}

			AppDomain.CurrentDomain.AssemblyResolve += AssemblyResolve;
			try
			{
				// load assemblies
				Configure();

				ICollection<FormatType> formatTypes = ReflectFormatTypes();
				// The SQL type is set before the ADE pair, and Item1 and Item2 of the returned
				// tuple go to ADEDatentyp and ADESQLTyp.
				DatentypEvaluator t = new DatentypEvaluator();
				foreach(FormatType formatType in formatTypes)
				{
					formatType.SQLType = SQLDataTypeMapper.ResolveSQLType(formatType);
					// set ADE type
					Tuple<string,string> values = t.GetDatentyp(formatType, formatType.MaxLength);
					formatType.ADEDatentyp = values.Item1;
					formatType.ADESQLTyp = values.Item2;
				}
				// Assigned only after every type is enriched, so an exception inside the loop
				// leaves the cache empty.
				FormatTypes = formatTypes;

				return formatTypes;
			}
			finally
			{
				AppDomain.CurrentDomain.AssemblyResolve -= AssemblyResolve;
			}
		}

		public void ListFormatConverters()
		{
			Output.Print(LoadFormatConverters());
		}

		public void ListFormatTypes()
		{
			// The sort applies to the printed copy only; the cached collection keeps reflection
			// order.
			Output.Print(LoadTypes().OrderBy(t => t.DisplayName).ToList());
		}

		public void ListADETypes()
		{
			DatentypEvaluator t = new DatentypEvaluator();
			// Needs no assembly loading.
			Output.Print(t.ADEDatentypen.ToArray());
		}

		private void Configure()
		{
			// AllCommons is assigned last, so a failed attempt leaves it null and the next call
			// tries again, although GalmeZo.Common is already in the dictionary by then and adding
			// it again throws.
			if (AllCommons != null)
			{
				return;
			}
			try
			{
				// load assemblies
				if (!File.Exists(GalmeZoCommonAssembly))
				{
					throw new FileNotFoundException("File '" + GalmeZoCommonAssembly + "' not found.");
				}
				GalmeZoCommon = Assembly.LoadFrom(GalmeZoCommonAssembly);
				// GalmeZo.Common is registered first so the scan of all common files skips it by
				// name.
				_dictionaryCommons.Add(GalmeZoCommon.GetName().Name, GalmeZoCommon);

				LoadAllAssemblies();
				Dictionary<string, Assembly>.ValueCollection values = _dictionaryCommons.Values;
				// The array is a snapshot of the dictionary values at this point.
				AllCommons = new Assembly[values.Count];
				values.CopyTo(AllCommons, 0);
			}
			catch (Exception ex)
			{
				throw new TypeLoadException("Loading format types failed. Reason: " + ex.Message, ex);
			}
		}

		/// <summary>
		/// Azure.Storage.Common.dll matches the "*.Common*.dll" pattern, so it is removed by exact
		/// file name after the directory scan.
		/// </summary>
		private static readonly HashSet<string> EXCLUDED_ASSEMBLY_FILES = new HashSet<string> {
			@"Azure.Storage.Common.dll"
	    };

		/// <summary>
		/// A file that fails to load is only reported as a warning and left out of the dictionary,
		/// so its types are never reflected while the other files still load.
		/// </summary>
		private void LoadAllAssemblies()
		{
			foreach (string file in CommonAssemblyFiles)
			{
				string name = Path.GetFileNameWithoutExtension(file);
				// GalmeZo.Common.dll also matches the pattern and is skipped here because
				// Configure registered it first.
				if (!string.IsNullOrEmpty(name) && !_dictionaryCommons.ContainsKey(name))
				{
					try
					{
						Assembly a = Assembly.LoadFrom(file);
						_dictionaryCommons.Add(name, a);
					}
					catch (Exception e)
					{
						/*
						 * We do not log to file, as a ADE webapp might run in cloud, and can be redeployed anytime.
						 * If a log file should be mandatory, then it must be written to an directory outside this wepapp directory.
						 */
#pragma warning disable CA1416 // This call site is reachable on all platforms. 'Console.Out' is unsupported on: 'ios', 'maccatalyst', 'tvos'
						Output.Print(OutputLevel.Warning, "Assembly '" + name + "' could not be loaded: " + e.Message);
#pragma warning restore CA1416 // This call site is reachable on all platforms. 'Console.Out' is unsupported on: 'ios', 'maccatalyst', 'tvos'
					}
				}
			}
		}

		private string GalmeZoCommonAssembly
		{
			get { return Path.Combine(WorkingDirectory, "GalmeZo.Common.dll"); }
		}
		private string[] CommonAssemblyFiles
		{
			get
			{
				return Directory.GetFiles(WorkingDirectory, "*.Common*.dll")
						.Where(f => !EXCLUDED_ASSEMBLY_FILES.Contains(Path.GetFileName(f)))
						.ToArray();
			}
		}

		/// <summary>
		/// Tries, in order: skip names already tried, then bin/&lt;name&gt;.dll, then an assembly
		/// already loaded with the same simple name, whatever its version, and finally
		/// Assembly.Load with the full name. Returning null lets the runtime fail that load in its
		/// usual way.
		/// </summary>
		private Assembly AssemblyResolve(object sender, ResolveEventArgs args)
		{
			try
			{
				AssemblyName name = new AssemblyName(args.Name);
				if (CheckedAssemblies.Contains(name.Name))
				{
					return null;
				}
				// Recorded before any attempt, so a nested resolve of the same name during
				// Assembly.Load returns null instead of recursing.
				CheckedAssemblies.Add(name.Name);

				string packageFileName = Path.Combine(WorkingDirectory, name.Name + ".dll");
				if (File.Exists(packageFileName))
				{
					return Assembly.LoadFrom(packageFileName);
				}

				Assembly loadedAssembly = AppDomain.CurrentDomain.GetAssemblies()
											.FirstOrDefault(a => a.GetName().Name == name.Name);
				if (loadedAssembly != null)
				{
					return loadedAssembly;
				}

				return Assembly.Load(args.Name);
			}
			catch (Exception e)
			{
				// Any failure is rethrown with the requested name prepended.
				throw new Exception("Resolving assembly '" + args.Name + " failed: " + e.Message, e);
			}
		}

		/// <summary>
		/// Accepts the FormatConverter type itself as well as its subclasses. Entries are
		/// deduplicated by full class name across assemblies, so the first assembly in AllCommons
		/// wins. A ReflectionTypeLoadException aborts the whole scan, with the distinct loader
		/// messages joined by CRLF.
		/// </summary>
		private ICollection<FormatConverter> ReflectFormatConverters()
		{
			List<FormatConverter> items = new List<FormatConverter>();
			foreach (Assembly a in AllCommons)
			{
				try
				{
					foreach (FormatConverter type in a.GetTypes()
							.Where(t => t.IsSubclassOf(FormatConverter) || t == FormatConverter)
							.Select(t => new { t, formatType = ReflectFormatConverter(t) })
							.Where(item => item.formatType != null)
							.Select(item => item.formatType))
					{
						if (items.FirstOrDefault(c => c.ClassName == type.ClassName) == null)
						{
							items.Add(type);
						}
					}
				}
				catch (ReflectionTypeLoadException ex)
				{
					string errorMessages = ex.LoaderExceptions.Select(x => x.Message).Distinct()
					.Aggregate(string.Empty, (current, strInfo) => current + strInfo + "\r\n");

					throw new Exception(string.Format("Reflecting assembly '{0}' failed. Reason: {1}", a, errorMessages), ex);
				}
			}
			return items;
		}

		private FormatConverter ReflectFormatConverter(Type t)
		{
			if (t == null)
			{
				throw new ArgumentNullException("t");
			}

			string packageId = GetPackageId(t);
			// E.g. a type Foo in namespace A.B.C gets DisplayName "Foo (A.C)".
			FormatConverter convertType = new FormatConverter
			{
				ClassName = t.FullName,
				DisplayName = t.Name + " (" + packageId + ")",
				ShortName = t.Name,
			};
			return convertType;
		}

		/// <summary>
		/// IsSubclassOf excludes StdFormatTypeBase itself. Unlike converters, format types are not
		/// deduplicated, so a class name found in two assemblies appears twice.
		/// </summary>
		private ICollection<FormatType> ReflectFormatTypes()
		{
			List<FormatType> items = new List<FormatType>();
			foreach (Assembly a in AllCommons)
			{
				try
				{
					items.AddRange(
						a.GetTypes()
							.Where(t => t.IsSubclassOf(StdFormatTypeBase))
							.Select(t => new { t, formatType = ReflectFormatType(t) })
							.Where(item => item.formatType != null)
							.Select(item => item.formatType));
				}
				catch (ReflectionTypeLoadException ex)
				{
					string errorMessages = ex.LoaderExceptions.Select(x => x.Message).Distinct()
					.Aggregate(string.Empty, (current, strInfo) => current + strInfo + "\r\n");

					throw new Exception(string.Format("Reflecting assembly '{0}' failed. Reason: {1}", a, errorMessages), ex);
				}
			}
			return items;
		}

		private FormatType ReflectFormatType(Type t)
		{
			// Only attributes declared on the type itself count, because inherit is false.
			if (t.GetCustomAttributes(RedefinedFormatTypeAttribute, false).Length > 0)
			{
				// do not return a redefined format type
				return null;
			}

			FormatTypeHelper helper = FormatTypeHelper.GetInstance(t);

			string packageId = GetPackageId(t);
			FormatType type = new FormatType {
				WrappedType = helper.WrappedType,
				ClassName = t.FullName,
				DisplayName = t.Name + " (" + packageId + ")",
				ShortName = t.Name,
				StdFormatType = helper.StdFormatType,
				StorageType = helper.StorageType,
				Nullable = helper.Nullable,
				DisplayFormat = helper.DisplayFormat,
				EditFormat = helper.EditFormat,
				SortFormat = helper.SortFormat,
				MinLength = helper.MinLength,
				MaxLength = helper.MaxLength,
				Scale = helper.Scale,
				Precision = helper.Precision,
				SignificantZero = helper.SignificantZero,
				ControlType = helper.ControlType,
				CellWidth = helper.CellWidth,
				CellHeight = helper.CellHeight,
				EditWidth = helper.EditWidth,
				EditHeight = helper.EditHeight,
				MinCellWidth = helper.MinCellWidth,
				MaxCellWidth = helper.MaxCellWidth,
				MaxEditMode = helper.MaxEditMode,
				Alignment = helper.Alignment,
				ListDataSource = helper.ListDataSource,
				ListValueMember = helper.ListValueMember,
				ListDisplayMember = helper.ListDisplayMember,
				Converter = helper.ConverterType.FullName,
				ShortCaption = helper.ShortCaption,
				Caption = helper.Caption,
				Description = helper.Description,
				AutoPostBack = helper.AutoPostBack,
			};

			object value = helper.DefaultValue;
			if (value != null)
			{
				type.DefaultValue = value;
			}
			value = helper.MinValueInclusive;
			if (value != null)
			{
				type.MinValueInclusive = value;
			}
			value = helper.MaxValueInclusive;
			if (value != null)
			{
				type.MaxValueInclusive = value;
			}
			// A null StorageType yields false, and the storage type must strictly derive from
			// ComplexStorageType.
			type.ComplexStorageType = type.StorageType != null && type.StorageType.IsSubclassOf(ComplexStorageType);
			return type;
		}

		/// <summary>
		/// Shortens the namespace: "A.B.C" gives "A.C" and "A.B" gives "A". One token, or four or
		/// more, are kept unchanged. A type with no namespace returns null, which makes the display
		/// name "Foo ()".
		/// </summary>
		private static string GetPackageId(Type t)
		{
			string packageId = t.Namespace;
			if (packageId != null)
			{
				string[] tokens = packageId.Split('.');
				if (tokens.Length == 3)
				{
					packageId = string.Join(".", tokens[0], tokens[2]);
				}
				else if (tokens.Length == 2)
				{
					packageId = tokens[0];
				}
			}
			return packageId;
		}
	}
}
