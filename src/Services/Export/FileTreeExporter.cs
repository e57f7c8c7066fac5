using System;
using System.Buffers;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using MimeKit.Utils;
using MsgKit;
using ObsaRex.Services.Graph;

namespace ObsaRex.Services.Export;

/// <summary>Exports a mailbox as a real folder tree: one .eml per message, or one .mbox per folder.
/// Source is the untouched MIME from GetMimeAsync (byte-exact for .eml).</summary>
public sealed class FileTreeExporter
{
    private readonly GraphMailService _graph;
    public FileTreeExporter(GraphMailService graph) => _graph = graph;

    /// <summary>
    /// Exports the mailbox at <paramref name="mailboxAddress"/> as a folder tree under
    /// <paramref name="destDir"/>: one .eml per message (<see cref="ExportFormat.Eml"/>),
    /// one .mbox per folder (<see cref="ExportFormat.Mbox"/>), or one .msg per message
    /// converted from the EML MIME (<see cref="ExportFormat.Msg"/>). Throws for
    /// <see cref="ExportFormat.Pst"/>.
    /// </summary>
    public Task<ExportResult> ExportAsync(ExportFormat format, string mailboxAddress, bool shared,
        string destDir, IProgress<ExportProgress> progress, CancellationToken ct)
        => format switch
        {
            ExportFormat.Eml  => ExportTreeAsync(mailboxAddress, shared, destDir, "eml",  "eml",  progress, ct),
            ExportFormat.Msg  => ExportTreeAsync(mailboxAddress, shared, destDir, "msg",  "msg",  progress, ct),
            ExportFormat.Mbox => ExportMboxAsync(mailboxAddress, shared, destDir, progress, ct),
            _                 => throw new ArgumentOutOfRangeException(nameof(format))
        };

    private async Task<ExportResult> ExportTreeAsync(string addr, bool shared, string destDir,
        string suffix, string ext, IProgress<ExportProgress> progress, CancellationToken ct)
    {
        // Root is "<safe address>_<suffix>" under destDir, created up front so folder directories
        // can nest beneath it.
        string root = Path.Combine(destDir, Safe(addr) + "_" + suffix);
        Directory.CreateDirectory(root);
        bool toMsg = ext == "msg";
        return await WalkAsync(addr, shared, progress, ct,
            (_, rel, _) => { string d = Path.Combine(root, rel); Directory.CreateDirectory(d); return d; },
            async (dir, mime, seq, subject, from, date) =>
            {
                // seq counts only messages fetched and parsed in this folder, starting at 1; the
                // D5 prefix keeps names sorted and distinct for equal subjects, e.g.
                // 00042_Report.eml.
                string fn = $"{seq:D5}_{Safe(subject, 80)}.{ext}";
                string file = Path.Combine((string)dir, fn);
                if (!toMsg)
                {
                    // The .eml is the MIME exactly as fetched.
                    await File.WriteAllBytesAsync(file, mime, ct);
                    return mime.Length;
                }
                // EML -> MSG via MsgKit's stream overload; size is taken from the closed file.
                using (var src = new MemoryStream(mime, writable: false))
                using (var dst = new FileStream(file, FileMode.Create, FileAccess.Write, FileShare.None))
                    Converter.ConvertEmlToMsg(src, dst);
                // Converter output differs in size from the MIME, so the byte count is read from
                // the file after the using blocks have closed it.
                return new FileInfo(file).Length;
            },
            _ => { });
    }

