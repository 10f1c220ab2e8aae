/*
 * Defines search conditions that test a DMObject against one attribute, plus an enum converter
 * that shows enum values by their Description text. CustomCondition holds the project, the
 * attribute's Code, a dot-separated relationship path and a bracketed display name built once in
 * the constructor. NewCondition chooses a text or generic numeric subclass from the attribute's
 * value type, and Find reuses an existing condition with the same code and path. Each subclass's
 * IsSatisfy first follows PathToObject with ObjectByPath and then compares. Every configuration
 * setter calls DescriptionChanged, which flags the owning project as changed and raises
 * PropertyChanged for "Description".
 */
using System;

using Kernel.Description;

using Kernel.Data;
using Kernel;

using System.ComponentModel;


namespace DBSearch
{

/// <summary>
/// Абстрактный класс пользовательского условия
/// </summary>
    [Serializable]
    public abstract class  CustomCondition : System.ComponentModel.INotifyPropertyChanged, IDisposable
    {
    private Project owner;
    /// <summary>
    /// criterion keeps only the description's Code, which is what GetValue, GetAsString and Find
    /// use.
    /// </summary>
    private string criterion, pathToObject;
/// <summary>
/// Built once in the constructor, so later renames of the attribute or relationships do not show up
/// in Description.
/// </summary>
protected string criterionName;
        /// <summary>
/// Описание условия
/// </summary>
        [Category("Description")]
        public abstract string Description {get;}

        /// <summary>
/// Признак соответствия условию
/// </summary>
/// <param name="aObject"></param>
/// <returns></returns>
        public abstract bool IsSatisfy (DMObject aObject);


    public CustomCondition(Project aOwner, CustomDescription aCriterion, string aPathToObject)
    {
    owner = aOwner;
    criterion = aCriterion.Code;
    pathToObject = aPathToObject;
	// aCriterion is dereferenced here and in GetCriterionName, so it cannot be null.
	criterionName = GetCriterionName(aCriterion, aPathToObject);
    }

    /// <summary>
/// Возвращает имя атрибута, включая путь до него, по его коду и пути
/// </summary>
/// <param name="aCriterion"></param>
/// <param name="aPathToObject"></param>
/// <returns></returns>
    public static string GetCriterionName(CustomDescription aCriterion, string aPathToObject)
    {
	// Each path segment is a key into DataModel.RelationShips. For example, path "A.B" with
	// relationship names Order and Client and attribute name Sum gives "[Order].[Client].[Sum]".
	// An empty path gives just "[Sum]".
	string s = string.Empty;
	if (aPathToObject != string.Empty)
	    {
	    foreach (string path in aPathToObject.Split(new char[] {'.'}))
		{
		if (s != string.Empty) s += ".";
		s += "[" + aCriterion.DataModel.RelationShips[path].Name + "]";
		}
	    }
	if (s != string.Empty) s += ".";
	s  += "[" + aCriterion.Name + "]";
	
	return s;
    }
		
						
    /// <summary>
/// Соответствующий проект
/// </summary>
        [Browsable(false)]
        public Project Owner
    {
        get {return owner;}
    }

    /// <summary>
/// Путь к объекту
/// </summary>
        [Browsable(false)]
    public string PathToObject
    {
        get {return pathToObject;}
    }

    #region Свойства

    /// <summary>
/// Описание, на которое настраивается условие
/// </summary>
        [Category("Description")]
        public string Criterion
    {
        get {return criterion;}
    }
	
    #endregion Свойства

