using System;
using System.Collections.Generic;
using System.Linq;
using GalmeZo.DataFile.Common;
using GalmeZo.DataFile.Constraints;

namespace GalmeZo.DataFile.Model
{
  public class Set
  {
    private const string SCHEMA_PLACEHOLDER = "$schema";

    public Data Data { get; }
    public string Name { get; }

    public string Filter { get; set;}
    public Table Table { get; }
    public bool UpdateCrtUpd { get; set; }
    public bool UpdateHistory { get; set; }

    /// <summary>
    /// If two files have the same primary key, this rule decides whether to resolve the conflict in favour of the new one (<see cref="UpdateRule.Overwrite"/>) 
    /// or by keeping the current data (<see cref="UpdateRule.KeepChanges"/>)
    /// </summary>
    private GalmeZo.DataFile.Common.UpdateRule _updateRule;
    public GalmeZo.DataFile.Common.UpdateRule UpdateRule
    {
      get { return _updateRule; }
      set
      {
        // The value is stored first so that the table sees the new rule when it recomputes the
        // new-version column values.
        _updateRule = value;
        // update columns
        this.Table.ColumnValueChanged(RecordVersion.New);
      }
    }

    public System.Collections.ObjectModel.ReadOnlyCollection<Record> Records
    {
      get { return _records.AsReadOnly(); }
    }


    public string SetName
    {
      get
      {
        // Identifies the set by name, filter and evaluated parameters, e.g. "T:x=@p:@p=5";
        // AbstractSetName puts parameter names in place of the values.
        return string.Join(":", Name, Filter, string.Join(",", (Data?.Parameters?.Select(p => p.Name + "=" + p.GetEvaluatedValue()) ?? new string[] { })));
      }
    }
    public string AbstractSetName
    {
      get
      {
        return string.Join(":", Name, Filter, string.Join(",", (Data?.Parameters?.Select(p => p.Name + "=" + p.Name) ?? new string[] { })));
      }
    }

    public bool HasCrtColumns
    {
      get { return (Table?.Columns != null && Table.Columns.Any(c => c.Name.Equals("CrtUsr", StringComparison.OrdinalIgnoreCase)) && Table.Columns.Any(c => c.Name.Equals("CrtDat", StringComparison.OrdinalIgnoreCase))); }
    }

    public bool HasUpdColumns
    {
      get { return (Table?.Columns != null && Table.Columns.Any(c => c.Name.Equals("UpdUsr", StringComparison.OrdinalIgnoreCase)) && Table.Columns.Any(c => c.Name.Equals("UpdDat", StringComparison.OrdinalIgnoreCase))); }
    }

    private int _nIndex = -1;
    private int Index
    {
      get
      {
        // The table index is reserved lazily on first use and then kept, so all per-column update
        // rules of this set share one slot.
        if (_nIndex < 0)
          _nIndex = Table.GetNextIndex();
        return _nIndex;
      }
    }

    private readonly List<Record> _records = new List<Record>();

    public Set(Data data, Table table)
    {
      this.Data = data;
      this.Table = table;
      Name = table.Name;
    }

    /// <summary>
    /// Creates a set _records based upona a historisation sets _records 
    /// Used for determination of actual table data snapshots, used for generation of historisation sets 
    /// for generating delta scripts
    /// </summary>
    /// <param name="table"></param>
    /// <param name="snapshotRecord"></param>
    /// <returns></returns>
    public Set CreateHistorySet(Table table, Record snapshotRecord)
    {
      // determine actual effective _records by primary key of _records from historisation set
      string strFilter = "(" + Filter + ") AND DelDat='" + DataFileConsts.MAXDAT_STRING + "'";
      // The history set shares this set's Data, so GetEvaluatedFilter can resolve the parameters
      // of the copied filter.
      Set set = new Set(Data, table) {  Filter = strFilter};
      return set;
    }

    /// <summary>
    /// Returns the currently set update rule for the column. To find out, if a record really gets updated this
    /// method has to be used, as columnes might be generated.
    /// </summary>
    /// <param name="strName"></param>
    /// <returns></returns>
    public UpdateRule GetUpdateRule(string strName)
    {
      Column column = Table.GetColumn(strName);
      return GetUpdateRule(column);
    }

    /// <summary>
    /// Returns the currently set update rule for the column. To find out, if a record really gets updated this
    /// method has to be used, as columns might be generated.
    /// </summary>
    /// <param name="column"></param>
    /// <returns></returns>
    public UpdateRule GetUpdateRule(Column column)
    {
      return column.GetUpdateRule(Index);
    }

    public void SetUpdateRule(string strName, UpdateRule updateRule)
    {
      Column column = Table.EnsureColumn(strName);
      SetUpdateRule(column, updateRule);
    }

    public void SetUpdateRule(Column column, UpdateRule updateRule)
    {
        column.SetUpdateRule(Index, updateRule);
    }

    public Record AddRecord(UpdateRule updateRule)
    {
      return AddRecord(updateRule, false);
    }

