/*
 * Runs each Backup-page exporter end to end against a local GraphServer, which the constructor
 * seeds with two Inbox messages and one in Projects/2024. OBSAREX_GRAPH points GraphMailService at
 * that server; Dispose clears it and deletes the temp folder. Every test goes through Run, which
 * also checks the progress reports. It then compares the result with AssertCounts and the output
 * with the server's content. Written reads the output back per format (EML/MSG directory trees,
 * mbox files, the PST writer's ZIP) and Expected builds the server's side; AssertTree compares the
 * two folder by folder and byte for byte.
 */
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using GraphStandIn;
using ObsaRex.Services.Export;
using ObsaRex.Services.Graph;
using Xunit;

namespace ObsaRex.Tests.Export;

/// <summary>The Backup page's exporters against the Graph stand-in: a mailbox with the well-known
/// folders, Inbox (two messages, one with a "From " body line) and Projects/2024 (one message).</summary>
public sealed class ExportTests : IDisposable
{
    private const string Owner = "owner@contoso.com";
    private readonly GraphServer _graph = new();
    /// <summary>
    /// A fresh folder per test instance, so one test's files never show up in another's Written.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "obsarex-export-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Id of the "Hello" message, which the failure test makes the server reject.
    /// </summary>
    private readonly string _first;

    public ExportTests()
    {
        Environment.SetEnvironmentVariable("OBSAREX_GRAPH", _graph.BaseUrl);
        Directory.CreateDirectory(_dir);
        _graph.AddMailbox(Owner);
        // The body has a line starting "From ", which the mbox export must escape as ">From ".
        _first = _graph.AddMessage(Owner, "inbox", Mime("Hello", "Hi,\r\nFrom the start of a line.\r\n"));
        _graph.AddMessage(Owner, "inbox", Mime("Second", "Two."));
        // The inner AddFolder returns the new top-level Projects folder's id, and 2024 is created
        // under it, giving the path "Projects/2024".
        _graph.AddMessage(Owner, _graph.AddFolder(Owner, "2024", _graph.AddFolder(Owner, "Projects")), Mime("Plan", "Three.\r\n"));
    }

    public void Dispose()
    {
        _graph.Dispose();
        Environment.SetEnvironmentVariable("OBSAREX_GRAPH", null);
        Directory.Delete(_dir, recursive: true);
    }

    private string PstPath => Path.Combine(_dir, "backup.pst");

    [Fact]
    public async Task EmlIsTheExactMimeOfEachMessageInTheFolderTree()
    {
        var r = await Run(ExportFormat.Eml);
        // EML writes each message's exact bytes, so the byte count is the plain sum of the MIME
        // lengths.
        AssertCounts(r, Expected().Values.SelectMany(m => m).Sum(m => (long)m.Length));
        AssertTree(Expected(), Written(ExportFormat.Eml));
    }

    [Fact]
    public async Task MboxIsOneFilePerFolderWithFromLinesEscaped()
    {
        var r = await Run(ExportFormat.Mbox);
        var root = Path.Combine(_dir, Owner + "_mbox");
        // Mbox adds separator lines, escapes and line breaks, so the expected count is the files'
        // real sizes.
        AssertCounts(r, Directory.GetFiles(root).Sum(f => new FileInfo(f).Length));
        Assert.Contains("\r\n>From the start", File.ReadAllText(Path.Combine(root, "Inbox.mbox")));
        var expected = Expected();
        foreach (var l in expected.Values)   // mbox ends each message with a line break
            for (int i = 0; i < l.Count; i++) if (l[i][^1] != '\n') l[i] = [.. l[i], 13, 10];
        AssertTree(expected, Written(ExportFormat.Mbox));

        // A dotted folder name that flattens like Projects/2024 keeps a file of its own.
        _graph.AddMessage(Owner, _graph.AddFolder(Owner, "Projects.2024"), Mime("Dotted", "Four.\r\n"));
        // A second export into the same folder: mbox names flatten the path with dots, so
        // Projects/2024 and Projects.2024 could map to one file. Written is not used after this,
        // because it turns every dot back into '/'.
        await Run(ExportFormat.Mbox);
        var all = string.Concat(Directory.GetFiles(root).Select(File.ReadAllText));
        Assert.Contains("Subject: Plan", all);
        Assert.Contains("Subject: Dotted", all);
    }