    /// <summary>
/// Создает новое условие, соответствующее описанию атрибута
/// </summary>
/// <param name="aCriterion"></param>
/// <returns></returns>
    public static CustomCondition NewCondition(Project aOwner, CustomDescription aCriterion, string aPathToObject)
    {
    // Only Attribute descriptions get a condition. Boolean, Byte, any other type code and
    // non-attribute descriptions all return null, so callers must handle null.
    if (aCriterion is Kernel.Description.Attribute)
    
	switch (Type.GetTypeCode((aCriterion as Kernel.Description.Attribute).ValueType))
	{
        case TypeCode.Int16:  
			return new NumericAttributeCondition<Int16>(aOwner, aCriterion, aPathToObject);
        case TypeCode.Int32:  
			return new NumericAttributeCondition<Int32>(aOwner, aCriterion, aPathToObject);
        case TypeCode.Int64:  
			return new NumericAttributeCondition<Int64>(aOwner, aCriterion , aPathToObject);
        case TypeCode.Double:  
			return new NumericAttributeCondition<Double>( aOwner, aCriterion , aPathToObject);
        case TypeCode.String:  
			return new TextAttributeCondition(aOwner, aCriterion , aPathToObject);
       case TypeCode.Boolean:  
		return null;
       case TypeCode.Byte:  
		return null;
        case TypeCode.DateTime:  
	// DateTime reuses the numeric condition because that condition compares only through
	// IComparable.
	return new NumericAttributeCondition<DateTime>(aOwner, aCriterion , aPathToObject);
       default:
		return null;
        } 

	return null;

    }

    /// <summary>
/// Поиск пользовательского условия в списке по описанию и пути
/// </summary>
/// <param name="aList"></param>
/// <param name="aCriterion"></param>
/// <param name="aPathToObject"></param>
/// <returns></returns>
    public static CustomCondition Find(System.Collections.IList  aList, CustomDescription aCriterion, string aPathToObject)
    
    {
    // Every list item is cast to CustomCondition, so the list may hold nothing else. The first
    // item matching both code and path wins, and null means none matched.
    foreach (CustomCondition item in  aList)	
    if ((item.Criterion == aCriterion.Code) && item.pathToObject == aPathToObject)
    return item;
    return null;
    }
    #region INotifyPropertyChanged Members

    /// <summary>
    /// Keeps the event's subscribers out of the serialized state of the condition.
    /// </summary>
    [field:NonSerialized]
public event PropertyChangedEventHandler PropertyChanged;


    /// <summary>
    /// Owner must be set, since the project is flagged as modified before listeners are notified.
    /// </summary>
    protected void DescriptionChanged()
    {
	Owner.Changed = true;
    if (PropertyChanged != null)
    PropertyChanged.Invoke(this, new PropertyChangedEventArgs("Description"));
    }

    #endregion

    #region IDisposable Members

    public void Dispose()
    {
    }

    #endregion
}


/// <summary>
/// Пользовательское условие для атрибута с текстовым значением
/// </summary>
[Serializable]
public class TextAttributeCondition : CustomCondition
{
    public TextAttributeCondition(Project aOwner, CustomDescription aCriterion, string aPathToObject) : base(aOwner, aCriterion, aPathToObject)
    {


    }
bool matchWholeWord;
/// <summary>
/// findWhat starts empty, and Contains("") is true, so a fresh condition matches every object whose
/// value string is non-null.
/// </summary>
string findWhat = string.Empty;

[Category("Configuration")]
[DisplayName("Match whole word")]
public bool MatchWholeWord
{
    // When true, the whole value must equal FindWhat; no word-boundary check is made.
    get {return matchWholeWord;}
    set {matchWholeWord = value; DescriptionChanged();}
}

        public override string Description
{
            // Yields text such as "[Name] contains abc" or, when MatchWholeWord is set, "[Name] =
            // abc".
            get {return string.Format("{0} {1} {2}", criterionName, MatchWholeWord ? "=" : "contains", FindWhat);}
}

[Category("Configuration")]
[DisplayName("Find what")]
public string FindWhat
{
    get {return findWhat;}
    set {findWhat = value; DescriptionChanged();}
}

public override bool IsSatisfy (DMObject aObject)

{
// Navigation replaces aObject, and a null object at the end of the path counts as no match. Both
// string comparisons are ordinal and case-sensitive.
if (PathToObject != string.Empty) aObject = aObject.ObjectByPath(PathToObject);
if (aObject != null) 
{
string compared = aObject.GetAsString(Criterion);
if (!MatchWholeWord)
return compared.Contains(FindWhat);
else
return compared.Equals(FindWhat);
}
return false;

}
}

/// <summary>
/// Конвертер перечисления, чтобы можно было отображать описания его элементов
/// </summary>
public class DescEnumConverter : EnumConverter
 {
     public DescEnumConverter(Type type) : base(type)
	{
	}
     
