/*
 * Display, editing, list and sorting settings of a field on the TM side, with most numeric, enum
 * and flag values nullable so that null can stand for a value that is not set.
 */
using System;
using GalmeZo.DataModel.Common;

namespace GalmeZo.DataModel.Model
{
	/*******************/
	/*  Model.TMField  */
	/*******************/
	public class TMField
	{
		public string DisplayFormat { get; set; }
		public string EditFormat { get; set; }
		public string SortFormat { get; set; }
		public ControlType? ControlType { get; set; }
		/// <summary>
		/// Cell and edit sizes are separate nullable values; nothing here keeps CellWidth between
		/// MinCellWidth and MaxCellWidth.
		/// </summary>
		public int? CellWidth { get; set; }
		public int? CellHeight { get; set; }
		public int? EditWidth { get; set; }
		public int? EditHeight { get; set; }
		public int? MinCellWidth { get; set; }
		public int? MaxCellWidth { get; set; }
		public MaxEditMode? MaxEditMode { get; set; }
		public Alignment? Alignment { get; set; }
		public string ListDataSource { get; set; }
		public string ListValueMember { get; set; }
		public string ListDisplayMember { get; set; }
		public bool? SuppressFill { get; set; }
		public string Converter { get; set; }
		public bool? AutoPostBack { get; set; }
		public string Expression { get; set; }
		public int? SortNr { get; set; }
		public string SortDirection { get; set; }
		public bool Exists { get; set; }
		public Field Field { get; set; }

		/// <summary>
		/// Copies every setting and Exists but leaves Field null, so the copy is not attached to
		/// any field until Field is set again.
		/// </summary>
		public TMField Clone()
		{
			return new TMField()
			{
				DisplayFormat = this.DisplayFormat,
				EditFormat = this.EditFormat,
				SortFormat = this.SortFormat,
				ListDataSource = this.ListDataSource,
				ListValueMember = this.ListValueMember,
				ListDisplayMember = this.ListDisplayMember,
				Converter = this.Converter,
				Expression = this.Expression,
				SortDirection = this.SortDirection,
				SuppressFill = this.SuppressFill,
				AutoPostBack = this.AutoPostBack,
				ControlType = this.ControlType,
				MaxEditMode = this.MaxEditMode,
				Alignment = this.Alignment,
				CellWidth = this.CellWidth,
				CellHeight = this.CellHeight,
				EditWidth = this.EditWidth,
				EditHeight = this.EditHeight,
				MinCellWidth = this.MinCellWidth,
				MaxCellWidth = this.MaxCellWidth,
				SortNr = this.SortNr,
				Exists = this.Exists
			};
		}
	}
}
