/*
 * Streams a source stream as an HTTP body of unwrapped base64 text, encoding it chunk by chunk so
 * that neither the raw bytes nor the base64 string are held whole in memory. ConcatStream reads
 * one stream to its end, then the next, and reports their summed Length, which Base64Content uses
 * to announce an exact content length. Base64Content owns its source and disposes it along with
 * itself.
 */
using System;
using System.Buffers.Text;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace ObsaRex.Services.Graph;

/// <summary>
/// Стриминговый base64-контент для attachment.contentBytes: потоково читает любой поток
/// и кодирует по 3 байта → 4 без переносов строк, не загружая файл в
/// память ни целиком, ни как base64-строку.
/// </summary>
internal sealed class Base64Content : HttpContent
{
    private readonly Stream _src;

    public Base64Content(Stream src)
    {
        _src = src;
        Headers.ContentType = new MediaTypeHeaderValue("text/plain");
    }

    /// <summary>
    /// Mid-stream, only whole 3-byte groups are encoded, so no padding appears inside the output.
    /// The 1 or 2 leftover bytes are moved to the front of the buffer and joined with the next
    /// read; for example, have=58 gives take=57 and carry=1.
    /// </summary>
    protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context)
    {
        var inBuf  = new byte[57 * 1024];              // кратно 3
        var outBuf = new byte[76 * 1024];              // кратно 4
        int carry = 0;                                  // остаток до следующего блока по 3
        while (true)
        {
            int n = await _src.ReadAsync(inBuf.AsMemory(carry, inBuf.Length - carry));
            int have = carry + n;
            // Once the source is exhausted (n == 0), the remaining carry is encoded as the final
            // block and gets "=" padding.
            int take = n == 0 ? have : have - (have % 3);
            if (take > 0)
            {
                // isFinalBlock is true even mid-stream, but take is a multiple of 3 there, so no
                // padding is produced.
                Base64.EncodeToUtf8(inBuf.AsSpan(0, take), outBuf, out _, out int written, isFinalBlock: true);
                await stream.WriteAsync(outBuf.AsMemory(0, written));
            }
            if (n == 0) break;
            carry = have - take;
            if (carry > 0) Buffer.BlockCopy(inBuf, take, inBuf, 0, carry);
        }
    }

    /// <summary>
    /// Base64 length is the byte count rounded up to whole 3-byte groups, times 4; for example, 10
    /// bytes gives (10+2)/3*4 = 16 characters.
    /// </summary>
    protected override bool TryComputeLength(out long length)
    {
        // ConcatStream не поддерживает Seek, но знает точную Length — без этой ветки длина
        // неизвестна и HttpClient уходит в chunked-передачу.
        if (_src.CanSeek || _src is ConcatStream)
        { long b = _src.Length; length = (b + 2) / 3 * 4; return true; }
        length = 0; return false;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _src.Dispose();
        base.Dispose(disposing);
    }
}

/// <summary>Последовательная конкатенация двух потоков как одного.</summary>
internal sealed class ConcatStream : Stream
{
    private readonly Stream _head;
    private readonly Stream _tail;

    private bool _first;

    public ConcatStream(Stream a, Stream b) { _head = a; _tail = b; _first = true; }

    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => _head.Length + _tail.Length;
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

    /// <summary>
    /// Once the head returns 0, _first stays false and only the tail is read from then on.
    /// </summary>
    public override int Read(byte[] buffer, int offset, int count)
    {
        if (_first)
        {
            int n = _head.Read(buffer, offset, count);
            if (n > 0) return n;
            _first = false;
        }
        return _tail.Read(buffer, offset, count);
    }
    public override void Flush() { }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    /// <summary>
    /// Disposing the concatenation disposes both inner streams.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing) { _head.Dispose(); _tail.Dispose(); }
        base.Dispose(disposing);
    }
}
