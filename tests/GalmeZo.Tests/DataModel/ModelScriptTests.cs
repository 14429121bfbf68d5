/*
 * Tests the model layer directly, without Program.Main. It loads models into a DataModelRepository
 * and generates model, index, relation, legacy and migration scripts with ModelSqlScript. It also
 * checks SQL Server type text, writes a model back with EntityModelWriter and reads it again,
 * compares column types through SQLType, and orders script files with StringLogicalComparer.
 * Generated SQL is checked with the parse helper of DataModelTestFiles.
 */
using System;
using System.IO;
using System.Linq;
using GalmeZo.Common;
using GalmeZo.DataModel;
using GalmeZo.DataModel.Database;
using GalmeZo.DataModel.Model;
using GalmeZo.DataModel.Xml;
using GalmeZo.Output;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using Xunit;

namespace GalmeZo.Tests.DataModel
{
    /// <summary>
    /// Rules of the model reader/writer and of the script generation the data model jobs rest on.
    /// </summary>
    public class ModelScriptTests
    {
        private static DataModelRepository LoadRepository(DataModelTestFiles files)
        {
            // The repository holds both model files and is built with parallel processing turned
            // off.
            return new DataModelRepository(new Command { DisableParallelProcessing = true }, files.ModelFiles);
        }

        [Theory]
        [InlineData("model")]
        [InlineData("index")]
        [InlineData("relation")]
        [InlineData("legacy")]
        public void GeneratedScripts_Parse(string strKind)
        {
            using (var files = new DataModelTestFiles())
            {
                var repository = LoadRepository(files);
                Entity customer = repository.Resolve("Customer");
                var script = new ModelSqlScript(customer) { Repository = repository };
                // Any kind other than the three named ones falls through to the legacy
                // infrastructure script.
                string sql = strKind switch
                {
                    "model" => script.GenerateModelScript(),
                    "index" => script.GenerateIndexScript(false),
                    "relation" => script.GenerateRelationScript(false),
                    _ => script.GenerateLegacyInfrastructureScript()
                };

                Assert.Empty(DataModelTestFiles.ParseErrors(sql, out TSqlFragment fragment));
                // At least one batch is required, so an empty script cannot pass just because it
                // has no parse errors.
                Assert.NotEmpty(((TSqlScript)fragment).Batches);
            }
        }

        [Theory]
        [InlineData("nvarchar(max)", true)]
        [InlineData("[decimal] (10, 3)", true)]
        [InlineData("datetime2(3)", true)]
        [InlineData("time(0)", true)]
        [InlineData("bigint identity(1,1)", true)]
        [InlineData("decimal(18,2,4)", false)]
        [InlineData("varchar(abc)", false)]
        [InlineData("int(4)", false)]
        [InlineData("char(max)", false)]
        [InlineData("varchar(20) identity", false)]
        [InlineData("integer", false)]
        public void ModelScript_AcceptsOnlySQLServerTypes(string strDataType, bool bValid)
        {
            using (var files = new DataModelTestFiles())
            {
                string file = files.ModelFile("Customer");
                // The Customer model's nvarchar(max) column, the Note field by the message below,
                // is given the type under test.
                File.WriteAllText(file, File.ReadAllText(file).Replace("nvarchar(max)", strDataType));
                var repository = LoadRepository(files);
                var script = new ModelSqlScript(repository.Resolve("Customer")) { Repository = repository };

                if (bValid)
                {
                    Assert.Empty(DataModelTestFiles.ParseErrors(script.GenerateModelScript(), out _));
                }
                else
                {
                    // Assert.Throws demands exactly Exception, so a subclass would fail the test.
                    // For example, decimal(18,2,4) has one argument too many, int(4) gives a
                    // length to a type without one, char(max) uses max on a fixed-length type, and
                    // identity is only allowed on an integer type.
                    var ex = Assert.Throws<Exception>(() => script.GenerateModelScript());
                    Assert.Equal("Field 'tCustomer.Note' has no valid type. Current type: '" + strDataType + "'.", ex.Message);
                }
            }
        }

