/*
 * Lists the differences between the installed packages and a database, as selected by a JSON
 * parameter object. ListDatabaseDifferences parses the parameters, or uses defaults with every
 * section enabled when none are given, and loads the installed dependencies without ignored
 * packages. It then runs the entity, SQL object and data analyzers that the parameters switch on,
 * gathers their results into one list and prints it. An optional wildcard package id must first
 * match at least one installed package and then filters the gathered differences.
 */
using GalmeZo.Common;
using GalmeZo.DataModel;
using GalmeZo.DataModel.Common;
using GalmeZo.Database.DatabaseDifference;
using GalmeZo.Dependency;
using GalmeZo.Dependency.Common;
using GalmeZo.Output.JSON;
using NuGet.Packaging;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;

namespace GalmeZo.Database
{
	public class DatabaseDifferenceManager
	{ 
		private Command Command { get; }

		private IOutput Output { get; }

		public DatabaseDifferenceManager(Command command, IOutput output)
		{
			if (command == null)
				throw new ArgumentNullException("command");

			if (output == null)
				throw new ArgumentNullException("output");

			Command = command;
			Output = output;
		}

		public void ListDatabaseDifferences(string strJSONContent)
		{
			if (string.IsNullOrEmpty(Command.ConnectionString))
				throw new Exception("No connection string defined.");

			var jsonInput = GetJSONDatabaseDifferenceParam(strJSONContent);
			// Blank prefixes are dropped so that the analyzers only see real prefixes.
			if (jsonInput.IgnorePrefixes != null)
				jsonInput.IgnorePrefixes = jsonInput.IgnorePrefixes.Where(p => !string.IsNullOrWhiteSpace(p)).ToArray();

			ICollection<JSONDatabaseDifference> differences = new Collection<JSONDatabaseDifference>();

			var dependencyManager = new DependencyManager(Command, Output);
			var dependencies = dependencyManager.GetInstalledDependenciesWithoutIgnoredPackages();
			if (!dependencies.Any())
				throw new Exception("No packages found.");

			if (!string.IsNullOrEmpty(jsonInput.PackageId))
			{
				// Fails early when the wildcard pattern matches no installed package id, compared
				// case-insensitively.
				if (!dependencies.Any(d => Regex.IsMatch(d.Id, SearchPattern.WildcardToRegex(jsonInput.PackageId), RegexOptions.IgnoreCase)))
					throw new Exception(string.Format("No packages found with Id like '{0}'.", jsonInput.PackageId));
			}

			// A flag left out of the JSON does not equal true, so that analyzer is skipped.
			if (jsonInput.Entities == true)
			{
				IModelRepository modelRepository = new DataModelRepository(Command, dependencies);

				var entitiyDifferenceAnalyzer = new EntityDifferenceAnalyzer(Command, modelRepository);
				differences.AddRange(entitiyDifferenceAnalyzer.GetEntityDifferences(jsonInput, dependencies));
			}

			if (jsonInput.SQLObjects == true)
			{
				var sqlObjectDifferenceAnalyzer = new SQLObjectDifferenceAnalyzer(Command, Output);
				differences.AddRange(sqlObjectDifferenceAnalyzer.GetSQLObjectDifferences(jsonInput, dependencies));
			}

			if (jsonInput.Data == true)
			{
				var dataDifferenceAnalyzer = new DataDifferenceAnalyzer(Command, Output);
				differences.AddRange(dataDifferenceAnalyzer.GetDataDifferences(jsonInput, dependencies));
			}

			// When a pattern is given, differences without a package id are dropped along with
			// those whose id does not match.
			if (!string.IsNullOrEmpty(jsonInput.PackageId))
				differences = differences.Where(d => !string.IsNullOrEmpty(d.PackageId) &&
					Regex.IsMatch(d.PackageId, SearchPattern.WildcardToRegex(jsonInput.PackageId), RegexOptions.IgnoreCase)).ToList();

			Output.Print(differences);
		}

		/// <summary>
		/// Null or empty input gives defaults with every section enabled, leaving PackageId and
		/// IgnorePrefixes unset. A parse failure is rethrown with its reason and the raw input,
		/// keeping the original exception as the inner one.
		/// </summary>
		private static JSONDatabaseDifferenceParam GetJSONDatabaseDifferenceParam(string strJSONContent)
		{
			if (!string.IsNullOrEmpty(strJSONContent))
			{
				try
				{
					using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(strJSONContent)))
					{
						var serializer = new DataContractJsonSerializer(typeof(JSONDatabaseDifferenceParam));
						return (JSONDatabaseDifferenceParam)serializer.ReadObject(ms);
					}
				}
				catch (Exception ex)
				{
					throw new Exception(string.Format("Parsing JSON failed. Reason: {0}, JSON-Input: {1}", ex.Message, strJSONContent), ex);
				}
			}			

			return new JSONDatabaseDifferenceParam
			{
				Data = true,
				Difference = true,
				Entities = true,
				MissingInDatabase = true,
				OnlyInDatabase = true,
				SQLObjects = true
			};
		}
	}
}
