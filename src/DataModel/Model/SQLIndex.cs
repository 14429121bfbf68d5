/*
 * SQL-side settings of an index; Index.PhysName uses Name only when Exists is true and Name is
 * non-empty.
 */
using System;
using GalmeZo.DataModel.Common;

namespace GalmeZo.DataModel.Model
{
	/********************/
	/*  Model.SQLIndex	*/
	/********************/
	public class SQLIndex
	{
		public string Name { get; set; }
		public bool IsClustered { get; set; }
		public int? FillFactor { get; set; }
		public string Filter { get; set; }
		public string FullTextKeyIndex { get; set; }
		public bool Exists { get; set; }
		public Index Index { get; set; }
	}
}
