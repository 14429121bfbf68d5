/*
 * Models one individualised file and its standard counterpart. The full constructor classifies a
 * path by where it sits under the indiv database directory, derives a name for that type, and,
 * unless standard checks are ignored, searches for an existing standard file. The status
 * properties work off a sidecar ".hash" file beside the indiv file and compare hash values with
 * SequenceEqual. Every read of these properties queries the file system again, so results can
 * change between calls.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using GalmeZo.Common;
using GalmeZo.Dependency.Common;
using GalmeZo.SQLObjects;
using GalmeZo.SQLObjects.Model;
using GalmeZo.DataFile.Model;

namespace GalmeZo.Indiv.Common
{
	public class Individualisation
	{
		private const string UNKNOWN_NAME = "Unknown";
		private const string UNKNOWN_INDIV_PACKAGE_ID = "Unknown";

		public string Name { get; set; }
		public string Type { get; set; }
		public string PackageId { get; set; }
		/// <summary>
		/// Always the exact negation of Accepted: true when the sidecar hash path is empty or its
		/// file does not exist.
		/// </summary>
		public bool NotAccepted
		{
			get { return (string.IsNullOrEmpty(HashFile) || (File.Exists(this.HashFile) == false)); }
		}
		public bool Accepted
		{
			get { return (!string.IsNullOrEmpty(HashFile) && File.Exists(this.HashFile)); }
		}
		/// <summary>
		/// False when not accepted or when no existing standard file is known. Otherwise true when
		/// the hash from HashFile.ReadHashFile for this instance differs from the standard file's
		/// current hash.
		/// </summary>
		public bool ChangedStandard
		{
			get
			{
				if (this.NotAccepted == true || string.IsNullOrEmpty(this.StandardFile) || File.Exists(this.StandardFile) == false)
				{
					return false;
				}

				return
					!GalmeZo.Indiv.Common.HashFile.ReadHashFile(this).SequenceEqual(GalmeZo.Indiv.Common.HashFile.GetHashValue(this.StandardFile))
					;
			}
		}
		/// <summary>
		/// True only when checks are not ignored and no existing standard file is known. An
		/// instance built with bIgnoreCheckStandard has a null StandardFile, and this flag keeps it
		/// from being reported as lacking a standard.
		/// </summary>
		public bool WithoutStandard
		{
			get { return (IgnoreCheckStandard == false && (string.IsNullOrEmpty(StandardFile) || File.Exists(this.StandardFile) == false)); }
		}
		/// <summary>
		/// Compares the indiv file's current content hash with the standard file's hash. Unlike
		/// ChangedStandard, acceptance plays no part.
		/// </summary>
		public bool Identical
		{
			get
			{
				if (string.IsNullOrEmpty(StandardFile) || File.Exists(this.StandardFile) == false)
				{
					return false;
				}

				return
					GalmeZo.Indiv.Common.HashFile.GetHashValue(IndivFile).SequenceEqual(GalmeZo.Indiv.Common.HashFile.GetHashValue(this.StandardFile))
					;
			}
		}
		public string IndivFile { get; }
		public string StandardFile { get; set; }
		/// <summary>
		/// Derived on each read rather than stored, e.g. "a.sql" gives "a.sql.hash". A
		/// whitespace-only IndivFile passes the constructor check but makes this getter throw.
		/// </summary>
		public string HashFile
		{
			get { return GetHashFileName(IndivFile); }
		}
		private bool IgnoreCheckStandard { get; }

		/// <summary>
		/// Keeps standard checks enabled and leaves Name, Type, PackageId and StandardFile null.
		/// </summary>
		public Individualisation(string strIndivFile)
			: this(strIndivFile, false)
		{
		}
		private Individualisation(string strIndivFile, bool bIgnoreCheckStandard)
		{
			if (string.IsNullOrEmpty(strIndivFile))
			{
				throw new ArgumentNullException(nameof(strIndivFile));
			}

			IndivFile = strIndivFile;
			this.IgnoreCheckStandard = bIgnoreCheckStandard;
		}
		public Individualisation(Command command, string strPackageId, string strPath, SQLObjectRepository sqlObjectRepository, IList<PackageEntry> dependencies, bool bIgnoreCheckStandard)
		{
			string strType = GetIndivType(command, strPackageId, strPath);
			string strName = GetIndivName(command, strPath, strType, sqlObjectRepository);
			// Paths that do not contain the web directory anywhere, compared case-insensitively,
			// are treated as relative and joined to it. Other paths are kept as given.
			string strFile = strPath.IndexOf(command.WebDirectory, StringComparison.InvariantCultureIgnoreCase) < 0 ? Path.Combine(command.WebDirectory, strPath) : strPath;

			IndivFile = strFile;
			this.IgnoreCheckStandard = bIgnoreCheckStandard;
			PackageId = strPackageId;
			Type = strType;
			Name = strName;
			StandardFile = (bIgnoreCheckStandard == true) ? null : GetStandardFile(command, strPackageId, strType, strName, strPath, sqlObjectRepository, dependencies);
		}

		public static string GetHashFileName(string strFileName)
		{
			if(string.IsNullOrWhiteSpace(strFileName) == true)
			{
				throw new ArgumentNullException("strFileName");
			}
			return strFileName + ".hash";
		}
		/// <summary>
		/// Finds the platform-specific "Indiv/Database" segment (case-sensitive) and returns the
		/// next path segment. For example, "x/Indiv/Database/P1/SQL/a.sql" yields "P1". On failure
		/// the out value stays "Unknown".
		/// </summary>
		public static bool TryParseIndivPackageId(string strIndivFile, out string strIndivPackageId)
		{
			strIndivPackageId = UNKNOWN_INDIV_PACKAGE_ID;
			
			if(string.IsNullOrEmpty(strIndivFile) == true)
			{
				return false;
			}

			string strIndivDir = Path.Combine("Indiv", "Database");
			int iIndivDirPos = strIndivFile.IndexOf(strIndivDir);
			if(iIndivDirPos >= 0)
			{
				string strIndiv = strIndivFile.Substring(iIndivDirPos + strIndivDir.Length + 1);
				strIndivPackageId = strIndiv.Substring(0, strIndiv.IndexOf(Path.DirectorySeparatorChar));
				return (string.IsNullOrEmpty(strIndivPackageId) == false);
			}
			return false;
		}

		/// <summary>
		/// Order matters. An empty path returns Unknown before command is checked for null. Paths
		/// outside the indiv database directory are "File". Inside it, the subfolder of the package
		/// decides the type.
		/// </summary>
		private string GetIndivType(Command command, string strPackageId, string strPath)
		{
			if(string.IsNullOrEmpty(strPath))
			{
				return UNKNOWN_NAME;
			}
			if (command == null)
			{
				throw new ArgumentNullException(nameof(command));
			}

			if (strPath.StartsWith(command.IndivDatabaseDirectory, StringComparison.InvariantCultureIgnoreCase) == false)
			{
				return "File";
			}
			if(string.IsNullOrEmpty(strPackageId) == true)
			{
				return UNKNOWN_NAME;
			}

			// For example, with package "P1", "<IndivDatabaseDirectory>/P1/Data/Base/t.xml" gives
			// "Data" and ".../P1/Data/Model/..." gives "Entity".
			if (strPath.StartsWith(Path.Combine(command.IndivDatabaseDirectory, strPackageId, "Data", "Base"), StringComparison.InvariantCultureIgnoreCase) == true)
			{
				return "Data";
			}
			if (strPath.StartsWith(Path.Combine(command.IndivDatabaseDirectory, strPackageId, "Data", "Model"), StringComparison.InvariantCultureIgnoreCase) == true)
			{
				return "Entity";
			}
			if (strPath.StartsWith(Path.Combine(command.IndivDatabaseDirectory, strPackageId, "SQL"), StringComparison.InvariantCultureIgnoreCase) == true)
			{
				return "SQLObject";
			}
			return UNKNOWN_NAME;
		}
		/// <summary>
		/// Defaults to the file name without its extension. Data, SQLObject and File types replace
		/// it with a type-specific name. Entity and Unknown keep the default.
		/// </summary>
		private string GetIndivName(Command command, string strPath, string strType, SQLObjectRepository sqlObjectRepository)
		{
			if(string.IsNullOrEmpty(strPath))
			{
				return UNKNOWN_NAME;
			}

			string strName = Path.GetFileNameWithoutExtension(strPath);
			if(strType == "Data")
			{
				Data data = new Data(strPath);
				strName = data.DataFileName;
			}
			if(strType == "SQLObject")
			{
				if(sqlObjectRepository == null)
				{
					throw new ArgumentNullException(nameof(sqlObjectRepository));
				}

				SQLObject sqlObject = sqlObjectRepository.GetSQLObjectByFile(strPath);
				if(sqlObject != null)
				{
					strName = sqlObject.Name;
				}
			}
			if(strType == "File")
			{
				if (command == null)
				{
					throw new ArgumentNullException(nameof(command));
				}

				// The +1 skips the separator after the trimmed web directory. For example, web
				// directory "web/" and path "web/css/a.css" give "css/a.css".
				strName = strPath.IndexOf(command.WebDirectory, StringComparison.InvariantCultureIgnoreCase) >= 0 ? strPath.Substring(command.WebDirectory.TrimEnd(Path.DirectorySeparatorChar).Length + 1) : strPath;
			}
			return strName;
		}
		/// <summary>
		/// Returns null unless a candidate is found. Entity and Unknown types never get a standard
		/// file.
		/// </summary>
		private string GetStandardFile(Command command, string strPackageId, string strType, string strName, string strPath, SQLObjectRepository sqlObjectRepository, IList<PackageEntry> dependencies)
		{
			string strStandardFile = null;

			if(strType == "Data")
			{
				// A Data path names its standard package after a "Data/Base/_" marker. For
				// example, "P1/Data/Base/_Std/Tables/t.xml" gives package "Std" and file part
				// "Tables/t.xml".
				string str = strPath.Substring(command.IndivDatabaseDirectory.Length + 1);
				string strIndivPath = Path.Combine("Data", "Base", "_");
				int iIndivPos = str.IndexOf(strIndivPath);
				if(iIndivPos >= 0)
				{
					str = str.Substring(iIndivPos + strIndivPath.Length);
					string strStandardPackageId = str.Substring(0, str.IndexOf(Path.DirectorySeparatorChar));
					string strStandardFilePart = str.Substring(str.IndexOf(Path.DirectorySeparatorChar) + 1);
					// The dependency is matched by Id case-insensitively. Its database directories
					// are tried in order and the first existing file wins. If none exists, the
					// candidate ends up null.
					PackageEntry packageEntry = (dependencies == null) ? null : dependencies.FirstOrDefault(p => p.Id.Equals(strStandardPackageId, StringComparison.InvariantCultureIgnoreCase));
					string strCandidateFile = null;
					if (packageEntry != null)
					{
						foreach (string strStandardDatabaseDirectory in packageEntry.GetDatabaseDirectories(command))
						{
							strCandidateFile = Path.Combine(strStandardDatabaseDirectory, "Data", "Base", strStandardFilePart);
							if (File.Exists(strCandidateFile))
							{
								break;
							}
							strCandidateFile = null;
						}
					}
					else
					{
						// With no matching dependency, the code falls back to
						// DatabaseDirectory/<package>/Data/Base.
						strCandidateFile = Path.Combine(command.DatabaseDirectory, strStandardPackageId, "Data", "Base", strStandardFilePart);
						strCandidateFile = (File.Exists(strCandidateFile) == true) ? strCandidateFile : null;
					}

					if (string.IsNullOrEmpty(strCandidateFile) == false)
					{
						strStandardFile = strCandidateFile;
					}
				}
			}
			if(strType == "SQLObject")
			{
				if (sqlObjectRepository == null)
				{
					throw new ArgumentNullException(nameof(sqlObjectRepository));
				}

				// Looks up the standard object by the name GetIndivName produced. The returned
				// path is not checked for existence here, but the status properties check
				// File.Exists before using it.
				SQLObject sqlObject = sqlObjectRepository.GetStandardSQLObjectByName(strName);
				if(sqlObject != null)
				{
					strStandardFile = sqlObject.File;
				}
			}
			if(strType == "File")
			{
				// Strips the indiv directory and a leading package segment, then maps the
				// remainder under the web directory. For example, "indiv/P1/css/a.css" with
				// package "P1" becomes "<WebDirectory>/css/a.css".
				string str = strPath.IndexOf(command.IndivDirectory, StringComparison.OrdinalIgnoreCase) >= 0 ? strPath.Substring(command.IndivDirectory.Length + 1) : strPath;
				str = str.StartsWith(strPackageId + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ? str.Substring(strPackageId.Length + 1) : str;
				string strFile = Path.Combine(command.WebDirectory, str);
				if(File.Exists(strFile))
				{
					strStandardFile = strFile;
				}
			}
			return strStandardFile;
		}
	}
}
