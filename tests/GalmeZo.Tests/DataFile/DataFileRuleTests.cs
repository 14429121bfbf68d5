/*
 * Exercises the data file model directly, without the command line. It covers Key equality and
 * record lookup, update rule resolution, the change order from Container.BuildChanges, the SQL
 * that SqlWriter and TSQLMergeWriter emit, template file naming, and round trips through saving
 * and loading a file. The helpers build an in-memory Container: AddSet registers a typed table
 * with a primary key on its first column plus one set, and AddRecord stores values in the
 * container or current slot by action. ParentChild links two tables by a foreign key with the
 * child set placed before or after the parent. Round-trip tests write to a temp file and delete it
 * in finally.
 */
using System;
using System.IO;
using System.Linq;
using GalmeZo.DataFile.Common;
using GalmeZo.DataFile.Database;
using GalmeZo.DataFile.Model;
using GalmeZo.DataFile.Xml;
using Xunit;
using Record = GalmeZo.DataFile.Model.Record;

namespace GalmeZo.Tests.DataFile
{
    /// <summary>
    /// The rules the data file jobs rest on: key matching, update rules, the order of changes
    /// along keys, the SQL the writer emits and the file name a template gives.
    /// </summary>
    public class DataFileRuleTests
    {
        /// <summary>
        /// Adds a table whose first column is the primary key, with one set in data.
        /// </summary>
        private static Set AddSet(Container container, Data data, string strName, params (string Name, Type Type)[] columns)
        {
            Table table = container.GetTable(strName);
            int nOrdinal = 1;
            foreach (var column in columns)
            {
                // Ordinals start at 1. The two false flags take the places where
                // WriteRecord_WritesValueLiterals passes its Unicode and datetime2 flags.
                table.EnsureColumn(column.Name).ApplySchemaData(column.Name, nOrdinal++, column.Type, false, false);
            }
            // The first column alone forms the key; true marks it as the primary key, where the
            // unique-key tests pass false.
            table.AddUniqueKeyConstraint("PK_" + strName, true, new[] { table.GetColumn(columns[0].Name) });
            var set = new Set(data, table);
            data.AddSet(set);
            return set;
        }

        /// <summary>
        /// Inserts take their values as container values, deletes as current (database) values.
        /// </summary>
        private static Record AddRecord(Set set, DatabaseAction action, params object[] values)
        {
            // Unspecified leaves the record without its own rule, so the set's rules decide.
            Record record = set.AddRecord(UpdateRule.Unspecified);
            record.Action = action;
            for (int i = 0; i < values.Length; i++)
            {
                // Deleted rows exist only in the database, so their values are current values. All
                // other actions store file values, and updates get their current values set
                // separately by the tests.
                if (action == DatabaseAction.Delete)
                    record.SetCurrentValue(set.Table.Columns[i], values[i]);
                else
                    record.SetContainerValue(set.Table.Columns[i], values[i]);
            }
            return record;
        }

        /// <summary>
        /// Changes come in the order of the sets, and then of the records, unless they are sorted.
        /// </summary>
        private static (Container, Set Parent, Set Child) ParentChild(bool bChildSetFirst)
        {
            var container = new Container(false);
            Data data = container.CreateEmptyData();
            data.FileName = "test.xml";
            // With bChildSetFirst, tChild is added to the data before tParent; otherwise the ??=
            // on the next lines adds it after.
            Set child = bChildSetFirst ? AddSet(container, data, "tChild", ("Id", typeof(int)), ("ParentId", typeof(int))) : null;
            Set parent = AddSet(container, data, "tParent", ("Id", typeof(int)));
            child ??= AddSet(container, data, "tChild", ("Id", typeof(int)), ("ParentId", typeof(int)));
            // ParentId in tChild refers to Id in tParent.
            child.Table.AddForeignKeyConstraint("FK_Child_Parent", new[] { child.Table.GetColumn("ParentId") }, parent.Table, new[] { parent.Table.GetColumn("Id") });
            return (container, parent, child);
        }

