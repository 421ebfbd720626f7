namespace StrahlenklinikClient.Services;

/// <summary>
/// State of the end-of-session upload of a marked screen recording.
/// </summary>
public enum RecordingUploadStatus
{
    /// <summary>Nothing to do.</summary>
    Skipped,

    /// <summary>Clip uploaded to the configured target.</summary>
    Uploaded,

    /// <summary>No usable target, or the upload failed.</summary>
    Failed,
}
