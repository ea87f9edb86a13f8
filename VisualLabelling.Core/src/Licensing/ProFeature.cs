/*
 * Three feature identifiers with no explicit values, so their numbers follow declaration order.
 */
namespace VisualLabelling.Core.Licensing;

public enum ProFeature
{
    MultipleProjects,
    MultipleLabels,
    FullVideoLength,
}
