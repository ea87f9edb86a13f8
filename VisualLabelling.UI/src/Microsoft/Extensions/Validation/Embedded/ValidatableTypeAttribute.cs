using global::System;

namespace Microsoft.Extensions.Validation.Embedded;

/// <summary>
/// A marker attribute with no members; it only flags classes.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
internal sealed class ValidatableTypeAttribute : Attribute
{
}
