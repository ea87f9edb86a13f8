namespace VisualLabelling.Core.Models;

/// <summary>
/// Stored-type tag for a per-box attribute value.
/// </summary>
public enum AttributeValueType
{
    /// <summary>
    /// Implicitly numbered from zero, so reordering members changes their numeric values.
    /// </summary>
    Bool,
    Enum,
    Text,
    Number,
}