        [Theory]
        [InlineData("CH", "ch", true)]
        [InlineData("CH", "DE", false)]
        [InlineData(1, 1, true)]
        [InlineData(1, 2, false)]
        public void Key_MatchesValuesIgnoringCase(object a, object b, bool bEqual)
        {
            // Strings match ignoring case, for single values and for each part of a composite key.
            // Equal keys must also have equal hash codes so they behave alike in hashed lookups.
            Assert.Equal(bEqual, Key.Create(a) == Key.Create(b));
            Assert.Equal(bEqual, Key.Create(a, "x") == Key.Create(b, "X"));
            if (bEqual)
            {
                Assert.Equal(Key.Create(a, "x").GetHashCode(), Key.Create(b, "X").GetHashCode());
            }
        }

        [Fact]
        public void Key_NullGivesNoKeyAndDBNullMatchesDBNull()
        {
            // A null part gives no key at all, while DBNull is a value that matches itself.
            Assert.Null(Key.Create(1, null));
            Assert.True(Key.Create(DBNull.Value, 1) == Key.Create(DBNull.Value, 1));

            var container = new Container(false);
            Set set = AddSet(container, container.CreateEmptyData(), "tCountry", ("Code", typeof(string)));
            Record ch = AddRecord(set, DatabaseAction.None, "CH");
            Record ignored = AddRecord(set, DatabaseAction.Ignore, "DE");
            // The lowercase key still finds the CH record through the primary key.
            Assert.Same(ch, set.Find(Key.Create("ch"), set.Table.PrimaryKeyConstraint, RecordVersion.Container));
            // Ignored records (duplicates) are never found by key.
            Assert.Null(set.Find(Key.Create("DE"), set.Table.PrimaryKeyConstraint, RecordVersion.Container));
        }

        [Fact]
        public void MultipleParameter_QuotesEachCommaSeparatedValueWhole()
        {
            // AllowMultiple splits on commas, trims each part and quotes it whole. The part that
            // is already quoted ends up with one pair of quotes, not two.
            var parameter = new Parameter("@Since") { AllowMultiple = true, Value = "1.5, 2024-01-31,'O''Neil'" };

            Assert.Equal("'1.5','2024-01-31','O''Neil'", parameter.GetEvaluatedValue());
        }

        /// <summary>
        /// Rules are tried in the order record column, record, set column, set, and the first one
        /// that is not Unspecified wins. In the third row only the set column is KeepChanges, so
        /// the Overwrite set rule loses. When all four are Unspecified, the result stays
        /// Unspecified.
        /// </summary>
        [Theory]
        [InlineData(UpdateRule.KeepChanges, UpdateRule.Overwrite, UpdateRule.Overwrite, UpdateRule.Overwrite, UpdateRule.KeepChanges)]
        [InlineData(UpdateRule.Unspecified, UpdateRule.KeepChanges, UpdateRule.Overwrite, UpdateRule.Overwrite, UpdateRule.KeepChanges)]
        [InlineData(UpdateRule.Unspecified, UpdateRule.Unspecified, UpdateRule.KeepChanges, UpdateRule.Overwrite, UpdateRule.KeepChanges)]
        [InlineData(UpdateRule.Unspecified, UpdateRule.Unspecified, UpdateRule.Unspecified, UpdateRule.KeepChanges, UpdateRule.KeepChanges)]
        [InlineData(UpdateRule.Unspecified, UpdateRule.Unspecified, UpdateRule.Unspecified, UpdateRule.Unspecified, UpdateRule.Unspecified)]
        public void UpdateRule_CascadesFromRecordColumnToSet(UpdateRule recordColumn, UpdateRule record, UpdateRule setColumn, UpdateRule set, UpdateRule expected)
        {
            var container = new Container(false);
            Set s = AddSet(container, container.CreateEmptyData(), "tCountry", ("Id", typeof(int)), ("Name", typeof(string)));
            s.UpdateRule = set;
            s.SetUpdateRule("Name", setColumn);
            Record r = s.AddRecord(record);
            r.SetUpdateRule("Name", recordColumn);

            Assert.Equal(expected, r.GetEvaluatedUpdateRule(s.Table.GetColumn("Name")));
        }