    private async Task<ExportResult> ExportMboxAsync(string addr, bool shared, string destDir,
        IProgress<ExportProgress> progress, CancellationToken ct)
    {
        string root = Path.Combine(destDir, Safe(addr) + "_mbox");
        Directory.CreateDirectory(root);
        // "A.B" and A/B flatten to the same name; the later folder gets "A.B_2" so neither file
        // truncates the other.
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        return await WalkAsync(addr, shared, progress, ct,
            (_, rel, _) => { string leaf = rel.Replace(Path.DirectorySeparatorChar, '.'); if (leaf.Length == 0) leaf = "mail";
                     string file = leaf; for (int n = 2; !used.Add(file); n++) file = $"{leaf}_{n}";
                     return new FileStream(Path.Combine(root, file + ".mbox"), FileMode.Create, FileAccess.Write, FileShare.None, 65536, useAsync: true); },
            async (fs, mime, _, _, from, date) =>
            {
                var stream = (FileStream)fs;
                // Each message opens with an mbox "From sender date" separator line in ASCII.
                byte[] sep = System.Text.Encoding.ASCII.GetBytes($"From {from} {date}\r\n");
                await stream.WriteAsync(sep, ct);
                byte[] body = EscapeFromLines(mime);      // ничего не копирует, если "From " нет
                await stream.WriteAsync(body, ct);
                // The blank separator line must follow a complete line, so a body without a
                // trailing LF first gets a CRLF.
                bool endLine = body.Length != 0 && body[^1] != (byte)'\n';
                if (endLine) await stream.WriteAsync(Crlf, ct);
                await stream.WriteAsync(Crlf, ct);
                return (long)sep.Length + body.Length + (endLine ? 4 : 2);
            },
            fs => ((FileStream)fs).Dispose());
    }

    /// <summary>Shared walker (also PstExporter's): recursion, counters, progress.
    /// <paramref name="enterFolder"/> gets the parent's context (null at the top level, already
    /// closed for mbox), the relative path and the display name, and returns a per-folder context;
    /// <paramref name="writeMessage"/> returns bytes written for that message.</summary>
    internal async Task<ExportResult> WalkAsync(string addr, bool shared, IProgress<ExportProgress> progress,
        CancellationToken ct, Func<object?, string, string, object> enterFolder,
        Func<object, byte[], int, string, string, string, Task<long>> writeMessage,
        Action<object> closeFolder)
    {
        // A null shared address targets the signed-in user's own mailbox.
        string? sh = shared ? addr : null;
        int folders = 0, messages = 0, failures = 0;
        long bytes = 0;

        async System.Threading.Tasks.Task Walk(JsonElement f, string relParent, object? parentCtx)
        {
            ct.ThrowIfCancellationRequested();
            string gid = f.GetProperty("id").GetString()!;
            // Missing or empty display names fall back to "Folder".
            string name = f.TryGetProperty("displayName", out var dn) && dn.GetString() is { Length: > 0 } dnStr ? dnStr : "Folder";
            string rel = relParent.Length == 0 ? Safe(name) : Path.Combine(relParent, Safe(name));
            // For .eml/.msg the context is the folder's directory path; for mbox it is an open
            // FileStream that closeFolder disposes; for PST it is the folder in the PST file.
            object ctx = enterFolder(parentCtx, rel, name); // dir, opened stream or PST folder
            folders++;
            progress.Report(new ExportProgress("folders", folders, messages, bytes, name));
            try
            {
                int seq = 0;
                await foreach (string id in _graph.EnumerateMessageIdsAsync(gid, sh, ct))
                {
                    ct.ThrowIfCancellationRequested();
                    // Any failure other than a user cancel, including exhausted retries, skips
                    // only this message and counts it in failures.
                    try
                    {
                        var mime = await ExportNet.FetchMimeAsync(_graph, id, sh, name, ct);
                        var (subj, from, date) = Headers(mime);
                        // bytes and messages change only after a successful write, so skipped
                        // messages add to neither.
                        bytes += await writeMessage(ctx, mime, ++seq, subj, from, date);
                        messages++;
                    }
                    catch (Exception ex) when (ExportNet.IsUserCancel(ex, ct)) { throw; }
                    catch (Exception ex) { failures++; AppLogger.Warn("[Export] skip message in «" + name + "»: " + ex.Message); }
                    // Reports whenever messages is a multiple of 10; failures don't advance it, so
                    // the same count can be reported more than once.
                    if (messages % 10 == 0) progress.Report(new ExportProgress("messages", folders, messages, bytes, name));
                }
            }
            finally { closeFolder(ctx); }
            // Subfolders are walked only after closeFolder, so at most one mbox stream is open at
            // any depth.
            foreach (JsonElement child in await _graph.ListAllFoldersAsync(gid, sh, ct))
                await Walk(child, rel, ctx);
        }

        // A null parent lists the top-level folders.
        foreach (JsonElement top in await _graph.ListAllFoldersAsync(null, sh, ct))
            await Walk(top, "", null);

        AppLogger.Ok($"[Export] {addr}: {messages} message(s) in {folders} folder(s), {failures} skipped, {bytes} bytes.");
        progress.Report(new ExportProgress("done", folders, messages, bytes, ""));
        return new ExportResult(folders, messages, failures, bytes, HasLoss: false);
    }

