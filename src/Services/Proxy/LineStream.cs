using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;

namespace ObsaRex.Services.Proxy;

/// <summary>A stream with a small read buffer in front, CRLF lines and exact literals, data spooled to disk.</summary>
public sealed class LineStream : IAsyncDisposable
{
    public Stream Inner { get; private set; }

    public LineStream(Stream inner) => Inner = inner;

    /// <summary>
    /// Lines over the client's socket, or over a server-side TLS stream when the whole
    /// connection is encrypted from the first byte (no STARTTLS dance).
    /// </summary>
    public static async Task<LineStream> WrapAsync(TcpClient client, bool useTls, CancellationToken ct)
    {
        Stream net = client.GetStream();
        if (!useTls) return new LineStream(net);
        // Disposing the TLS stream also closes the socket stream.
        var ssl = new SslStream(net, leaveInnerStreamOpen: false);
        await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
        {
            ServerCertificate = LocalTls.Certificate,
            ClientCertificateRequired = false
        }, ct);
        return new LineStream(ssl);
    }

    public ValueTask DisposeAsync() => Inner.DisposeAsync();

    private readonly byte[] _buf = new byte[16 * 1024];
    private const int MaxLine = 64 * 1024;
    private const int MaxLiteral = 64 * 1024 * 1024;
    private int _start, _end;

    /// <summary>Swap in the TLS stream once STARTTLS is agreed; the buffer must be empty.</summary>
    public void Replace(Stream inner)
    {
        // Bytes still buffered arrived in plaintext after the STARTTLS reply, and resetting the
        // buffer would drop them, so the swap is refused.
        if (_end > _start) throw new InvalidOperationException("Unexpected data before TLS handshake.");
        Inner = inner; _start = _end = 0;
    }

    /// <summary>Reads one CRLF line (<c>null</c> at EOF) without the CRLF.</summary>
    public async Task<string?> ReadLineAsync(CancellationToken ct)
    {
        using var line = new MemoryStream();
        while (true)
        {
            for (int i = _start; i < _end; i++)
            {
                if (_buf[i] == '\n')
                {
                    line.Write(_buf, _start, i - _start);
                    _start = i + 1;
                    var bytes = line.ToArray();
                    // Only one trailing CR is removed, and a bare LF also ends a line. For
                    // example, "EHLO x\r\n" gives "EHLO x".
                    int len = bytes.Length > 0 && bytes[^1] == '\r' ? bytes.Length - 1 : bytes.Length;
                    return Encoding.UTF8.GetString(bytes, 0, len);
                }
            }
            line.Write(_buf, _start, _end - _start);
            // This is checked only after a whole buffer without a newline has been appended, so a
            // line can reach MaxLine plus one buffer (16 KiB) before it is rejected.
            if (line.Length > MaxLine) throw new IOException("Protocol line too long.");
            _start = _end = 0;
            int read = await Inner.ReadAsync(_buf, ct);
            // At EOF a partial line is discarded and the caller sees the same null as a clean
            // close.
            if (read == 0) return null;
            _end = read;
        }
    }

    public async Task<byte[]> ReadExactAsync(int count, CancellationToken ct)
    {
        // A count of 0 returns an empty array without touching the stream.
        if (count < 0 || count > MaxLiteral) throw new IOException("Literal too large.");
        var result = new byte[count];
        int got = 0;
        while (got < count)
        {
            // The previous line read may already have pulled the start of the literal into the
            // buffer, so buffered bytes are served first.
            if (_start < _end)
            {
                int take = Math.Min(count - got, _end - _start);
                Buffer.BlockCopy(_buf, _start, result, got, take);
                _start += take; got += take;
                continue;
            }
            _start = _end = 0;
            int read = await Inner.ReadAsync(_buf, ct);
            if (read == 0) throw new EndOfStreamException();
            _end = read;
        }
        return result;
    }


    /// <summary>
    /// Reads the dot-stuffed body up to the terminating ".": the raw data goes into the spool, with dot-stuffing
    /// removed. After TooBig is set the data is <b>drained</b> - the connection stays clean.
    /// </summary>
    public async Task<bool> ReadDataAsync(MessageSpool spool, long maxBytes, CancellationToken ct)
    {
        using var line = new MemoryStream();      // one line at a time, reused
        long total = 0;
        bool afterCrlf = true;                     // the DATA command line ended with CRLF

        while (true)
        {
            int nl = Array.IndexOf(_buf, (byte)'\n', _start, _end - _start);
            if (nl < 0)
            {
                if (_end > _start) line.Write(_buf, _start, _end - _start);
                _start = _end = 0;
                // The 4 MiB cap applies to a single line, not to the message. Total size is
                // handled by maxBytes.
                if (line.Length > 4 * 1024 * 1024) throw new IOException("DATA line too long.");
                int read = await Inner.ReadAsync(_buf, ct);
                // EOF before the "." terminator returns false, and the spool holds only part of
                // the message.
                if (read == 0) return false;
                _end = read;
                continue;
            }

            // The line buffer is reused - no per-line allocation and no string conversion at all.
            line.Write(_buf, _start, nl - _start);
            _start = nl + 1;
            // content is a view into the line buffer and is only valid until SetLength(0) below.
            var content = line.GetBuffer().AsSpan(0, (int)line.Length);
            bool crlf = content.Length > 0 && content[^1] == '\r';
            if (crlf) content = content[..^1];

            // Only CRLF "." CRLF ends the data; a dot between bare line feeds is body text.
            if (content.Length == 1 && content[0] == '.' && crlf && afterCrlf) return true;   // the terminating line
            afterCrlf = crlf;
            if (content.Length > 0 && content[0] == '.') content = content[1..]; // remove the stuffing

            // The +2 counts the CRLF that is written back. For example, "abc" adds 5. The
            // terminator line is never counted.
            total += content.Length + 2;
            if (total > maxBytes) spool.TooBig = true;
            if (!spool.TooBig)
            {
                spool.Write(content);
                spool.Write("\r\n"u8);
            }
            // With TooBig we keep reading until the terminator - only then is the protocol at ease again.
            line.SetLength(0);
        }
    }

    public Task WriteLineAsync(string line, CancellationToken ct)
        => Inner.WriteAsync(Encoding.UTF8.GetBytes(line + "\r\n"), ct).AsTask();


    /// <summary>Pass on bytes that were read during the protocol dialogue but are unused (pipelining).</summary>
    public async Task FlushBufferedToAsync(Stream dest, CancellationToken ct)
    {
        if (_end > _start) await dest.WriteAsync(_buf.AsMemory(_start, _end - _start), ct);
        _start = _end = 0;
    }

    /// <summary>Bidirectional send - as soon as one direction ends, the whole connection ends.</summary>
    public static async Task PipeAsync(LineStream client, LineStream server, CancellationToken ct)
    {
        // CopyToAsync reads Inner directly and bypasses _buf. Anything already buffered has to be
        // forwarded first or it would be lost.
        await server.FlushBufferedToAsync(client.Inner, ct);
        await client.FlushBufferedToAsync(server.Inner, ct);

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var up = client.Inner.CopyToAsync(server.Inner, cts.Token);
        var down = server.Inner.CopyToAsync(client.Inner, cts.Token);
        // Whichever direction finishes first cancels the other through the linked token.
        try { await Task.WhenAny(up, down); }
        finally { cts.Cancel(); }
    }
}