        /// <summary>
        /// With Overwrite, a changed value gives Update, and KeepChanges suppresses it. Text that
        /// differs only in \n against \r\n counts as equal, while an empty database string against
        /// a null file value counts as a change.
        /// </summary>
        [Theory]
        [InlineData(UpdateRule.Overwrite, "Schweiz", "Switzerland", DatabaseAction.Update)]
        [InlineData(UpdateRule.KeepChanges, "Schweiz", "Switzerland", DatabaseAction.None)]
        [InlineData(UpdateRule.Overwrite, "a\nb", "a\r\nb", DatabaseAction.None)]
        [InlineData(UpdateRule.Overwrite, "", null, DatabaseAction.Update)]
        public void LoadedValue_GivesUpdateOnlyWhenChangedAndNotKept(UpdateRule rule, string strCurrent, string strContainer, DatabaseAction expected)
        {
            var container = new Container(false);
            Set s = AddSet(container, container.CreateEmptyData(), "tCountry", ("Id", typeof(int)), ("Name", typeof(string)));
            s.UpdateRule = rule;
            // A null container value is stored as DBNull.Value.
            Record r = AddRecord(s, DatabaseAction.None, 1, strContainer ?? (object)DBNull.Value);

            // Setting current values after the container values is what decides Action. Id
            // matches, so only Name can cause an update.
            r.SetCurrentValueAndUpdateAction(s.Table.GetColumn("Id"), 1);
            r.SetCurrentValueAndUpdateAction(s.Table.GetColumn("Name"), strCurrent);

            Assert.Equal(expected, r.Action);
        }

        [Theory]
        [InlineData(DatabaseAction.Insert, "tParent", "tChild")]
        [InlineData(DatabaseAction.Delete, "tChild", "tParent")]
        public void BuildChanges_OrdersAlongForeignKey(DatabaseAction action, string strFirst, string strSecond)
        {
            // The file order is the wrong one: the child first for inserts, the parent first for deletes.
            var (container, parent, child) = ParentChild(action == DatabaseAction.Insert);
            AddRecord(parent, action, 1);
            AddRecord(child, action, 10, 1);

            // Without sorting, the changes follow the file order set up to be wrong. With sorting,
            // inserts go parent first and deletes go child first.
            Assert.Equal(new[] { strSecond, strFirst }, container.BuildChanges(false).Select(c => c.Record.Set.Table.Name));
            Assert.Equal(new[] { strFirst, strSecond }, container.BuildChanges(true).Select(c => c.Record.Set.Table.Name));
        }

        [Fact]
        public void BuildChanges_UpdateMovingToInsertedParentRunsBeforeOldParentDelete()
        {
            // Child 10 moves from parent 1, which is deleted, to parent 2, which is inserted. The
            // update needs its new parent to exist and must leave the old one before that one is
            // deleted, so insert, update, delete is the only valid order.
            var (container, parent, child) = ParentChild(false);
            Record oldParent = AddRecord(parent, DatabaseAction.Delete, 1);
            Record newParent = AddRecord(parent, DatabaseAction.Insert, 2);
            Record update = AddRecord(child, DatabaseAction.Update, 10, 2);
            // AddRecord stored only container values (10, 2), so the current values (10, 1) are
            // added here.
            update.SetCurrentValue(child.Table.GetColumn("Id"), 10);
            update.SetCurrentValue(child.Table.GetColumn("ParentId"), 1);

            Assert.Equal(new[] { newParent, update, oldParent }, container.BuildChanges(true).Select(c => c.Record));
        }

        [Fact]
        public void BuildChanges_InsertWaitsForUpdateThatFreesUniqueValue()
        {
            var container = new Container(false);
            Set s = AddSet(container, container.CreateEmptyData(), "tCountry", ("Id", typeof(int)), ("Code", typeof(string)));
            // Code gets a second, non-primary unique key. The insert of CH can only run after the
            // update has moved row 1 from CH to CX.
            s.Table.AddUniqueKeyConstraint("UX_Code", false, new[] { s.Table.GetColumn("Code") });
            Record insert = AddRecord(s, DatabaseAction.Insert, 2, "CH");
            Record update = AddRecord(s, DatabaseAction.Update, 1, "CX");
            update.SetCurrentValue(s.Table.GetColumn("Id"), 1);
            update.SetCurrentValue(s.Table.GetColumn("Code"), "CH");

            Assert.Equal(new[] { update, insert }, container.BuildChanges(true).Select(c => c.Record));
        }

