/*
 * Copies a source stream into an HTTP request body in 64 KB chunks, reporting the fraction sent
 * after each chunk and waiting on a shared throttle between chunks. The constructor keeps the
 * stream, its expected length and the cancellation token, which SerializeToStreamAsync then uses
 * in place of the base copy.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using TorroLio.Services;

namespace TorroLio.Api;

/// <summary>
/// HTTP content that streams a file while reporting byte-level progress and
/// honouring the global upload-bandwidth throttle.
/// </summary>
internal sealed class ProgressStreamContent : StreamContent
{
    private readonly Stream _stream;
    private readonly long _length;
    private readonly IProgress<double>? _progress;
    private readonly int _limitKbps;
    private readonly CancellationToken _ct;

    public ProgressStreamContent(Stream stream, long length,
                                 IProgress<double>? progress,
                                 int limitKbps, CancellationToken ct)
        : base(stream)
    {
        _stream = stream;
        _length = length;
        _progress = progress;
        _limitKbps = limitKbps;
        _ct = ct;
    }

    protected override async Task SerializeToStreamAsync(Stream stream,
                                                         TransportContext? context)
    {
        var buffer = new byte[64 * 1024];
        long sent = 0;
        while (true)
        {
            _ct.ThrowIfCancellationRequested();
            int read = await _stream.ReadAsync(buffer, _ct);
            // A read of zero bytes marks the end of the source stream.
            if (read <= 0) break;
            await stream.WriteAsync(buffer.AsMemory(0, read), _ct);
            sent += read;
            // Progress is skipped when the length is zero or unknown, which avoids dividing by
            // zero; 131072 of 262144 bytes reports 0.5.
            if (_length > 0) _progress?.Report((double)sent / _length);
            // The throttle is charged with the bytes just written, so the delay comes after each
            // chunk.
            await GlobalThrottle.ThrottleAsync(read, _ct);
        }
    }
}
