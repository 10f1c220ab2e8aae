/*
 * Runs one search from start to end. It fills a DataManager with three stations and four pipes
 * that link to them, then gives a Project that data manager and a feet unit system. It then picks
 * the result columns and two conditions and calls Search. A column or criterion is named by an
 * attribute or relationship plus a dotted path of relationship codes that starts from the searched
 * object; here "From" reaches a pipe's station. Search passes each pipe to the progress handler
 * and leaves the matching rows in Results, which the last loops print.
 */
using System;
using System.Data;
using DBSearch;
using Kernel.Data;
using Kernel.Description;

namespace Example
{
    /// <summary>
    /// Does what a search window does: builds a small data store in the Kernel stand-in, then
    /// chooses columns and conditions, searches the pipes and prints the result rows.
    /// </summary>
    class Program
    {
        static void Main() {
            DataModel model = new DataModel();
            Entity pipe = model.AddEntity("Pipe", "Pipe");
            Kernel.Description.Attribute length = pipe.AddAttribute("Length", "Length", typeof(double), "m");
            Entity station = model.AddEntity("Station", "Station");
            Kernel.Description.Attribute city = station.AddAttribute("City", "City", typeof(string));
            RelationShip from = model.AddRelationShip("From", "From station");

            DataManager dm = new DataManager(model);
            UnitSystem feet = dm.NewUnitSystem();
            // The key is the unit name "m" that Length carries, so Length values shown in this
            // system are multiplied by this factor, turning 120 into about 393.7.
            feet.SetValue("m", 3.28084);
            string[] cities = { "Oslo", "Bergen", "Oslo" };
            for (int i = 0; i < cities.Length; i++) {
                DMObject st = dm.NewObject("Station");
                st.SetValue("Name", "Station " + (i + 1));
                st.SetValue("City", cities[i]);
            }
            double[] lengths = { 120, 45.5, 300, 80 };
            for (int i = 0; i < lengths.Length; i++) {
                DMObject p = dm.NewObject("Pipe");
                p.SetValue("Name", "Pipe " + (i + 1));
                p.SetValue("Length", lengths[i]);
                // i % 3 spreads the four pipes over the three stations in the order they were
                // created, so Pipe 4 leads from Station 1 again.
                p.SetLink("From", dm.GetObjects("Station")[i % 3]);
            }

            Project project = new Project();
            project.DataManager = dm;
            // This comes after DataManager because the tests show that a unit system set while no
            // data manager is set reads back as null.
            project.UnitSystem = feet;
            project.AddColumn(length, string.Empty);
            project.AddColumn(city, "From");
            // A relationship column holds the linked object as text, here the station's name.
            project.AddColumn(from, string.Empty);
            TextAttributeCondition inCity = (TextAttributeCondition)project.AddCriterion(city, "From");
            inCity.FindWhat = "Oslo";
            // With whole word set, the city must equal "Oslo" in full rather than only contain it.
            inCity.MatchWholeWord = true;
            NumericAttributeCondition<double> longer = (NumericAttributeCondition<double>)project.AddCriterion(length, string.Empty);
            longer.Comparison = ComparisonType.GreaterThanOrEqual;
            longer.Value = 100;
            foreach (CustomCondition condition in project.Conditions)
                Console.WriteLine("Condition: " + condition.Description);

            // The handler never clears aGoOn, so the search visits every pipe.
            project.Search(dm.GetObjects("Pipe"), delegate(string aText, int aPercent, ref bool aGoOn) {
                Console.WriteLine("{0,3}% {1}", aPercent, aText);
            }, null);

            foreach (DataColumn column in project.Results.Columns)
                Console.Write("{0,-22}", column.Caption);
            Console.WriteLine();
            foreach (DataRow row in project.Results.Rows) {
                foreach (object value in row.ItemArray)
                    Console.Write("{0,-22}", value);
                Console.WriteLine();
            }
        }
    }
}