        [Fact]
        public void BuildChanges_CyclicForeignKeysThrow()
        {
            var (container, parent, child) = ParentChild(true);
            // A foreign key from tParent back to tChild makes each insert depend on the other, so
            // no sorted order exists.
            parent.Table.EnsureColumn("ChildId").ApplySchemaData("ChildId", 2, typeof(int), false, false);
            parent.Table.AddForeignKeyConstraint("FK_Parent_Child", new[] { parent.Table.GetColumn("ChildId") }, child.Table, new[] { child.Table.GetColumn("Id") });
            AddRecord(child, DatabaseAction.Insert, 10, 1);
            AddRecord(parent, DatabaseAction.Insert, 1, 10);

            Exception ex = Assert.Throws<Exception>(() => container.BuildChanges(true));
            Assert.StartsWith("Cyclic dependencies in data found:", ex.Message);
        }

        /// <summary>
        /// The rows cover each literal form. Strings double their quotes and get N when Unicode,
        /// dates and datetimes are written as quoted compact text, and datetime2 has seven
        /// fractional digits. Bool is 1, decimal uses a point, binary is 0x hex, a guid is quoted,
        /// and DBNull is NULL.
        /// </summary>
        [Theory]
        [InlineData("string", false, false, "'O''Neil'")]
        [InlineData("string", true, false, "N'O''Neil'")]
        [InlineData("date", false, false, "'20240115'")]
        [InlineData("datetime", false, false, "'20240115 10:00:00.500'")]
        [InlineData("datetime", false, true, "'20240115 10:00:00.5000000'")]
        [InlineData("bool", false, false, "1")]
        [InlineData("decimal", false, false, "1234.5")]
        [InlineData("binary", false, false, "0x0AFF")]
        [InlineData("guid", false, false, "'0f8fad5b-d9cb-469f-a165-70867728950e'")]
        [InlineData("null", false, false, "NULL")]
        public void WriteRecord_WritesValueLiterals(string strKind, bool bUnicode, bool bDateTime2, string expected)
        {
            object value = strKind switch
            {
                "string" => "O'Neil",
                "date" => new DateTime(2024, 1, 15),
                "datetime" => new DateTime(2024, 1, 15, 10, 0, 0, 500),
                "bool" => true,
                "decimal" => 1234.5m,
                "binary" => new byte[] { 0x0A, 0xFF },
                "guid" => new Guid("0f8fad5b-d9cb-469f-a165-70867728950e"),
                _ => DBNull.Value,
            };
            var container = new Container(false);
            // DBNull has no useful CLR type, so that column is typed string.
            Set s = AddSet(container, container.CreateEmptyData(), "tValue", ("Id", typeof(int)), ("Value", value == DBNull.Value ? typeof(string) : value.GetType()));
            // Applies the schema again, this time with the test's Unicode and datetime2 flags.
            s.Table.GetColumn("Value").ApplySchemaData("Value", 2, null, bUnicode, bDateTime2);
            Record r = AddRecord(s, DatabaseAction.Insert, 1, value);

            var writer = new SqlWriter(null);
            writer.WriteRecord(r);

            string sql = writer.ToString();
            // WriteRecord emits an upsert keyed on Id: an insert when no row exists, otherwise an
            // update of the other columns, with the same literal in both.
            Assert.Contains("IF NOT EXISTS (SELECT 0 FROM [dbo].[tValue] WHERE [Id] = 1)", sql);
            Assert.Contains("INSERT INTO [dbo].[tValue] ([Id], [Value]) VALUES (1, " + expected + ")", sql);
            // Newlines are normalised so the check does not depend on Environment.NewLine.
            Assert.Contains("ELSE\r\nBEGIN\r\n    UPDATE [dbo].[tValue] SET [Value] = " + expected + " WHERE [Id] = 1", sql.Replace(System.Environment.NewLine, "\r\n"));
        }