    [Fact]
    public async Task MsgIsOneCompoundFilePerMessage()
    {
        var r = await Run(ExportFormat.Msg);
        var written = Written(ExportFormat.Msg);
        AssertCounts(r, written.Values.SelectMany(m => m).Sum(m => (long)m.Length));
        Assert.Equal(Expected().ToDictionary(f => f.Key, f => f.Value.Count), written.ToDictionary(f => f.Key, f => f.Value.Count));
        // Each .msg must start with the fixed eight-byte signature of a compound file.
        Assert.All(written.Values.SelectMany(m => m), m => Assert.Equal(new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 }, m[..8]));
    }

    [Fact]
    public async Task PstHoldsTheFoldersAndTheExactMime()
    {
        var r = await Run(ExportFormat.Pst);
        AssertCounts(r, Expected().Values.SelectMany(m => m).Sum(m => (long)m.Length));
        AssertTree(Expected(), Written(ExportFormat.Pst));
    }

    [Theory]
    [InlineData(ExportFormat.Eml)]
    [InlineData(ExportFormat.Pst)]
    public async Task CancellingStopsTheExport(ExportFormat format)
    {
        using var cts = new CancellationTokenSource();
        // The first progress report cancels the token. ThrowsAnyAsync also accepts
        // TaskCanceledException. Run throws before its own progress checks, so those are skipped
        // here.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Run(format, cts, p => cts.Cancel()));
        var written = Written(format);
        // This requires that the first report comes after Inbox's folder exists and that no
        // message is written once the token is cancelled.
        Assert.Equal(["Inbox"], written.Keys);
        Assert.Empty(written["Inbox"]);
    }

    [Theory]
    [InlineData(ExportFormat.Eml)]
    [InlineData(ExportFormat.Pst)]
    public async Task AMessageThatFailsIsCountedAndTheRestExported(ExportFormat format)
    {
        // The server answers 404 for that one message. AssertCounts can't be used here, since it
        // expects 3 messages and 0 failures; Expected(_first) drops the message from the expected
        // tree.
        _graph.FailMessage(_first, 404);
        var r = await Run(format);
        Assert.Equal((2, 1), (r.Messages, r.Failures));
        AssertTree(Expected(_first), Written(format));
    }

    // ---------------- helpers ----------------

    private static byte[] Mime(string subject, string body) => Encoding.ASCII.GetBytes(
        $"From: Alice <alice@example.com>\r\nTo: {Owner}\r\nSubject: {subject}\r\nDate: Mon, 1 Jan 2024 10:00:00 +0000\r\n" +
        $"Message-ID: <{subject}@example.com>\r\nMIME-Version: 1.0\r\nContent-Type: text/plain; charset=us-ascii\r\n\r\n{body}");

    /// <summary>Runs the exporter the Backup page picks for <paramref name="format"/> and checks that
    /// progress reported each folder and ended with "done" and the result's counts.</summary>
    private async Task<ExportResult> Run(ExportFormat format, CancellationTokenSource? cts = null, Action<ExportProgress>? onReport = null)
    {
        var seen = new List<ExportProgress>();
        // Reports calls the callback synchronously on the reporting thread, so seen is complete
        // when the export returns and a cancel inside it takes effect at once. Progress<T> would
        // post callbacks asynchronously instead.
        var progress = new Reports(p => { seen.Add(p); onReport?.Invoke(p); });
        var graph = new GraphMailService(_ => Task.FromResult(Owner));
        var ct = cts?.Token ?? CancellationToken.None;
        // PST writes one file at PstPath; the other formats write a tree under _dir that Written
        // finds by name.
        var r = format == ExportFormat.Pst
            ? await new PstExporter(graph).ExportAsync(Owner, false, PstPath, progress, ct)
            : await new FileTreeExporter(graph).ExportAsync(format, Owner, false, _dir, progress, ct);
        // The last report must be "done" carrying the result's counts, and there must be exactly
        // one "folders" report per folder.
        Assert.Equal(new ExportProgress("done", r.Folders, r.Messages, r.Bytes, ""), seen[^1]);
        Assert.Equal(r.Folders, seen.Count(p => p.Stage == "folders"));
        return r;
    }

    private void AssertCounts(ExportResult r, long bytes) =>
        Assert.Equal(new ExportResult(_graph.Folders(Owner).Count, 3, 0, bytes, HasLoss: false), r);

    /// <summary>The stand-in's folders as paths ("Projects/2024") with their MIME, oldest first.</summary>
    private SortedDictionary<string, List<byte[]>> Expected(params string[] failed)
    {
        var folders = _graph.Folders(Owner);
        // Walks up the parents, for example 2024 → Projects gives "Projects/2024"; two folders
        // with the same path would make ToDictionary throw.
        string PathOf(GraphFolder f) => f.ParentId == null ? f.DisplayName : PathOf(folders.First(p => p.Id == f.ParentId)) + "/" + f.DisplayName;
        // Keys are sorted ordinally to match Written's keys; messages keep the server's order,
        // minus the failed ids.
        return new(folders.ToDictionary(PathOf, f => _graph.Messages(Owner, f.Id).Where(m => !failed.Contains(m.Id)).Select(m => m.Mime).ToList()),
            StringComparer.Ordinal);
    }

    /// <summary>What an export wrote, by folder path, in file order: the files of the EML/MSG tree,
    /// the messages of each mbox file (unescaped), the message entries of the PST stand-in's file.</summary>
    private SortedDictionary<string, List<byte[]>> Written(ExportFormat format)
    {
        var tree = new SortedDictionary<string, List<byte[]>>(StringComparer.Ordinal);
        // Gets or creates the folder's list, so a folder with no messages still appears as a key
        // and empty folders get compared.
        List<byte[]> In(string folder) => tree.TryGetValue(folder, out var l) ? l : tree[folder] = [];
        var root = Path.Combine(_dir, Owner + "_" + format.ToString().ToLowerInvariant());
        if (format == ExportFormat.Pst)
        {
            using var zip = ZipFile.OpenRead(PstPath);
            // Ordinal order of the zero-padded numbers (000001, 000002…) gives message order
            // within each folder.
            foreach (var e in zip.Entries.OrderBy(e => e.FullName, StringComparer.Ordinal))
            {
                // "Projects/2024/" yields key "Projects/2024"; a message entry's folder is
                // everything before its last '/'.
                if (e.FullName.EndsWith('/')) { In(e.FullName[..^1]); continue; }
                using var s = e.Open();
                var ms = new MemoryStream();
                s.CopyTo(ms);
                In(e.FullName[..e.FullName.LastIndexOf('/')]).Add(ms.ToArray());
            }
        }
        else if (format == ExportFormat.Mbox)
            foreach (var f in Directory.GetFiles(root, "*.mbox"))
                In(Path.GetFileNameWithoutExtension(f).Replace('.', '/')).AddRange(
                    Regex.Split(File.ReadAllText(f, Encoding.Latin1), @"(?m)^From \S+ [^\r\n]*\r\n").Skip(1)
                        .Select(m => Encoding.Latin1.GetBytes(Regex.Replace(m[..^2], "(?m)^>From ", "From "))));
        else
            foreach (var d in Directory.GetDirectories(root, "*", SearchOption.AllDirectories))
                In(Path.GetRelativePath(root, d).Replace(Path.DirectorySeparatorChar, '/'))
                    .AddRange(Directory.GetFiles(d).Order(StringComparer.Ordinal).Select(File.ReadAllBytes));
        return tree;
    }

    private static void AssertTree(SortedDictionary<string, List<byte[]>> expected, SortedDictionary<string, List<byte[]>> written)
    {
        // An extra or missing folder fails here, before any message is compared.
        Assert.Equal(expected.Keys, written.Keys);
        foreach (var (folder, mime) in expected)
            Assert.True(mime.SequenceEqual(written[folder], new BytesEqual()), "messages of " + folder);
    }

    private sealed class BytesEqual : IEqualityComparer<byte[]>
    {
        public bool Equals(byte[]? a, byte[]? b) => a.AsSpan().SequenceEqual(b);
        /// <summary>
        /// Hashing by length agrees with Equals; SequenceEqual only uses Equals.
        /// </summary>
        public int GetHashCode(byte[] b) => b.Length;
    }

    private sealed class Reports(Action<ExportProgress> report) : IProgress<ExportProgress>
    {
        public void Report(ExportProgress p) => report(p);
    }
}
