/*
 * TM-side record of an index, holding only whether it exists and its owner.
 */
using System;
using GalmeZo.DataModel.Common;

namespace GalmeZo.DataModel.Model
{
	/*******************/
	/*  Model.TMIndex  */
	/*******************/
	public class TMIndex
	{
		public bool Exists { get; set; }
		public Index Index { get; set; }
	}
}