        [Fact]
        public void DeduplicateTempTable_StampsAdoptedRowsWithTheConfiguredUser()
        {
            var container = new Container(false);
            Set s = AddSet(container, container.CreateEmptyData(), "tCountry", ("Id", typeof(int)), ("Code", typeof(string)), ("UpdUsr", typeof(string)));
            s.Table.AddUniqueKeyConstraint("UX_Code", false, new[] { s.Table.GetColumn("Code") });

            // The configured user name holds a backslash and a quote.
            var writer = new TSQLMergeWriter(DateTime.Now, "DOM\\o'brien");
            writer.WriteDeduplicateTempTableForUniqueIndexes(s.Table, "#tmp");

            string sql = writer.ToString();
            // The adopted row's stamp sits inside dynamic SQL, so its quotes are doubled once more
            // than in a plain literal. The child statement is nested one level deeper and doubles
            // them again.
            Assert.Contains("t.[UpdUsr] = ''DOM\\o''''brien''", sql);
            Assert.Contains("child.[UpdUsr] = ''''DOM\\o''''''''brien''''''", sql);
        }

        [Fact]
        public void WriteRecord_HistoryRowsHandleColumnsWithoutValue()
        {
            var container = new Container(false);
            Set s = AddSet(container, container.CreateEmptyData(), "tProduct", ("Id", typeof(int)), ("Code", typeof(string)), ("Price", typeof(decimal)));
            s.UpdateHistory = true;
            // Both flags are set, so the writer also emits the history table statements.
            s.Table.HasHistoryTable = true;
            // The record gives no Price, as a data file may leave out a nullable field.
            Record r = AddRecord(s, DatabaseAction.Insert, 1, "A");

            var writer = new SqlWriter(null) { UseGetDateFunction = true };
            writer.WriteRecord(r);

            string sql = writer.ToString();
            // The existence check on the history table uses only Id and Code, the columns that
            // have values.
            Assert.Contains("IF NOT EXISTS (SELECT 0 FROM [tProductHst] WHERE [Id] = 1 AND [Code] = 'A')", sql);
            // The new history version copies Price from the closed row, so the insert list names it too.
            Assert.Contains("INSERT INTO [dbo].[tProductHst] ([Id], [Code], [Price], [DelDat]) SELECT TOP 1 1, 'A', [Price], '99991231' FROM", sql);
        }

        [Fact]
        public void CreateDataFromContainerData_CopiesColumnUpdateRules()
        {
            var container = new Container(false);
            Set s = AddSet(container, container.CreateEmptyData(), "tCustomer", ("Id", typeof(int)), ("Since", typeof(DateTime)));
            // A record read before the Column element takes the first row slot of the table.
            AddRecord(s, DatabaseAction.None, 1, DBNull.Value);
            // The column rule is set after a record already exists, as when a file lists records
            // before its Column element; the copy must still carry it.
            s.SetUpdateRule("Since", UpdateRule.KeepChanges);

            Set copy = new Container(false).CreateDataFromContainerData(s.Data).Sets.Single();

            Assert.Equal(UpdateRule.KeepChanges, copy.GetUpdateRule("Since"));
        }

        [Theory]
        [InlineData(false, "DELETE FROM [dbo].[tCountry] WHERE [Id] = 4")]
        [InlineData(true, "UPDATE [dbo].[tCountry] SET [DelDat] = @CURRENTDATE WHERE [Id] = 4")]
        public void WriteChange_DeleteClosesRowWhenHistoryIsKept(bool bUpdateHistory, string expected)
        {
            var container = new Container(false);
            Set s = AddSet(container, container.CreateEmptyData(), "tCountry", ("Id", typeof(int)), ("DelDat", typeof(DateTime)));
            s.UpdateHistory = bUpdateHistory;
            Record r = AddRecord(s, DatabaseAction.Delete, 4, new DateTime(9999, 12, 31));

            // With UpdateHistory, a delete becomes an update that closes the row by setting DelDat
            // to @CURRENTDATE.
            var writer = new SqlWriter(DateTime.Now, null) { UseGetDateFunction = true };
            writer.WriteChange(container.BuildChanges(true).Single(), false, false, false, false);

            Assert.Equal(expected, writer.ToString().Trim());
        }

