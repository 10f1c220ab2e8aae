/*
 * Holds a search over DMObject lists: a list of conditions that filter objects and a DataTable
 * whose columns say which values to record for each match. Each column carries its recipe in
 * ExtendedProperties (Criterion, PathToObject, ValueType and, for attributes, Entity), which
 * GetValue and GetCriterion read back. Search clears the rows, keeps an object only if every
 * condition holds, and fills one row per match through GetValue. The changed flag and DataManager
 * are not serialized, so after loading, DataManager must be assigned before UnitSystem,
 * GetCriterion or attribute values can be resolved.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Kernel.Data;
using Kernel.Description;

namespace DBSearch
{
    [Serializable]
    public class Project : IDisposable
    {
        [NonSerialized]
        bool changed;
        [NonSerialized]
        DataManager dataManager;

        long unitSystem;
        List<CustomCondition> conditions = new List<CustomCondition>();
        DataTable results = new DataTable();

        /// <summary>
        /// Every project starts with an ID column and a Name attribute column; changed is reset
        /// afterwards because AddColumn sets it.
        /// </summary>
        public Project() {
            AddColumn("ID", string.Empty, "[ID]", "ID", typeof(long));
            AddColumn("Name", string.Empty, "[Name]", "Attr", typeof(string));

            changed = false;
        }

        /// <summary>
        /// The column name is the criterion alone, or path and criterion joined by a dot, so "Name"
        /// under path "Owner" becomes "Owner.Name". A name already present returns the existing
        /// column untouched and leaves changed as it was.
        /// </summary>
        private DataColumn AddColumn(string aCriterion, string aPathToObject, string aCaption, string aValueType, Type aDataType) {
            string columnName = (aPathToObject == string.Empty) ? aCriterion : aPathToObject + "." + aCriterion;
            if (results.Columns.Contains(columnName))
                return results.Columns[columnName];
            DataColumn col = new DataColumn();
            changed = true;
            col.ColumnName = columnName;
            col.ExtendedProperties.Add("Criterion", aCriterion);
            col.ExtendedProperties.Add("PathToObject", aPathToObject);
            col.ExtendedProperties.Add("ValueType", aValueType);
            col.Caption = aCaption;
            col.DataType = aDataType;
            results.Columns.Add(col);

            return col;
        }

        public DataTable Results
        {
            get { return results; }
        }

        public List<CustomCondition> Conditions
        {
            get { return conditions; }
        }

        public DataColumn AddColumn(CustomDescription aCriterion, string aPathToObject) {
            // An Attribute gives an "Attr" column typed by its ValueType; any other description
            // gives an "RS" column holding text.
            DataColumn col = AddColumn(aCriterion.Code, aPathToObject, CustomCondition.GetCriterionName(aCriterion, aPathToObject),
                ((aCriterion is Kernel.Description.Attribute) ? "Attr" : "RS"), ((aCriterion is Kernel.Description.Attribute) ? (aCriterion as Kernel.Description.Attribute).ValueType : typeof(string)));
            // Entity is recorded only when the column is first created, and GetCriterion needs it
            // to find the attribute again.
            if (aCriterion is Kernel.Description.Attribute && !col.ExtendedProperties.ContainsKey("Entity"))
                col.ExtendedProperties.Add("Entity", (aCriterion as Kernel.Description.Attribute).Entity);
            return col;
        }

        /// <summary>
        /// An "ID" column returns the object's own ID and ignores the path. Otherwise the path is
        /// followed first, and a missing object yields DBNull.
        /// </summary>
        public object GetValue(DataColumn aColumn, DMObject aObject) {
            if ((string)aColumn.ExtendedProperties["ValueType"] == "ID")
                return aObject.ID;
            string path = (string)aColumn.ExtendedProperties["PathToObject"];
            if (path != string.Empty)
                aObject = aObject.ObjectByPath(path);
            if (aObject != null) {
                string crit = (string)aColumn.ExtendedProperties["Criterion"];
                if ((string)aColumn.ExtendedProperties["ValueType"] == "Attr") {
                    // The raw value is passed through the current UnitSystem before it is stored.
                    return Kernel.Data.UnitSystem.GetValueInUS(UnitSystem, aObject.Descriptor.Attributes[crit], aObject.GetValue(crit));
                }
                else {
                    // For a relationship column the linked object's text is stored, or DBNull when
                    // nothing is linked.
                    aObject = aObject.GetLink(crit).Object;
                    if (aObject != null)
                        return aObject.ToString();
                    else return DBNull.Value;
                }
            }
            else return DBNull.Value;
        }

        /// <summary>
        /// Resolves a column back to its description through DataManager.DataModel; ID columns and
        /// attribute columns without an Entity return null.
        /// </summary>
        public CustomDescription GetCriterion(string aColumnName) {
            DataColumn column = results.Columns[aColumnName];
            if (column.ExtendedProperties["ValueType"].Equals("RS")) {
                return DataManager.DataModel.RelationShips[column.ExtendedProperties["Criterion"].ToString()];
            }
            else if (column.ExtendedProperties["ValueType"].Equals("Attr")) {
                if (column.ExtendedProperties.ContainsKey("Entity")) {
                    return DataManager.DataModel.Entities[column.ExtendedProperties["Entity"].ToString()].Attributes[column.ExtendedProperties["Criterion"].ToString()];
                }
            }
            return null;
        }

        public bool RemoveColumn(string aName) {
            DataColumn column = Results.Columns[aName];
            if (Results.Columns.CanRemove(column)) {
                Results.Columns.Remove(column);
                column.Dispose();
                changed = true;
                return true;
            }
            else return false;
        }

        /// <summary>
        /// An existing condition with the same criterion and path is reused. When NewCondition
        /// returns null, nothing is added and null is returned.
        /// </summary>
        public CustomCondition AddCriterion(CustomDescription aCriteria, string aPathToObject) {
            CustomCondition rez = CustomCondition.Find(conditions, aCriteria, aPathToObject);
            if (rez == null) {
                rez = CustomCondition.NewCondition(this, aCriteria, aPathToObject);
                if (rez == null)
                    return null;
                conditions.Add(rez);
                changed = true;
            }
            return rez;
        }

        /// <summary>
        /// Returns false when the progress callback cancels; rows added before the cancel stay in
        /// the table.
        /// </summary>
        public bool Search(DMObjectList aList, Kernel.Action.OnProgressEvent aOnProgress, AllowUnloadObject unloadFilter) {
            bool goon = true;
            results.Rows.Clear();
            changed = true;
            foreach (DMObject obj in aList) {
                // The percent comes from the object's Index, not the loop position: Index 4 in a
                // list of 10 reports 50.
                aOnProgress(obj.ToString(), (obj.Index + 1) * 100 / aList.Count, ref goon);
                if (!goon)
                    break;
                bool satisfies = true;
                // Conditions are checked in list order, and checking stops at the first one that
                // fails.
                foreach (CustomCondition condition in conditions) {
                    satisfies = satisfies && condition.IsSatisfy(obj);
                    if (!satisfies)
                        break;
                }
                if (satisfies) {
                    DataRow newRow = results.NewRow();
                    newRow.BeginEdit();
                    foreach (DataColumn column in results.Columns)
                        newRow[column] = GetValue(column, obj);
                    newRow.EndEdit();
                    results.Rows.Add(newRow);
                }
            }
            return goon;
        }

        public bool Changed
        {
            get { return changed; }
            internal set { changed = value; }
        }

        public DataManager DataManager
        {
            get { return dataManager; }
            set { dataManager = value; }
        }

        public Kernel.Data.UnitSystem UnitSystem
        {
            get
            {
                if (dataManager == null) return null;
                // The stored ID is looked up in the "DM_UnitSystems" object list.
                return dataManager.GetObjects("DM_UnitSystems").GetObject(unitSystem) as Kernel.Data.UnitSystem;
            }
            set
            {
                // A null unit system is stored as -1.
                unitSystem = (value != null) ? value.ID : -1;
            }
        }

        private void RefreshColumnsCaption() {

        }

        #region IDisposable Members

        /// <summary>
        /// Releases the table and clears the reference, so the project must not be used afterwards.
        /// </summary>
        public void Dispose() {
            results.Dispose();
            results = null;
        }

        #endregion
    }
}
