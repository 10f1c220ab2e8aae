/*
 * xUnit tests of Project and its conditions, run against a small pipe network that the constructor
 * builds anew for each test. Helpers read column names, run a search with no progress output, and
 * round-trip a project through BinaryFormatter. The tests cover four areas: how columns and
 * criteria are added and named, how text and numeric conditions match objects along a relationship
 * path, how Search fills rows, reports progress and stops on cancel, and what a saved and loaded
 * project keeps. Each expected row or match is traced from the fixture values.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using Kernel.Data;
using Kernel.Description;
using Xunit;

namespace DBSearch.Tests
{
    /// <summary>
    /// Pipes lead from stations, and a station may have an owning company:
    /// P1 (Length 120) from North Hub in Oslo, which has no owner;
    /// P2 (Length 40) from South in Bergen, owned by Acme (Staff 50);
    /// P3 with no length and no station.
    /// </summary>
    public class ProjectTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets its own model and data
        /// manager, and a test that adds objects or unit systems does not affect the others.
        /// </summary>
        DataModel model = new DataModel();
        Entity pipe, station;
        Kernel.Description.Attribute length, city, staff;
        RelationShip from;
        DataManager dm;
        DMObject pipe1, pipe2, pipe3;

        public ProjectTests() {
            pipe = model.AddEntity("Pipe", "Pipe");
            length = pipe.AddAttribute("Length", "Length", typeof(double), "m");
            // Type.Name gives the attribute codes "Int16", "Int32", "Int64", "DateTime", "Boolean"
            // and "Byte", which the theories and the criterion tests look up.
            foreach (Type type in new[] { typeof(short), typeof(int), typeof(long), typeof(DateTime), typeof(bool), typeof(byte) })
                pipe.AddAttribute(type.Name, type.Name, type);
            station = model.AddEntity("Station", "Station");
            city = station.AddAttribute("City", "City", typeof(string));
            // Only the Staff attribute is kept, for paths that run through From and then Owner.
            staff = model.AddEntity("Company", "Company").AddAttribute("Staff", "Staff", typeof(int));
            from = model.AddRelationShip("From", "From station");
            // No field keeps this relationship; the empty-link test reads it back through
            // model.RelationShips.
            model.AddRelationShip("Owner", "Owner");

            dm = new DataManager(model);
            // The creation order sets the IDs from the data manager's one counter: the company
            // gets 1, North Hub 2, South 3, and P1 to P3 get 4 to 6. It also sets the Pipe list
            // order P1, P2, P3, on which the row indexes and progress texts depend.
            DMObject acme = NewObject("Company", "Acme");
            acme.SetValue("Staff", 50);
            DMObject north = NewObject("Station", "North Hub");
            north.SetValue("City", "Oslo");
            DMObject south = NewObject("Station", "South");
            south.SetValue("City", "Bergen");
            south.SetLink("Owner", acme);
            pipe1 = NewObject("Pipe", "P1");
            pipe1.SetValue("Length", 120.0);
            pipe1.SetLink("From", north);
            pipe2 = NewObject("Pipe", "P2");
            pipe2.SetValue("Length", 40.0);
            pipe2.SetLink("From", south);
            // P3 has neither Length nor a From link, so conditions and path columns meet missing
            // values on it.
            pipe3 = NewObject("Pipe", "P3");
        }

        DMObject NewObject(string aEntity, string aName) {
            DMObject obj = dm.NewObject(aEntity);
            obj.SetValue("Name", aName);
            return obj;
        }

        /// <summary>
        /// The handler leaves aGoOn as it is, so a search runs through all objects.
        /// </summary>
        static void NoProgress(string aText, int aPercent, ref bool aGoOn) {
        }

        /// <summary>
        /// Returns the column names rather than the captions, such as "From.Owner.Staff".
        /// </summary>
        static string[] ColumnNames(Project aProject) {
            return aProject.Results.Columns.Cast<DataColumn>().Select(column => column.ColumnName).ToArray();
        }

        /// <summary>
        /// BinaryFormatter is obsolete, so its SYSLIB0011 warning is turned off. The stream is
        /// rewound before Deserialize; without that, reading would start at the end of the written
        /// data.
        /// </summary>
        static Project SaveAndLoad(Project aProject) {
#pragma warning disable SYSLIB0011
            BinaryFormatter formatter = new BinaryFormatter();
            using (MemoryStream stream = new MemoryStream()) {
                formatter.Serialize(stream, aProject);
                stream.Position = 0;
                return (Project)formatter.Deserialize(stream);
            }
#pragma warning restore SYSLIB0011
        }

        [Fact]
        public void ProjectAddsAndRemovesResultColumns() {
            Project project = new Project();
            // A new project already has ID and Name columns and does not count as changed.
            Assert.Equal(new[] { "ID", "Name" }, ColumnNames(project));
            Assert.False(project.Changed);

            // The column name joins the path and the attribute code with dots. The caption
            // brackets the names of the relationships and of the attribute, and the data type
            // comes from the attribute's ValueType.
            DataColumn column = project.AddColumn(staff, "From.Owner");
            Assert.Equal("From.Owner.Staff", column.ColumnName);
            Assert.Equal("[From station].[Owner].[Staff]", column.Caption);
            Assert.Equal(typeof(int), column.DataType);
            Assert.True(project.Changed);
            // Adding the same attribute with the same path again gives back the existing column.
            Assert.Same(column, project.AddColumn(staff, "From.Owner"));

            DataColumn link = project.AddColumn(from, string.Empty);
            Assert.Equal("[From station]", link.Caption);
            // A relationship column is text, whatever the linked entity is.
            Assert.Equal(typeof(string), link.DataType);
            // The first removal reports true and the second reports false, because the column is
            // already gone.
            Assert.True(project.RemoveColumn("From"));
            Assert.False(project.RemoveColumn("From"));
            Assert.Equal(new[] { "ID", "Name", "From.Owner.Staff" }, ColumnNames(project));
        }

        [Fact]
        public void GetCriterionGivesTheDescriptionBehindAColumn() {
            Project project = new Project();
            project.DataManager = dm;
            project.AddColumn(city, "From");
            project.AddColumn(from, string.Empty);
            Assert.Same(city, project.GetCriterion("From.City"));
            Assert.Same(from, project.GetCriterion("From"));
            // The built-in Name column has no description behind it, so it gives null.
            Assert.Null(project.GetCriterion("Name"));
        }

        [Theory]
        [InlineData("Name", typeof(TextAttributeCondition))]
        [InlineData("Int16", typeof(NumericAttributeCondition<short>))]
        [InlineData("Int32", typeof(NumericAttributeCondition<int>))]
        [InlineData("Int64", typeof(NumericAttributeCondition<long>))]
        [InlineData("Length", typeof(NumericAttributeCondition<double>))]
        [InlineData("DateTime", typeof(NumericAttributeCondition<DateTime>))]
        public void AddCriterionMakesTheConditionOfTheValueTypeOnce(string aCode, Type aConditionType) {
            Project project = new Project();
            CustomCondition condition = project.AddCriterion(pipe.Attributes[aCode], string.Empty);
            Assert.IsType(aConditionType, condition);
            Assert.Same(condition, project.AddCriterion(pipe.Attributes[aCode], string.Empty));
            Assert.NotSame(condition, project.AddCriterion(station.Attributes["Name"], "From"));
            Assert.Equal(2, project.Conditions.Count);
        }

        [Fact]
        public void AddCriterionMakesNoConditionForOtherCriteria() {
            Project project = new Project();
            // Boolean and Byte attributes and relationships give no condition. Nothing is added
            // and the project stays unchanged, so a search with no conditions keeps all three
            // pipes.
            Assert.Null(project.AddCriterion(pipe.Attributes["Boolean"], string.Empty));
            Assert.Null(project.AddCriterion(pipe.Attributes["Byte"], string.Empty));
            Assert.Null(project.AddCriterion(from, string.Empty));
            Assert.Empty(project.Conditions);
            Assert.False(project.Changed);
            Assert.True(project.Search(dm.GetObjects("Pipe"), NoProgress, null));
            Assert.Equal(3, project.Results.Rows.Count);
        }

        [Fact]
        public void TextConditionMatchesTheObjectAlongItsPath() {
            // With FindWhat "North" the condition matches by containment: P1's station "North Hub"
            // matches, P2's "South" does not, and P3 has no station at all.
            TextAttributeCondition condition = (TextAttributeCondition)new Project().AddCriterion(station.Attributes["Name"], "From");
            condition.FindWhat = "North";
            Assert.Equal("[From station].[Name] contains North", condition.Description);
            Assert.True(condition.IsSatisfy(pipe1));
            Assert.False(condition.IsSatisfy(pipe2));
            Assert.False(condition.IsSatisfy(pipe3));

            // Whole word shows as "=" and needs the whole value, so "North" no longer matches
            // "North Hub" but "North Hub" does.
            condition.MatchWholeWord = true;
            Assert.Equal("[From station].[Name] = North", condition.Description);
            Assert.False(condition.IsSatisfy(pipe1));
            condition.FindWhat = "North Hub";
            Assert.True(condition.IsSatisfy(pipe1));
        }

        [Theory]
        [InlineData(ComparisonType.Equal, "=", false, true, false)]
        [InlineData(ComparisonType.Greater, ">", false, false, true)]
        [InlineData(ComparisonType.GreaterThanOrEqual, ">=", false, true, true)]
        [InlineData(ComparisonType.Less, "<", true, false, false)]
        [InlineData(ComparisonType.LessThanOrEqual, "<=", true, true, false)]
        [InlineData(ComparisonType.NotEqual, "<>", true, false, true)]
        public void NumericConditionComparesByEachComparison(ComparisonType aComparison, string aText, bool aBelow, bool aSame, bool aAbove) {
            // With Value 120, P2 (40) is below and P1 (120) is the same; after Value becomes 40,
            // P1 is above. For GreaterThanOrEqual that gives 40 >= 120 false, 120 >= 120 true and
            // 120 >= 40 true. P3 has no length and fails under every comparison.
            NumericAttributeCondition<double> condition = (NumericAttributeCondition<double>)new Project().AddCriterion(length, string.Empty);
            condition.Comparison = aComparison;
            condition.Value = 120;
            Assert.Equal("[Length] " + aText + " 120", condition.Description);
            Assert.Equal(aBelow, condition.IsSatisfy(pipe2));
            Assert.Equal(aSame, condition.IsSatisfy(pipe1));
            Assert.False(condition.IsSatisfy(pipe3));
            condition.Value = 40;
            Assert.Equal(aAbove, condition.IsSatisfy(pipe1));
        }

        [Fact]
        public void EditOfAConditionRaisesDescriptionChangedAndMarksTheProject() {
            // The round trip gives a project whose Changed flag starts false, which a project that
            // has just had a criterion added would not have.
            Project saved = new Project();
            saved.AddCriterion(length, string.Empty);
            Project project = SaveAndLoad(saved);
            Assert.False(project.Changed);
            List<string> changes = new List<string>();
            project.Conditions[0].PropertyChanged += (sender, e) => changes.Add(e.PropertyName);
            ((NumericAttributeCondition<double>)project.Conditions[0]).Value = 5;
            // Setting Value raises PropertyChanged once, for Description only, and marks the
            // owning project changed.
            Assert.Equal(new[] { "Description" }, changes);
            Assert.True(project.Changed);
        }

        [Fact]
        public void ComparisonIsShownAndTypedByItsDescription() {
            CustomCondition condition = new Project().AddCriterion(length, string.Empty);
            // Comparison is shown through DescEnumConverter. It reads both the description text
            // ">=" and the member name "NotEqual", and it throws ArgumentException on any other
            // text.
            PropertyDescriptor property = TypeDescriptor.GetProperties(condition)["Comparison"];
            Assert.IsType<DescEnumConverter>(property.Converter);
            property.SetValue(condition, property.Converter.ConvertFromString(">="));
            Assert.Equal(">=", property.Converter.ConvertToString(property.GetValue(condition)));
            Assert.Equal(ComparisonType.NotEqual, property.Converter.ConvertFromString("NotEqual"));
            Assert.Throws<ArgumentException>(() => property.Converter.ConvertFromString("?"));
        }

        [Fact]
        public void SearchAddsARowForEachObjectThatMeetsAllConditions() {
            // The columns cover three cases: a path through a station, a path two links deep to
            // the owner, and an attribute that no pipe has set.
            Project project = new Project();
            project.AddColumn(city, "From");
            project.AddColumn(staff, "From.Owner");
            project.AddColumn(from, string.Empty);
            project.AddColumn(pipe.Attributes["Int32"], string.Empty);
            NumericAttributeCondition<double> longer = (NumericAttributeCondition<double>)project.AddCriterion(length, string.Empty);
            longer.Comparison = ComparisonType.Greater;
            longer.Value = 30;
            ((TextAttributeCondition)project.AddCriterion(city, "From")).FindWhat = "e";
            List<string> progress = new List<string>();

            Assert.True(project.Search(dm.GetObjects("Pipe"), delegate(string aText, int aPercent, ref bool aGoOn) {
                progress.Add(aText + " " + aPercent);
            }, null));
            // Progress is reported for every pipe, including the ones that fail. The percent is
            // the share done in whole numbers: 1 of 3 gives 33, 2 gives 66 and 3 gives 100.
            Assert.Equal(new[] { "P1 33", "P2 66", "P3 100" }, progress);
            Assert.Single(project.Results.Rows);
            // The row order follows the columns: ID, Name, the station's city, the owner's Staff,
            // the From link shown as the station name, and DBNull for the unset Int32.
            Assert.Equal(new object[] { pipe2.ID, "P2", "Bergen", 50, "South", DBNull.Value }, project.Results.Rows[0].ItemArray);
        }

        [Fact]
        public void SearchStopsWhenTheHandlerCancels() {
            Project project = new Project();
            // A first full search leaves three rows, which the cancelled search must not keep.
            project.Search(dm.GetObjects("Pipe"), NoProgress, null);
            int calls = 0;
            Assert.False(project.Search(dm.GetObjects("Pipe"), delegate(string aText, int aPercent, ref bool aGoOn) {
                // The second call sets aGoOn to false (2 < 2). Search then reports false, and only
                // P1's row is left, so the earlier rows were replaced.
                aGoOn = ++calls < 2;
            }, null));
            Assert.Single(project.Results.Rows);
        }

        [Fact]
        public void SearchGivesNullsWhereAPathHasAnEmptyLink() {
            Project project = new Project();
            project.AddColumn(staff, "From.Owner");
            // Both columns pass through From and then Owner. P1's station has no owner, and P3 has
            // no station.
            project.AddColumn(model.RelationShips["Owner"], "From");
            project.Search(dm.GetObjects("Pipe"), NoProgress, null);
            Assert.Equal(new object[] { pipe1.ID, "P1", DBNull.Value, DBNull.Value }, project.Results.Rows[0].ItemArray);
            Assert.Equal(new object[] { pipe3.ID, "P3", DBNull.Value, DBNull.Value }, project.Results.Rows[2].ItemArray);
        }

        [Fact]
        public void ValuesAreShownInTheProjectsUnitSystem() {
            UnitSystem millimetres = dm.NewUnitSystem();
            millimetres.SetValue("m", 1000.0);
            Project project = new Project();
            project.UnitSystem = millimetres;
            // A unit system set before a data manager reads back as null, yet the project keeps
            // it: once DataManager is set, the same object comes back.
            Assert.Null(project.UnitSystem);
            project.DataManager = dm;
            Assert.Same(millimetres, project.UnitSystem);
            project.AddColumn(length, string.Empty);
            project.Search(dm.GetObjects("Pipe"), NoProgress, null);
            // Factor 1000 for "m" turns P1's 120.0 into 120000.0, still a double.
            Assert.Equal(120000.0, project.Results.Rows[0]["Length"]);
        }

        [Fact]
        public void SavedProjectLoadsWithColumnsRowsAndConditions() {
            Project project = new Project();
            project.DataManager = dm;
            project.AddColumn(city, "From");
            NumericAttributeCondition<double> longer = (NumericAttributeCondition<double>)project.AddCriterion(length, string.Empty);
            longer.Comparison = ComparisonType.Greater;
            longer.Value = 100;
            TextAttributeCondition inOslo = (TextAttributeCondition)project.AddCriterion(city, "From");
            inOslo.FindWhat = "Oslo";
            inOslo.MatchWholeWord = true;
            // Only P1 is longer than 100 and leads from a station whose city is Oslo as a whole
            // word, so one row is found.
            project.Search(dm.GetObjects("Pipe"), NoProgress, null);
            Assert.Single(project.Results.Rows);

            Project loaded = SaveAndLoad(project);
            Assert.False(loaded.Changed);
            // The data manager is not kept through saving, while columns, captions, rows and
            // condition descriptions are. The loaded project is not marked changed.
            Assert.Null(loaded.DataManager);
            Assert.Equal(ColumnNames(project), ColumnNames(loaded));
            Assert.Equal("[From station].[City]", loaded.Results.Columns["From.City"].Caption);
            Assert.Equal(project.Results.Rows.Cast<DataRow>().Select(row => row.ItemArray), loaded.Results.Rows.Cast<DataRow>().Select(row => row.ItemArray));
            Assert.Equal(project.Conditions.Select(condition => condition.Description), loaded.Conditions.Select(condition => condition.Description));
            // Each loaded condition points back to the loaded project as its Owner.
            Assert.Same(loaded, loaded.Conditions[1].Owner);
            loaded.DataManager = dm;
            // Once a data manager is given again, the column name resolves to the same attribute
            // object from the model.
            Assert.Same(city, loaded.GetCriterion("From.City"));
        }
    }
}