        [Theory]
        [InlineData("Customers/@CountryId.xml", "@CountryId", "CountryId=7", "Customers", "7.xml")]
        [InlineData("@Name.xml", "@Name", "name=a/b", "a_b.xml")]
        public void CreateDataFromTemplate_PutsFileUnderDataType(string strFilePattern, string strParameter, string strParameters, params string[] expected)
        {
            // The parameter in the pattern takes its value from the parameter string, overriding
            // its default of 1, and the file goes under Data/<data type> in the working directory.
            // Row one gives Customers/7.xml. Row two matches name to @Name ignoring case, and the
            // slash in a/b becomes an underscore, giving a_b.xml.
            var template = new Template { FileName = "T.xml", FilePattern = strFilePattern, Type = "Base" };
            template.Parameters.Add(new Parameter(strParameter) { Value = "1" });
            string strWorkingDirectory = Path.Combine(Path.GetTempPath(), "wd");

            Data data = new Container(false).CreateDataFromTemplate(template, strParameters, "Standard", strWorkingDirectory);

            Assert.Equal(Path.Combine(new[] { strWorkingDirectory, "Data", "Standard" }.Concat(expected).ToArray()), data.FileName);
            Assert.Equal("T.xml", data.Template);
        }

        /// <summary>
        /// The same fixture file as in the job tests.
        /// </summary>
        private static readonly string DATA_FILE = Path.Combine(AppContext.BaseDirectory, "Data", "DataFile", "Web", "Database", "Demo.Core", "Data", "Base", "Customers.xml");

        /// <summary>
        /// Saves data as -udf, -cidf and -g do and reads the file back.
        /// </summary>
        private static Data WriteAndRead(Container container, Data data)
        {
            // A unique temp name per call; finally deletes the file even when loading fails.
            string strFile = Path.Combine(Path.GetTempPath(), "GalmeZo.Tests.DataFile." + Guid.NewGuid().ToString("N") + ".xml");
            try
            {
                container.SaveDataToFile(data, strFile);
                // Loading into a fresh Container keeps the in-memory state from leaking into the
                // read-back data.
                return new Container(false).LoadDataFromFile(strFile);
            }
            finally
            {
                File.Delete(strFile);
            }
        }

        [Fact]
        public void WrittenDataFile_KeepsUpdateRulesOfFieldsAndSetColumns()
        {
            var container = new Container(false);
            Data data = container.LoadDataFromFile(DATA_FILE);
            // Only the first record of the first set gets a field rule on Name.
            data.Sets.First().Records[0].SetUpdateRule("Name", UpdateRule.KeepChanges);

            Set set = WriteAndRead(container, data).Sets.First();

            // The set is Overwrite with Since KeepChanges; fields carry only their own rules.
            Assert.Equal(UpdateRule.KeepChanges, set.Records[0].GetUpdateRule("Name"));
            // In the fixture, Since is KeepChanges at set-column level, so every record resolves
            // to KeepChanges without a field rule of its own.
            Assert.All(set.Records, r => Assert.Equal(UpdateRule.KeepChanges, r.GetEvaluatedUpdateRule(set.Table.GetColumn("Since"))));
        }

        [Fact]
        public void CreateDataFromContainerData_KeepsCaptionInWrittenFile()
        {
            var container = new Container(false);
            Data data = container.CreateDataFromContainerData(new Container(false).LoadDataFromFile(DATA_FILE));

            // The caption comes from the fixture file and must survive both the copy and the
            // write.
            Assert.Equal("Demo customers", WriteAndRead(container, data).Caption);
        }

        [Fact]
        public void Read_SetFilterSkipsSetsWithoutWhitespaceBetween()
        {
            var data = new Data("compact.xml");
            // The Set elements follow each other with no whitespace between them.
            using var stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes("<Container><Data><Set name=\"A\"><Record><Field name=\"Id\">1</Field></Record></Set><Set name=\"B\"><Record><Field name=\"Id\">2</Field></Record></Set><Set name=\"C\"/></Data></Container>"));

            // Filter names match ignoring case, so "a" selects set A. Set B is skipped, and the
            // reader must then resume exactly at the Set C that follows it.
            new ContainerSerializer(new Container(false)).Read(data, new[] { "a", "C" }, stream);

            Assert.Equal(new[] { "A", "C" }, data.Sets.Select(s => s.Name));
        }
    }
}