        [Fact]
        public void WrittenModel_IsValidAndReadsBackTheSame()
        {
            using (var files = new DataModelTestFiles())
            {
                Entity entity = new EntityModelReader().Read(files.ModelFile("Customer"));
                // Write returns the path of the file it wrote. That file is then validated and
                // read back.
                string written = new EntityModelWriter(files.WorkingDirectory, new StandardOutput()).Write(entity, Path.Combine(files.WorkingDirectory, "Written.xml"));

                new DataModelManager(new Command(), new StandardOutput()).ValidateDataModel(written);

                Entity read = new EntityModelReader().Read(written);
                Assert.Equal("tCustomer", read.SQLEntity.PhysName);
                Assert.True(read.SQLEntity.IsPKeyClustered);
                // The fields are compared in order by name, SQL type, nullability and default, so
                // a field that is reordered or lost fails the test.
                Assert.Equal(entity.Fields.Select(f => f.Name + " " + f.SQLField.DataType + " " + f.SQLField.AllowsNull + " " + f.SQLField.DefaultValue),
                             read.Fields.Select(f => f.Name + " " + f.SQLField.DataType + " " + f.SQLField.AllowsNull + " " + f.SQLField.DefaultValue));
                Relation relation = Assert.Single(read.Relations);
                Assert.Equal(GalmeZo.DataModel.Common.RelationRule.Cascade, relation.SQLRelation.UpdateRule);
                Assert.Equal("CountryId", Assert.Single(relation.Fields).Field.Name);
                var index = Assert.Single(read.Indexes);
                Assert.Equal(new[] { "Name" }, index.PhysColumns);
                Assert.Equal(new[] { "Balance" }, index.PhysIncludedColumns);
                Assert.Equal(90, index.SQLIndex.FillFactor);
            }
        }

        [Fact]
        public void WrittenModel_KeepsTMRelationRulesOtherThanCascade()
        {
            using (var files = new DataModelTestFiles())
            {
                string file = files.ModelFile("Customer");
                // A TMRelation with DeleteRule None and UpdateRule SetNull is inserted before the
                // first RelationField. The written file must keep both rules.
                File.WriteAllText(file, File.ReadAllText(file).Replace("<RelationField ", "<TMRelation DeleteRule=\"None\" UpdateRule=\"SetNull\" /><RelationField "));
                Entity entity = new EntityModelReader().Read(file);
                string written = new EntityModelWriter(files.WorkingDirectory, new StandardOutput()).Write(entity, Path.Combine(files.WorkingDirectory, "Written.xml"));

                TMRelation read = Assert.Single(new EntityModelReader().Read(written).Relations).TMRelation;
                Assert.Equal(GalmeZo.DataModel.Common.RelationRule.None, read.DeleteRule);
                Assert.Equal(GalmeZo.DataModel.Common.RelationRule.SetNull, read.UpdateRule);
            }
        }

        [Fact]
        public void HistoryEntity_OfEntityWithoutAlias_IsNamedByItsPhysName()
        {
            using (var files = new DataModelTestFiles())
            {
                var repository = LoadRepository(files);
                string sql = new ModelSqlScript(repository.Resolve("CountryHst")) { Repository = repository }.GenerateMigrationScript();

                // Not "Hst_P" and legacy rows of alias 'Hst', which every alias-less history table would share.
                Assert.Contains("ADD CONSTRAINT [tCountryHst_P] PRIMARY KEY", sql);
                Assert.DoesNotContain("adeTABELLE", sql);
            }
        }

        /// <summary>
        /// Types that SQL Server stores the same must give the same text. datetime2 equals
        /// datetime2(7), decimal equals DECIMAL (18, 0), and identity seeds and increments are
        /// ignored. A different length, or identity on only one side, must differ.
        /// </summary>
        [Theory]
        [InlineData("datetime2", "datetime2(7)", true)]
        [InlineData("decimal", "DECIMAL (18, 0)", true)]
        [InlineData("int identity(1,1)", "[int] identity(5,2)", true)]
        [InlineData("varchar(10)", "varchar(20)", false)]
        [InlineData("int", "int identity(1,1)", false)]
        public void ColumnTypes_CompareByWhatSQLServerStores(string strModelType, string strDatabaseType, bool bEqual)
        {
            // The entity difference check compares model and database columns by this text.
            Assert.Equal(bEqual, SQLType.Parse(strModelType).ToString() == SQLType.Parse(strDatabaseType).ToString());
        }

        [Fact]
        public void ScriptFiles_RunInLogicalOrder()
        {
            // Runs of digits compare as numbers, so 2 sorts before 10 and a9 before a10. 2_a
            // before 2_B shows that letters compare without regard to case.
            var files = new[] { "10_b.sql", "2_a.sql", "1_z.sql", "2_B.sql", "a10.sql", "a9.sql" };
            Array.Sort(files, new StringLogicalComparer());
            Assert.Equal(new[] { "1_z.sql", "2_a.sql", "2_B.sql", "10_b.sql", "a9.sql", "a10.sql" }, files);
        }
    }
}
