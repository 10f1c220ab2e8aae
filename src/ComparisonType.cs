using System.ComponentModel;

namespace DBSearch
{
    /// <summary>
    /// The comparisons of a numeric condition, shown by their description texts.
    /// </summary>
    public enum ComparisonType
    {
        [Description("=")]
        Equal,
        [Description(">")]
        Greater,
        [Description(">=")]
        GreaterThanOrEqual,
        [Description("<")]
        Less,
        [Description("<=")]
        LessThanOrEqual,
        [Description("<>")]
        NotEqual
    }
}
