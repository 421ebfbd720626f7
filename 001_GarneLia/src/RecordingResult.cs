namespace GarneLia;

/// <summary>Location and content of a finished recording.</summary>
/// <param name="Directory">The recording directory.</param>
/// <param name="ManifestPath">Full path of manifest.json.</param>
/// <param name="ViewerPath">Full path of the self-contained viewer.html.</param>
/// <param name="Manifest">The written manifest.</param>
public sealed record RecordingResult(
    string Directory,
    string ManifestPath,
    string ViewerPath,
    RecordingManifest Manifest);
