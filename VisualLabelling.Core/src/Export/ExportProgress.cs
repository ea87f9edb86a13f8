namespace VisualLabelling.Core.Export;

/// <summary>Progress report for a running export.</summary>
public sealed record ExportProgress(string Phase, int Current, int Total);
