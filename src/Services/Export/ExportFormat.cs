namespace ObsaRex.Services.Export;

/// <summary>Selects both the export pipeline and the file-naming/separator style.</summary>
public enum ExportFormat
{
    /// <summary>
    /// FileTreeExporter does not handle Pst; its ExportAsync throws for it.
    /// </summary>
    Pst,    // native PST
    Eml,    // file tree of one .eml per message
    Mbox,   // file tree of one .mbox per folder
    /// <summary>
    /// Each file is converted from the message's MIME, so sizes differ from the source bytes.
    /// </summary>
    Msg,    // file tree of one .msg per message (EML->MSG converter)
}

/// <summary>Small extensions used by the export pipeline: <see cref="Extension"/> for output
/// file names and <see cref="IsDirectory"/> to tell the file-tree formats apart from PST.</summary>
public static class ExportFormatInfo
{
    /// <summary>The file extension for this format, including the leading dot.</summary>
    public static string Extension(this ExportFormat f) => f switch
    {
        ExportFormat.Pst => ".pst", ExportFormat.Eml => ".eml",
        ExportFormat.Mbox => ".mbox", ExportFormat.Msg => ".msg",
        _ => ""
    };

    /// <summary>True for the file-tree formats (EML/Mbox/Msg); false for the single-file PST format.</summary>
    public static bool IsDirectory(this ExportFormat f) => f is ExportFormat.Eml or ExportFormat.Mbox or ExportFormat.Msg;
}
