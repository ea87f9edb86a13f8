/*
 * Tells apart two media sources: a single video or a sequence of images.
 */
namespace VisualLabelling.Core.Models;

public enum MediaKind
{
    Video,
    ImageSequence,
}
