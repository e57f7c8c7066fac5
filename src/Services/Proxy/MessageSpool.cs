using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using MimeKit.Utils;

namespace ObsaRex.Services.Proxy;

/// <summary>
/// The message spooled as received. <b>Not decoded</b> - encoding (TNEF attachments included) and
/// signature are kept byte-for-byte as Outlook sent them.
/// </summary>
public sealed class MessageSpool : IDisposable
{
    /// <summary>Up to this size messages are handled in RAM.</summary>
    private const int MemoryLimit = 4 * 1024 * 1024;
    private const int MaxHeader = 256 * 1024;

    private static readonly Encoding Latin1 = Encoding.Latin1;
    private static readonly Regex RxAddr = new("[A-Za-z0-9._%+'\\-]+@[A-Za-z0-9.\\-]+\\.[A-Za-z]{2,}", RegexOptions.Compiled);

    private Stream _data = new MemoryStream();
    private string? _tempPath;

    public long Length => _data.Length;
    public bool TooBig { get; internal set; }

    internal void Write(ReadOnlySpan<byte> bytes)
    {
        // The switch happens at most once. After it _data is a FileStream and this check no longer
        // matches.
        if (_data is MemoryStream ms && ms.Length + bytes.Length > MemoryLimit)
        {
            // Large messages (attachments) are written to disk - the only copy in RAM is the small send buffer.
            _tempPath = Path.Combine(Path.GetTempPath(), $"ObsaRex-{Guid.NewGuid():N}.eml");
            // DeleteOnClose removes the file when the stream is disposed, and CreateNew with a
            // fresh GUID name never overwrites an existing file.
            var fs = new FileStream(_tempPath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None,
                bufferSize: 80 * 1024, FileOptions.SequentialScan | FileOptions.DeleteOnClose);
            // The bytes held so far move to the file, so the file holds the message from its first
            // byte.
            ms.Position = 0;
            ms.CopyTo(fs); _data = fs; ms.Dispose();
        }
        _data.Write(bytes);
    }

    /// <summary>
    /// Header block (through the first empty line) plus the offset at which the body begins - byte-exact, so the
    /// rest of the message can be sent from here on without touching the body.
    /// </summary>
    public (byte[] Header, long BodyOffset) ReadHeader()
    {
        _data.Position = 0;
        // Only the first 256 KiB are searched for the end of the header.
        var raw = new byte[(int)Math.Min(MaxHeader, _data.Length)];
        int got = 0, r;
        while (got < raw.Length && (r = _data.Read(raw, got, raw.Length - got)) > 0) got += r;

        int end = IndexOf(raw.AsSpan(0, got), "\r\n\r\n"u8);
        // With no blank line in that range, everything read counts as header and the body offset
        // is the byte count read.
        if (end < 0) return (raw[..got], got);
        // The header keeps the CRLF of its last field, and the blank line stays with the body. For
        // example, "A: b\r\n\r\nX" gives a 6-byte header and BodyOffset 6, so the remainder starts
        // with "\r\nX".
        return (raw[..(end + 2)], end + 2);
    }

    /// <summary>Open the spooled message from the body position onward as an independent stream (for HTTPS forwarding).</summary>
    public Stream OpenFrom(long offset)
    {
        // The returned stream reads _data at its current position. Calling ReadHeader or Write
        // while it is in use moves that position.
        _data.Position = offset;
        return new SubStream(_data, _data.Length - offset);
    }

    private sealed class SubStream(Stream inner, long length) : Stream
    {
        private long _left = length;
        public override bool CanRead => true; public override bool CanSeek => false; public override bool CanWrite => false;
        public override long Length => length; public override long Position { get => length - _left; set => throw new NotSupportedException(); }
        public override int Read(byte[] buffer, int offset, int count)
        {
            if (_left <= 0) return 0;
            // The cast is safe because the minimum with count always fits in an int.
            int read = inner.Read(buffer, offset, (int)Math.Min(count, _left));
            _left -= read; return read;
        }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }

    public void Dispose()
    {
        try { _data.Dispose(); } catch { }
        if (_tempPath != null) { try { File.Delete(_tempPath); } catch { } }
    }

    private static int IndexOf(ReadOnlySpan<byte> s, ReadOnlySpan<byte> v) => s.IndexOf(v);

