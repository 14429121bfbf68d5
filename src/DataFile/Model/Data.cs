/*
 * Represents one data file: its path, a type taken from that path, caption, template, package id,
 * and the sets and named parameters it contains. Each parameter name can be added once and its
 * value updated later, and sets are appended in order. Equality uses the file name alone, while
 * sorting uses type and then file name, both ignoring case.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GalmeZo.DataFile.Common;

namespace GalmeZo.DataFile.Model
{
	public class Data : IComparable<Data>, IEquatable<Data>
	{
		public string FileName { get; set;  }
		public string Type { get; set; }
		public string Caption { get; set; }
		public string Template { get; set; }
		public ICollection<Set> Sets => _sets.AsReadOnly();
		public ICollection<Parameter> Parameters => _parameters.AsReadOnly();
		public string PackageId { get; set; }

		/// <summary>
		/// Joins the parent folder name and the file name without its extension, e.g. a file
		/// Users.xml in folder Base gives Base/Users; an empty FileName gives Unknown.
		/// </summary>
		public string DataFileName
		{
			get
			{
				if (string.IsNullOrEmpty(FileName))
					return "Unknown";
				return Directory.GetParent(FileName).Name + "/" + Path.GetFileNameWithoutExtension(FileName);
			}
		}

		private readonly List<Set> _sets = new List<Set>();
		private readonly List<Parameter> _parameters = new List<Parameter>();

		public Data()
		{
		}
		public Data(string strFilename)
		{
			FileName = strFilename;
			Type = GetDataFileType(strFilename);
		}

		/// <summary>
		/// Names are compared with ordinal, case-sensitive equality, and adding an existing name
		/// throws.
		/// </summary>
		public Parameter AddParameter(string strName, string strValue)
		{
			if (_parameters.Exists(p => p.Name == strName))
				throw new ArgumentException("Parameter already added");
			var parameter = new Parameter(strName) { Value = strValue };
			_parameters.Add(parameter);
			return parameter;
		}
		/// <summary>
		/// Returns false, and adds nothing, when no parameter has that name.
		/// </summary>
		public bool SetParameter(string strName, string strValue)
		{
			Parameter parameter = _parameters.Find(p => p.Name == strName);
			if (parameter == null)
				return false;
			else
			{
				parameter.Value = strValue;
				return true;
			}
		}

		public Set AddSet(Table table, string strFilter, UpdateRule updateRule)
		{
			var set = new Set(this, table) { Filter = strFilter, UpdateRule = updateRule };
			_sets.Add(set);
			return set;
		}
		public void AddSet(Set set)
		{
			_sets.Add(set);
		}

		public bool Equals(Data other)
		{
			return string.Equals(FileName, other.FileName, StringComparison.InvariantCultureIgnoreCase);
		}

		public int CompareTo(Data other)
		{
			int diff = string.Compare(Type, other.Type, StringComparison.InvariantCultureIgnoreCase);
			if (diff == 0)
				return string.Compare(FileName, other.FileName, StringComparison.InvariantCultureIgnoreCase);
			else
				return diff;
		}

		public override string ToString()
		{
			return $"{Type}: {FileName}";
		}

		/// <summary>
		/// Each set marks its own missing records.
		/// </summary>
		public void MarkMissingRecordsAsDeleted()
		{
			foreach (var set in Sets)
			{
				set.MarkMissingRecordsAsDeleted();
			}
		}


		/// <summary>
		/// Takes the folder that directly follows the last "Data" plus separator in the path,
		/// matched ignoring case, e.g. Data, Master, X.xml in sequence gives Master. An empty path,
		/// no such folder, or no separator after it gives None.
		/// </summary>
		private static string GetDataFileType(string strFileName)
		{
			string strResult = "None";
			if (string.IsNullOrEmpty(strFileName))
				return strResult;
			const string DATA = "Data";
			string strDataStart = DATA + Path.DirectorySeparatorChar;
			int i = strFileName.LastIndexOf(strDataStart, StringComparison.InvariantCultureIgnoreCase);
			if (i >= 0)
			{
				string strDataPart = strFileName.Substring(i + strDataStart.Length);
				int j = strDataPart.IndexOf(Path.DirectorySeparatorChar);
				if (j >= 0)
					strResult = strDataPart.Substring(0, j);
			}
			return strResult;
		}
	}
}