    // ---------------- helpers ----------------

    /// <summary>
    /// Reads Subject / From / Date out of the MIME head without parsing the whole message —
    /// Subject is RFC 2047-decoded via MimeKit.Rfc2047, From is reduced to its first address; the
    /// envelope date is "now" (mbox separator requires it).
    /// </summary>
    private static (string Subject, string From, string EnvDate) Headers(byte[] mime)
    {
        // The head stops before the empty line that ends the header block.
        int end = HeaderEnd(mime);
        // ASCII decoding turns any 8-bit byte into '?'; encoded words are ASCII and are decoded
        // afterwards.
        string head = System.Text.Encoding.ASCII.GetString(mime, 0, end);
        var h = ParseHeaders(head);
        string subject = h.TryGetValue("subject", out var s) ? DecodeRfc2047(s) : "";
        string fromRaw = h.TryGetValue("from", out var fr) ? fr : "";
        // Takes the first address-like token, e.g. the address inside angle brackets of a "Name
        // <addr>" value.
        var m = Regex.Match(fromRaw, @"[A-Za-z0-9._%+\-]+@[A-Za-z0-9.\-]+");
        string from = m.Success ? m.Value : "MAILER-DAEMON";
        // The envelope date is the export time, not the message's Date header.
        string date = DateTime.Now.ToString("ddd MMM dd HH:mm:ss yyyy", CultureInfo.InvariantCulture);
        return (subject, from, date);
    }

    private static int HeaderEnd(byte[] b)
    {
        // Returns the index of the line break that begins the empty line, for LF LF, LF CRLF and
        // CRLF CRLF endings.
        for (int i = 0; i + 1 < b.Length; i++)
            if (b[i] == '\n' && b[i+1] == '\n') return i;                                  // LF LF
            else if (b[i] == '\n' && i+3 < b.Length && b[i+1] == '\r' && b[i+2] == '\n') return i; // LF CRLF
            else if (b[i] == '\r' && b[i+1] == '\n' && i+3 < b.Length
                     && b[i+2] == '\r' && b[i+3] == '\n') return i;                        // CRLF CRLF
        // With no empty line, up to the first 64 KiB of the message are parsed as headers.
        return Math.Min(b.Length, 65536);
    }

