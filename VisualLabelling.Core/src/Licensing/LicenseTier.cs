/*
 * Two tiers with fixed integer values, so a default-initialized tier is Free.
 */
namespace VisualLabelling.Core.Licensing;

public enum LicenseTier
{
    Free = 0,
    Pro = 1,
}