     public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
	{
	// Only string is offered, both as a target here and as a source in CanConvertFrom.
	return destinationType == typeof(string);
	}
     
     public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
	{
	return sourceType == typeof(string);
	}
     
     public override object ConvertFrom(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value)
	{
        // The text is matched first against each field's Description. If no Description matches,
        // it is parsed as the member name, and Enum.Parse throws if that also fails.
        foreach (System.Reflection.FieldInfo field in EnumType.GetFields())
	    {
	    DescriptionAttribute descAttr = (DescriptionAttribute)System.Attribute.GetCustomAttribute(field, typeof(DescriptionAttribute));
	    if (descAttr != null && (string) value == descAttr.Description)
		return  Enum.Parse(EnumType , field.Name);
	    }

	return Enum.Parse(EnumType, (string) value);
	}
     
     public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType)
	{
	// destinationType is ignored, because CanConvertTo admits only string.
	return GetDescription(EnumType, (Enum)value);
	}

    public static string GetDescription(Type aEnumType, Enum aValue)
	{
	DescriptionAttribute descAttr = (DescriptionAttribute)System.Attribute.GetCustomAttribute(aEnumType.GetField(Enum.GetName(aEnumType, aValue)), typeof(DescriptionAttribute));

	// Members without a Description attribute fall back to their plain name.
	if (descAttr != null)
	    return descAttr.Description;
	else
	    return aValue.ToString();
	}

 }


 /// <summary>
/// Пользовательское условие для атрибута с числовым значением
/// </summary>
[Serializable]
public class NumericAttributeCondition<T> : CustomCondition

    {
    /// <summary>
    /// Starts at default(T), for example 0 or DateTime.MinValue.
    /// </summary>
    private T  value;
    private ComparisonType comparison;


    public NumericAttributeCondition(Project aOwner, CustomDescription aCriterion, string aPathToObject) : base(aOwner, aCriterion , aPathToObject )
    {
    }

    /// <summary>
/// Значение, с которым будет сравниваться
/// </summary>
    public T Value
    {
        get {return value;}
        set {this.value = value; DescriptionChanged();}
    }
    
    /// <summary>
/// Вид сравнения
/// </summary>
    [TypeConverter(typeof(DescEnumConverter))]
    public ComparisonType Comparison
    {
        get {return comparison;}
        set {comparison = value;DescriptionChanged();}
    }
    /// <summary>
/// Описание
/// </summary>
            public override string Description
	{
	    // Yields text such as "[Sum] <Description of Comparison> 100".
	    get {return string.Format("{0} {1} {2}", criterionName, DescEnumConverter.GetDescription(typeof(ComparisonType), Comparison), Value );}
	}
	

public override bool IsSatisfy (DMObject aObject)

{
if (PathToObject != string.Empty) aObject = aObject.ObjectByPath(PathToObject);
if (aObject != null) 
{
object val = aObject.GetValue(Criterion, false);
// A missing value never satisfies the condition, whatever the comparison.
if (val == null) return false;
// The sign is taken as Value compared with the object's value, so the cases below read it
// reversed. For example, with Value 10 and a stored 15, result is negative, and Greater returns
// true because 15 > 10. val must be of type T, because the built-in CompareTo(object) throws for a
// different type.
int result = (Value as IComparable).CompareTo(val);
switch (Comparison)
    {
    case ComparisonType.Equal:return result == 0;
    case ComparisonType.Greater:return result < 0;
    case ComparisonType.GreaterThanOrEqual:return result<= 0;
    case ComparisonType.Less:return result > 0;
    case ComparisonType.LessThanOrEqual:return result >= 0;
    case ComparisonType.NotEqual:return result != 0;
    }
}
// Reached when the path leads to no object or Comparison matches none of the cases.
return false;

}

	
    }

}