    public Record AddRecord(UpdateRule updateRule, bool bDelete)
    {
      Record record = Table.CreateRecord(this, updateRule, bDelete);
      _records.Add(record);
      return record;
    }

    public void RemoveRecord(Record record)
    {
      Table.DestroyRecord(record);
      _records.Remove(record);
    }

    public void RemoveRecords()
    {
      // Destroys each record in the table first, then clears the list; removing entries inside the
      // loop would throw.
      foreach (Record record in _records)
      {
        Table.DestroyRecord(record);
      }
      _records.Clear();
    }

    public Record Find(Key key, UniqueKeyConstraint constraint, RecordVersion version)
    {
      // The constraint must belong to this very table instance, not merely to a table with an
      // equal name.
      if (!ReferenceEquals(constraint.Table, Table))
      {
        throw new ArgumentException("Constraint does not belong to this table");
      }
      return constraint.Find(key, this, version);
    }

    public string GetEvaluatedFilter()
    {
      // "$schema." becomes the table schema plus a dot, or is dropped when there is no schema;
      // parameters are then replaced by plain text substitution in list order.
      string evaluatedFilter = Filter?.Replace(SCHEMA_PLACEHOLDER + ".", string.IsNullOrEmpty(Table.Schema) ? string.Empty : Table.Schema + ".");

      if (!string.IsNullOrEmpty(evaluatedFilter))
      {
        foreach (var parameter in Data.Parameters)
        {
          evaluatedFilter =
            evaluatedFilter.Replace(parameter.Name, parameter.GetEvaluatedValue());
        }
      }

      return evaluatedFilter;
    }

    public override string ToString()
    {
      return String.Format("Set of {0} {1} [{2}]", _records.Count, Table.Name, Filter);
    }

    /// <summary>
    /// Discards all changes to this set.
    /// Deleted _records are removed from the set, all other _records are reset to the insert action.
    /// </summary>
    public void DiscardChanges()
    {
      // Iterates backwards so that RemoveAt does not shift records that have not yet been visited.
      for (int nIndex = _records.Count - 1; nIndex >= 0; nIndex--)
      {
        Record record = _records[nIndex];

        if (record.Action == DatabaseAction.Delete || record.Action == DatabaseAction.IgnoreDelete)
        {
          Table.DestroyRecord(record);
          _records.RemoveAt(nIndex);
        }
        else
        {
          record.Action = DatabaseAction.Insert;
        }
      }
    }

    /// <summary>
    /// Creates insert script actions for non set _records  for the set for historisation tables
    /// </summary>
    /// <param name="snapshotRecord"></param>
    /// <param name="dtCurrentDateTime"></param>
    /// <returns></returns>
    public Record CreateHistoryInsertRecord(Record snapshotRecord, DateTime dtCurrentDateTime, string crtUpdUser)
    {
      return CreateHistoryInsertRecord(snapshotRecord, snapshotRecord.Action, dtCurrentDateTime, false, crtUpdUser);
    }

    /// <summary>
    /// Creates insert/change script for _records 
    /// </summary>
    /// <param name="snapshotRecord"></param>
    /// <param name="snapshotAction">to which scenario shall be comared to, initial if NULL</param>
    /// <param name="dtCurrentDateTime">the timestamp to be used for the current version</param>
    /// <param name="bFullScript"></param>
    /// <returns></returns>
    public Record CreateHistoryInsertRecord(Record snapshotRecord, DatabaseAction snapshotAction, DateTime dtCurrentDateTime, bool bFullScript, string crtUpdUser)
    {
      // create Record
      Record historyRecord = AddRecord(UpdateRule.Overwrite);
      historyRecord.Action = DatabaseAction.Insert;

      foreach (Column c in Table.Columns)
      {
        if (c.Name.Equals("DelDat", StringComparison.OrdinalIgnoreCase))
        {
          // A new history row is the open version, so its deletion date is the fixed maximum date.
          historyRecord.SetContainerValue(c, DataFileConsts.DELDAT);
        }
        else
        {
          var snapshotColumn = snapshotRecord.Set.Table.GetColumn(c.Name);

          if (c.Name.Equals("CrtDat", StringComparison.OrdinalIgnoreCase))
          {
            if (snapshotAction == DatabaseAction.Insert)
            {
              // For inserts, the original creation stamp is kept unless the snapshot set asks for
              // the creation and update stamps to be renewed.
              historyRecord.SetContainerValue(c, snapshotRecord.Set.UpdateCrtUpd ? dtCurrentDateTime : snapshotRecord.GetContainerValue(snapshotColumn));
            }
            else
            {
              // A history row created from an update counts as a new version, so it takes the
              // current stamp instead of the original creation stamp.
              historyRecord.SetContainerValue(c, dtCurrentDateTime); // insert from update
            }
          }
          else if (c.Name.Equals("CrtUsr", StringComparison.OrdinalIgnoreCase))
          {
            if (snapshotAction == DatabaseAction.Insert)
            {
              historyRecord.SetContainerValue(c, snapshotRecord.Set.UpdateCrtUpd ? crtUpdUser : snapshotRecord.GetContainerValue(snapshotColumn));
            }
            else
            {
                historyRecord.SetContainerValue(c, crtUpdUser); // insert from update
            }
          }
          else if ((c.Name.Equals("UpdDat", StringComparison.OrdinalIgnoreCase)) || (c.Name.Equals("UpdUsr", StringComparison.OrdinalIgnoreCase)))
          {
            // Update stamps are not written on history inserts and keep whatever default the
            // record is given.
            continue;
          }
          else
          {
            // for full script use actual effective value as container value and no evaluated update rule
            if (!bFullScript && snapshotAction == DatabaseAction.Update && snapshotRecord.GetEvaluatedUpdateRule(snapshotColumn) == UpdateRule.KeepChanges)
              historyRecord.SetContainerValue(c, snapshotRecord.GetCurrentValue(snapshotColumn));
            else
              historyRecord.SetContainerValue(c, snapshotRecord.GetContainerValue(snapshotColumn));
          }
        }
      }
      return historyRecord;
    }

