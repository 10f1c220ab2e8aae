// Stand-in for the Kernel data framework (Kernel.Description, Kernel.Data, Kernel.Action), which
// can't be had: a small in-memory replacement with only the members that DBSearch uses, plus the
// least that its example and tests need to build a data model and objects.
using System;
using System.Collections.Generic;
using Kernel.Description;

namespace Kernel.Description
{
    public class CustomDescription
    {
        DataModel dataModel;
        string code, name;

        internal CustomDescription(DataModel aDataModel, string aCode, string aName) {
            dataModel = aDataModel;
            code = aCode;
            name = aName;
        }

        public DataModel DataModel
        {
            get { return dataModel; }
        }

        public string Code
        {
            get { return code; }
        }

        public string Name
        {
            get { return name; }
        }
    }

    public class Attribute : CustomDescription
    {
        Type valueType;
        string entity, unit;

        internal Attribute(Entity aEntity, string aCode, string aName, Type aValueType, string aUnit)
            : base(aEntity.DataModel, aCode, aName) {
            entity = aEntity.Code;
            valueType = aValueType;
            unit = aUnit;
        }

        public Type ValueType
        {
            get { return valueType; }
        }

        /// <summary>
        /// The code of the entity that owns the attribute.
        /// </summary>
        public string Entity
        {
            get { return entity; }
        }

        /// <summary>
        /// The unit name, whose factor a unit system keeps.
        /// </summary>
        public string Unit
        {
            get { return unit; }
        }
    }

    public class RelationShip : CustomDescription
    {
        internal RelationShip(DataModel aDataModel, string aCode, string aName) : base(aDataModel, aCode, aName) {
        }
    }

    public class Entity : CustomDescription
    {
        Dictionary<string, Attribute> attributes = new Dictionary<string, Attribute>();

        internal Entity(DataModel aDataModel, string aCode, string aName) : base(aDataModel, aCode, aName) {
            AddAttribute("Name", "Name", typeof(string));
        }

        public Dictionary<string, Attribute> Attributes
        {
            get { return attributes; }
        }

        public Attribute AddAttribute(string aCode, string aName, Type aValueType, string aUnit = "") {
            Attribute attr = new Attribute(this, aCode, aName, aValueType, aUnit);
            attributes.Add(aCode, attr);
            return attr;
        }
    }

    public class DataModel
    {
        Dictionary<string, Entity> entities = new Dictionary<string, Entity>();
        Dictionary<string, RelationShip> relationShips = new Dictionary<string, RelationShip>();

        public Dictionary<string, Entity> Entities
        {
            get { return entities; }
        }

        public Dictionary<string, RelationShip> RelationShips
        {
            get { return relationShips; }
        }

        public Entity AddEntity(string aCode, string aName) {
            Entity entity = new Entity(this, aCode, aName);
            entities.Add(aCode, entity);
            return entity;
        }

        public RelationShip AddRelationShip(string aCode, string aName) {
            RelationShip rs = new RelationShip(this, aCode, aName);
            relationShips.Add(aCode, rs);
            return rs;
        }
    }
}

namespace Kernel.Data
{
    public delegate bool AllowUnloadObject(DMObject aObject);

    public class DMLink
    {
        DMObject linked;

        internal DMLink(DMObject aObject) {
            linked = aObject;
        }

        /// <summary>
        /// The linked object, null when nothing is linked.
        /// </summary>
        public DMObject Object
        {
            get { return linked; }
        }
    }

    public class DMObject
    {
        long id;
        int index;
        Entity descriptor;
        Dictionary<string, object> values = new Dictionary<string, object>();
        Dictionary<string, DMObject> links = new Dictionary<string, DMObject>();

        internal DMObject(Entity aDescriptor) {
            descriptor = aDescriptor;
        }

        /// <summary>
        /// Unique in its DataManager, counting from 1.
        /// </summary>
        public long ID
        {
            get { return id; }
            internal set { id = value; }
        }