    /// <summary>Unfolds continuation lines (leading WSP) and maps header names (case-insensitive) → values.
    /// First occurrence wins; values are Trim()'ed.</summary>
    private static Dictionary<string, string> ParseHeaders(string head)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string? key = null; var val = new StringBuilder();
        // First occurrence wins, so a repeated header keeps its topmost value.
        void Flush() { if (key != null && !map.ContainsKey(key)) map[key] = val.ToString().Trim(); }
        foreach (string raw in head.Replace("\r\n", "\n").Split('\n'))
        {
            if (raw.Length == 0) continue;
            // Continuation lines join the current value with one space; after a line without a
            // colon they are discarded.
            if (raw[0] == ' ' || raw[0] == '\t') { val.Append(' ').Append(raw.Trim()); continue; } // folded continuation
            Flush();
            int colon = raw.IndexOf(':');
            // No colon, or a colon at index 0, means the line is not a header.
            if (colon <= 0) { key = null; continue; }     // not a header — skip
            key = raw.Substring(0, colon).Trim(); val.Clear(); val.Append(raw.Substring(colon + 1).Trim());
        }
        Flush();
        return map;
    }

    /// <summary>Decodes a header value that may be RFC 2047-encoded.</summary>
    private static string DecodeRfc2047(string s)
    {  // MimeKit only; value is plain ASCII here
        // Any decode error returns the raw value unchanged.
        try { return Rfc2047.DecodeText(System.Text.Encoding.ASCII.GetBytes(s)); }
        catch { return s; }
    }

    /// <summary>
    /// Lines that start with "From " get a ">" prefix so the From-line separator
    /// stays unambiguous. Nothing is copied unless at least one "From " is present.
    /// </summary>
    private static byte[] EscapeFromLines(byte[] mime)
    {  // lines starting with "From " -> ">From "; unchanged array if none
        bool hasFrom = false;
        // The pre-scan finds "From " after any LF, and the next line checks the array start, so
        // messages without it are returned as the same array with no copy.
        for (int i = 0; i + 5 < mime.Length; i++)
            if (mime[i] == '\n' && mime[i+1]=='F' && mime[i+2]=='r' && mime[i+3]=='o' && mime[i+4]=='m' && mime[i+5]==' ') { hasFrom = true; break; }
        if (!hasFrom && !(mime.Length >= 5 && mime[0]=='F' && mime[1]=='r' && mime[2]=='o' && mime[3]=='m' && mime[4]==' ')) return mime; // nothing to do
        // 64 bytes of headroom cover up to 64 inserted '>' before the stream has to grow.
        var o = new MemoryStream(mime.Length + 64);
        try
        {
            bool sol = true;                                        // start of line
            for (int i = 0; i < mime.Length; i++)
            {
                if (sol && i + 4 < mime.Length && mime[i]=='F' && mime[i+1]=='r' && mime[i+2]=='o' && mime[i+3]=='m' && mime[i+4]==' ')
                    o.WriteByte((byte)'>');
                o.WriteByte(mime[i]);
                // Only LF starts a new line; a lone CR does not.
                sol = mime[i] == '\n';
            }
            return o.ToArray();
        }
        finally { o.Dispose(); }
    }

    private static readonly byte[] Crlf = { (byte)'\r', (byte)'\n' };

    /// <summary>Invalid filesystem characters (cached from Path.GetInvalidFileNameChars, platform-specific).</summary>
    private static readonly char[] Invalid = Path.GetInvalidFileNameChars();

    /// <summary>Strips filesystem-invalid characters from <paramref name="s"/> (trailing dots/spaces
    /// removed — Windows rejects them), caps the result to <paramref name="max"/> chars (trailing dots
    /// stripped again after cut), and falls back to "no-subject" for null/blank input.</summary>
    private static string Safe(string? s, int max = 64)
    {
        // The same fallback applies to addresses and folder names, not only subjects.
        if (string.IsNullOrWhiteSpace(s)) return "no-subject";
        var sb = new StringBuilder(s.Length);
        foreach (char c in s.Trim())
            sb.Append(Array.IndexOf(Invalid, c) >= 0 || c < ' ' ? '_' : c);
        var t = sb.ToString().Trim().TrimEnd('.', ' ');
        if (t.Length == 0) t = "no-subject";
        // Cutting at max can expose trailing dots or spaces, which are trimmed, so the result may
        // be shorter than max.
        return t.Length <= max ? t : t[..max].TrimEnd('.', ' ');
    }
}
