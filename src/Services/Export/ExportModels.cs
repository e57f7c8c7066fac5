namespace ObsaRex.Services.Export;

/// <summary>Progress snapshot during an export. Folder/Messages are cumulative counters.</summary>
public sealed record ExportProgress(
    string Stage,     // "folders" | "messages" | "done"
    int Folders,
    int Messages,
    long Bytes,
    string Current);

/// <summary>Result of a completed export.</summary>
public sealed record ExportResult(
    int Folders,
    int Messages,
    int Failures,
    long Bytes,
    bool HasLoss);
