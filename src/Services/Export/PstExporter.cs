using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ObsaRex.Services.Graph;
using PstFile;

namespace ObsaRex.Services.Export;

/// <summary>Exports a mailbox into one PST file: the folder tree as PST folders, each message
/// handed over as its untouched MIME. Walks the mailbox with FileTreeExporter's walker, so the
/// Graph calls, retries, counters and progress are those of the file exporters.</summary>
public sealed class PstExporter
{
    private readonly FileTreeExporter _walker;
    public PstExporter(GraphMailService graph) => _walker = new FileTreeExporter(graph);

    /// <summary>
    /// Exports the mailbox at <paramref name="mailboxAddress"/> into <paramref name="pstPath"/>,
    /// overwriting it. A message that cannot be fetched or written counts in Failures and the
    /// export goes on; cancelling stops it, leaving the file closed with what was written.
    /// </summary>
    public async Task<ExportResult> ExportAsync(string mailboxAddress, bool shared, string pstPath,
        IProgress<ExportProgress> progress, CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(pstPath))!);
        using var pst = new PstWriter(pstPath);
        // The MIME goes in as fetched, so nothing is lost and HasLoss stays false as for the file
        // tree; bytes count the MIME handed over.
        return await _walker.WalkAsync(mailboxAddress, shared, progress, ct,
            (parent, _, name) => pst.AddFolder((PstFolder?)parent, name),
            (folder, mime, _, _, _, _) => { pst.AddMessage((PstFolder)folder, mime); return Task.FromResult((long)mime.Length); },
            _ => { });
    }
}