        /// <summary>
        /// The place in its list, counting from 0.
        /// </summary>
        public int Index
        {
            get { return index; }
            internal set { index = value; }
        }

        public Entity Descriptor
        {
            get { return descriptor; }
        }

        public void SetValue(string aCode, object aValue) {
            values[aCode] = aValue;
        }

        public object GetValue(string aCode) {
            return GetValue(aCode, true);
        }

        /// <summary>
        /// Where there is no value, gives DBNull when aDBNull is set, else null.
        /// </summary>
        public object GetValue(string aCode, bool aDBNull) {
            object value;
            if (values.TryGetValue(aCode, out value) && value != null)
                return value;
            return aDBNull ? DBNull.Value : null;
        }

        public string GetAsString(string aCode) {
            object value = GetValue(aCode, false);
            return (value != null) ? value.ToString() : string.Empty;
        }

        public void SetLink(string aCode, DMObject aObject) {
            links[aCode] = aObject;
        }

        public DMLink GetLink(string aCode) {
            DMObject linked;
            links.TryGetValue(aCode, out linked);
            return new DMLink(linked);
        }

        /// <summary>
        /// Follows the links of a dotted path of relationship codes; null when one is empty.
        /// </summary>
        public DMObject ObjectByPath(string aPath) {
            DMObject obj = this;
            foreach (string code in aPath.Split('.')) {
                obj = obj.GetLink(code).Object;
                if (obj == null)
                    break;
            }
            return obj;
        }

        public override string ToString() {
            return GetAsString("Name");
        }
    }

    public class DMObjectList : List<DMObject>
    {
        public DMObject GetObject(long aID) {
            return Find(delegate(DMObject obj) { return obj.ID == aID; });
        }
    }

    /// <summary>
    /// Keeps, as its values, a factor for each unit name.
    /// </summary>
    public class UnitSystem : DMObject
    {
        internal UnitSystem() : base(null) {
        }

        public static object GetValueInUS(UnitSystem aUnitSystem, Kernel.Description.Attribute aAttribute, object aValue) {
            if (aUnitSystem == null || aAttribute == null || aValue == null)
                return aValue;
            TypeCode code = Type.GetTypeCode(aValue.GetType());
            object factor = aUnitSystem.GetValue(aAttribute.Unit, false);
            if (code < TypeCode.SByte || code > TypeCode.Decimal || factor == null)
                return aValue;
            return Convert.ChangeType(Convert.ToDouble(aValue) * Convert.ToDouble(factor), code);
        }
    }

    public class DataManager
    {
        DataModel dataModel;
        Dictionary<string, DMObjectList> lists = new Dictionary<string, DMObjectList>();
        long lastID;

        public DataManager(DataModel aDataModel) {
            dataModel = aDataModel;
        }

        public DataModel DataModel
        {
            get { return dataModel; }
        }

        /// <summary>
        /// The list of the objects of an entity, or of the unit systems ("DM_UnitSystems").
        /// </summary>
        public DMObjectList GetObjects(string aCode) {
            DMObjectList list;
            if (!lists.TryGetValue(aCode, out list))
                lists.Add(aCode, list = new DMObjectList());
            return list;
        }

        public DMObject NewObject(string aEntity) {
            return Add(new DMObject(dataModel.Entities[aEntity]), aEntity);
        }

        public UnitSystem NewUnitSystem() {
            return (UnitSystem)Add(new UnitSystem(), "DM_UnitSystems");
        }

        DMObject Add(DMObject aObject, string aList) {
            DMObjectList list = GetObjects(aList);
            aObject.ID = ++lastID;
            aObject.Index = list.Count;
            list.Add(aObject);
            return aObject;
        }
    }
}

namespace Kernel.Action
{
    public delegate void OnProgressEvent(string aText, int aPercent, ref bool aGoOn);
}
