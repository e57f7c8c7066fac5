using System;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.Net.Http;
using ObsaRex.Services.Graph;

namespace ObsaRex.Services.Export;

/// <summary>Shared network helpers for the file exporters: fetch one message's MIME with
/// retries on transient failures (throttling / 5xx / dropped connections), plus cancel
/// classification.</summary>
internal static class ExportNet
{
    /// <summary>
    /// Four waits allow at most five attempts per message, with 220 s of waiting in total before
    /// the last error is rethrown.
    /// </summary>
    private static readonly TimeSpan[] Backoff =
    {
        TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(60), TimeSpan.FromSeconds(120),
    };

    /// <summary>
    /// GET <paramref name="messageId"/>'s MIME via <paramref name="graph"/>.GetMimeAsync,
    /// retrying the transient-failure backoff schedule. Throws the last exception when
    /// retries are exhausted or a non-transient error (4xx, etc.) surfaces.
    /// </summary>
    public static async Task<byte[]> FetchMimeAsync(GraphMailService graph, string messageId,
        string? shared, string folderName, CancellationToken ct)
    {
        int attempt = 0;
        while (true)
        {
            // The filter lets cancellation, non-transient errors and the fifth failure propagate
            // unchanged; the token check keeps a user cancel from being retried.
            try
            {
                return await graph.GetMimeAsync(messageId, shared, ct);
            }
            catch (Exception ex) when (attempt < Backoff.Length
                                       && ct.IsCancellationRequested == false
                                       && IsTransient(ex))
            {
                AppLogger.Info($"[Export] «{folderName}»: transient error ({ex.Message}), retry {attempt + 1} in {Backoff[attempt].TotalSeconds:0}s");
                // The delay also honors ct, so cancelling during a wait throws instead of
                // retrying.
                await Task.Delay(Backoff[attempt], ct);
                attempt++;
            }
        }
    }

    /// <summary>True when <paramref name="ex"/> is a cooperative cancel (the CancellationToken
    /// fired), as opposed to a network TaskCanceledException from a dead connection.</summary>
    public static bool IsUserCancel(Exception ex, CancellationToken ct)
        => ex is OperationCanceledException && ct.IsCancellationRequested;

    /// <summary>
    /// TaskCanceledException counts as transient because a dropped or timed-out request surfaces as
    /// one; a user cancel is excluded earlier by the token check.
    /// </summary>
    private static bool IsTransient(Exception ex)
        => ex is GraphException gex ? gex.IsTransient
         : ex is HttpRequestException or IOException or TaskCanceledException;
}
