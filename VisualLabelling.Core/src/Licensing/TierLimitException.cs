using VisualLabelling.Core.Import;

namespace VisualLabelling.Core.Licensing;

/// <summary>
/// Thrown when an action goes beyond what the current licence tier allows.
/// </summary>
public sealed class TierLimitException : Exception
{
    /// <summary>
    /// Feature names which limit was hit, so callers can react to it without parsing the message.
    /// </summary>
    public TierLimitException(ProFeature feature, string message) : base(message) => Feature = feature;
    public ProFeature Feature { get; }
}