    public Record CreateHistoryUpdateRecord(Record snapshotRecord, DateTime dtCurrentDateTime, bool bWithCurrentVersion, string crtUpdUser)
    {
      // create Record
      Record historyRecord = AddRecord(UpdateRule.Overwrite);
      historyRecord.Action = DatabaseAction.Update;

      foreach (Column c in Table.Columns)
      {
        if (c.Name.Equals("DelDat", StringComparison.OrdinalIgnoreCase))
        {
          // An update closes the existing version: the deletion date is set to now, compared
          // against the open maximum date held as the current value.
          historyRecord.SetContainerValue(c, dtCurrentDateTime);
          historyRecord.SetCurrentValue(c, DataFileConsts.DELDAT);
        }
        else
        {
          var snapshotColumn = snapshotRecord.Set.Table.GetColumn(c.Name);
          if (c.Name.Equals("UpdDat", StringComparison.OrdinalIgnoreCase))
          {
            historyRecord.SetContainerValue(c, dtCurrentDateTime);
            historyRecord.SetCurrentValue(c, DataFileConsts.DELDAT);
          }
          else if (c.Name.Equals("UpdUsr", StringComparison.OrdinalIgnoreCase))
          {
            historyRecord.SetContainerValue(c, crtUpdUser);
            // Current values record what the closed row held before; update user and date are
            // compared against empty or the maximum date.
            historyRecord.SetCurrentValue(c, string.Empty);
          } else
          {
            historyRecord.SetContainerValue(c, snapshotRecord.GetContainerValue(snapshotColumn));
            historyRecord.SetCurrentValue(c, bWithCurrentVersion ? snapshotRecord.GetCurrentValue(snapshotColumn) : snapshotRecord.GetContainerValue(snapshotColumn));
          }
        }
      }
      return historyRecord;
    }


    public Record CreateHistoryDeleteRecord(Record snapshotRecord, DateTime dtCurrentDateTime, string crtUpdUser)
    {
      // create Record
      Record historyRecord = AddRecord(UpdateRule.Overwrite);
      historyRecord.Action = DatabaseAction.Delete;

      foreach (Column c in Table.Columns)
      {
        if (c.Name.Equals("DelDat", StringComparison.OrdinalIgnoreCase))
        {
          // A delete closes the open version the same way as an update, with its data columns
          // taken from current database values.
          historyRecord.SetContainerValue(c, dtCurrentDateTime);
          historyRecord.SetCurrentValue(c, DataFileConsts.DELDAT);
        }
        else
        {
          var snapshotColumn = snapshotRecord.Set.Table.GetColumn(c.Name);
          if (c.Name.Equals("UpdDat", StringComparison.OrdinalIgnoreCase))
          {
            historyRecord.SetContainerValue(c, dtCurrentDateTime);
            historyRecord.SetCurrentValue(c, DataFileConsts.DELDAT);
          }
          else if (c.Name.Equals("UpdUsr", StringComparison.OrdinalIgnoreCase))
          {
            historyRecord.SetContainerValue(c, crtUpdUser);
            historyRecord.SetCurrentValue(c, string.Empty);
          }
          else
          {
            // Both container and current values come from the database, because the record
            // describes the row as it exists there.
            historyRecord.SetContainerValue(c, snapshotRecord.GetCurrentValue(snapshotColumn));
            historyRecord.SetCurrentValue(c, snapshotRecord.GetCurrentValue(snapshotColumn));
          }
        }
      }
      return historyRecord;
    }

    public void MarkMissingRecordsAsDeleted()
    {
      // Reads through Records, a read-only wrapper over the same list, so entries change state in
      // place and none are added or removed.
      foreach (var record in Records.Where(r => r.Action == DatabaseAction.Insert))
      {
        record.Action = DatabaseAction.Delete;
        // Every record still marked Insert is switched to a delete, so rows missing from the file
        // come out as deletions.
        record.Delete = true;
      }
    }
  }
}