    // ─────────────────────────────────────────────────────────────────────── Header rewriting

    /// <summary>
    /// Every recipient not already listed in To/Cc/Bcc is put into a <c>Bcc:</c> header; with a given sender
    /// the <c>From:</c> header is replaced. Contents are <b>never</b> touched.
    /// </summary>
    public static byte[] RewriteHeader(byte[] header, string? from, IReadOnlyCollection<string> rcpt)
    {
        // Latin-1 maps each byte to one char and back, so 8-bit header bytes survive the round
        // trip unchanged.
        var lines = Latin1.GetString(header).Split("\r\n").ToList();
        // The final CRLF leaves an empty last element. Removing it makes the rejoin below end in
        // exactly one CRLF.
        if (lines.Count > 0 && lines[^1].Length == 0) lines.RemoveAt(lines.Count - 1);

        // Recipients Outlook already lists must not be listed twice.
        var visible = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < lines.Count; i++)
            if (IsHeader(lines[i], "To") || IsHeader(lines[i], "Cc") || IsHeader(lines[i], "Bcc"))
            {
                var field = new StringBuilder(lines[i]);
                // Folded continuation lines are joined so that addresses wrapped across lines are
                // still found.
                for (int j = i + 1; j < lines.Count && IsFolded(lines[j]); j++) field.Append(lines[j]);
                // Only regex-matched addresses count, and display names are ignored. Comparison is
                // case-insensitive.
                foreach (Match m in RxAddr.Matches(field.ToString())) visible.Add(m.Value);
            }

        if (from != null)
        {
            // Walking backwards means removals never shift lines that have not been visited yet.
            // Every From header is removed together with its folded lines.
            for (int i = lines.Count - 1; i >= 0; i--)
                if (IsHeader(lines[i], "From"))
                {
                    while (i + 1 < lines.Count && IsFolded(lines[i + 1])) lines.RemoveAt(i + 1);
                    lines.RemoveAt(i);
                }
            lines.Insert(0, "From: " + from);
        }

        // Duplicate recipients collapse regardless of case. With nothing left over, no Bcc header
        // is added.
        var bcc = rcpt.Where(a => !visible.Contains(a)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // This is inserted after From, so the result starts with Bcc, then From, then the original
        // fields.
        if (bcc.Count > 0) lines.Insert(0, "Bcc: " + string.Join(", ", bcc));

        return Latin1.GetBytes(string.Join("\r\n", lines) + "\r\n");
    }

    public static string FromAddress(byte[] header)
    {
        var lines = Latin1.GetString(header).Split("\r\n");
        for (int i = 0; i < lines.Length; i++)
            if (IsHeader(lines[i], "From"))
            {
                var field = new StringBuilder(lines[i]);
                for (int j = i + 1; j < lines.Length && IsFolded(lines[j]); j++) field.Append(lines[j]);
                var m = RxAddr.Match(field.ToString());
                // Only the first From header is used, and only the first address in it.
                return m.Success ? m.Value : "";
            }
        return "";
    }

    public static string SubjectOf(byte[] header)
    {
        var lines = Latin1.GetString(header).Split("\r\n");
        for (int i = 0; i < lines.Length; i++)
            if (IsHeader(lines[i], "Subject"))
            {
                // IsHeader guarantees at least "Subject:" (8 chars), so the slice is valid and may
                // be empty.
                var field = new StringBuilder(lines[i][8..]);
                for (int j = i + 1; j < lines.Length && IsFolded(lines[j]); j++) field.Append(lines[j]);
                // Text that cannot be decoded is returned raw and trimmed.
                try { return Rfc2047.DecodeText(Latin1.GetBytes(field.ToString().Trim())); }
                catch { return field.ToString().Trim(); }
            }
        return "";
    }

    /// <summary>
    /// The name must be followed directly by ':', so "To :" does not match.
    /// </summary>
    private static bool IsHeader(string line, string name)
        => line.Length > name.Length && line[name.Length] == ':'
           && line.StartsWith(name, StringComparison.OrdinalIgnoreCase);

    private static bool IsFolded(string line) => line.Length > 0 && (line[0] == ' ' || line[0] == '\t');
}
