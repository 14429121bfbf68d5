namespace GalmeZo.SQLObjects.Common
{
	/// <summary>
	/// Kind of SQL module, taken from the folder the script lies in (StoredProcedures, Functions,
	/// Views, ViewIndexes, Triggers) or from the object type in the database. The names are those
	/// of the DIFFERENCE_GROUP_SQLOBJECT_* groups.
	/// </summary>
	public enum SQLObjectType
	{
		StoredProcedure = 0,
		Function = 1,
		View = 2,
		ViewIndex = 3,
		Trigger = 4
	}
}
