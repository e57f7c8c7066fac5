using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace ObsaRex.Services.Graph;

/// <summary>
/// The Microsoft Graph mail client. All requests go through one shared static
/// <see cref="HttpClient"/>; the caller supplies the access token.
/// </summary>
public sealed class GraphMailService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(5) };

    // Global cap: the app drives a dozen mailboxes x 30-folder fan-out = ~360 calls per sweep,
    // and flooding the endpoint is exactly what provokes Graph's throttling (seen in the field as
    // "HttpRequestException: Retry later").
    private static readonly SemaphoreSlim Global = new(24);
    private const int PerMailbox = 4;
    private const int MaxAttempts = 6;
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Gates =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keys ignore case, so the same address in different casing shares one gate. A null address
    /// uses the "/me" gate.
    /// </summary>
    private static SemaphoreSlim GateFor(string? shared) =>
        Gates.GetOrAdd(shared ?? "/me", _ => new SemaphoreSlim(PerMailbox));
    private static readonly TimeSpan MaxRetryWait = TimeSpan.FromSeconds(30);
    // No single call waits longer than this in total. Beyond it the original error surfaces and
    // the operation ends - a long-lived cooldown must NEVER become a long-lived modal spinner.
    private static readonly TimeSpan MaxTotalWait = TimeSpan.FromSeconds(90);
    // Per-mailbox cooldown: once a mailbox has been throttled, later requests honour its deadline
    // instead of hammering and re-failing.
    private static readonly ConcurrentDictionary<string, long> Cooldown = new(StringComparer.OrdinalIgnoreCase);

    private readonly Func<CancellationToken, Task<string>> _token;

    public GraphMailService(Func<CancellationToken, Task<string>> tokenProvider) => _token = tokenProvider;

    // --- "all mail" fields pulled in one round-trip so the UI never lazy-loads per item -------
    private const string MessageFields =
        "id,internetMessageId,isRead,isDraft,flag,receivedDateTime,sentDateTime,hasAttachments,subject,from,toRecipients,ccRecipients";
    private const string SizeProp = "Integer 0x0E08"; // PR_MESSAGE_SIZE

    private static string Root(string? sharedAddress) =>
        string.IsNullOrEmpty(sharedAddress) ? "/me" : "/users/" + Uri.EscapeDataString(sharedAddress);

    // --- Send / create: the message collection takes the item itself as MIME --------------

    public Task SendMimeAsync(byte[] mime, string? sharedAddress, CancellationToken ct) =>
        SendMimeAsync(() => new Base64Content(new MemoryStream(mime, writable: false)), sharedAddress, ct);

    /// <summary>
    /// Send a <b>streaming</b> MIME message: <paramref name="header"/> then the body from
    /// <paramref name="openBody"/> (re-invoked on each attempt - a retry must be able to re-send),
    /// base64-encoded on the way out. Keeps an attachment-heavy mail off the Large Object Heap.
    /// </summary>
    public Task SendMimeAsync(byte[] header, Func<Stream> openBody, string? sharedAddress, CancellationToken ct, TimeSpan? maxWait = null) =>
        SendMimeAsync(() => new Base64Content(new ConcatStream(new MemoryStream(header, writable: false), openBody())), sharedAddress, ct, maxWait);

    private async Task SendMimeAsync(Func<HttpContent> content, string? shared, CancellationToken ct, TimeSpan? maxWait = null)
    {
        // maxWait lets a send use its own retry budget instead of the 90 s default.
        using var resp = await SendRawAsync(
            () => new HttpRequestMessage(HttpMethod.Post, AuthService.GraphBase + Root(shared) + "/sendMail") { Content = content() },
            shared, ct, maxWait);
        if (!resp.IsSuccessStatusCode) { var err = await resp.Content.ReadAsStringAsync(ct); throw GraphError(resp.StatusCode, err); }
    }

    /// <summary>Create a message in a folder from raw MIME; returns the new message id.</summary>
    public async Task<string?> CreateMimeAsync(string folderId, byte[] mime, string? shared, CancellationToken ct)
    {
        using var resp = await SendRawAsync(() => new HttpRequestMessage(HttpMethod.Post, AuthService.GraphBase + Root(shared) + "/mailFolders/" + folderId + "/messages")
        {
            Content = new Base64Content(new MemoryStream(mime, writable: false))
        }, shared, ct);
        var body = await resp.Content.ReadAsStringAsync(ct);
        if (!resp.IsSuccessStatusCode) throw GraphError(resp.StatusCode, body);
        // The result is null when the success body is not JSON or has no id.
        try { return JsonDocument.Parse(body).RootElement.GetProperty("id").GetString(); } catch { return null; }
    }

    // --- Folders -------------------------------------------------------------------

    public Task<JsonElement> ListFoldersAsync(string? shared, CancellationToken ct) =>
        GetJsonAsync(Root(shared) + "/mailFolders?$top=200&$select=id,displayName,totalItemCount,unreadItemCount", shared, ct);

    public async Task<int> GetFolderCountAsync(string folderId, string? shared, CancellationToken ct)
    {
        // Absent is "unknown", NOT zero: a folder that genuinely holds 0 messages says so with
        // totalItemCount:0 - so collapsing an omission to 0 only ever told a lie.
        var folder = await GetJsonAsync(Root(shared) + "/mailFolders/" + folderId + "?$select=totalItemCount", shared, ct);
        // -1 means the count is unknown. Callers must not treat it as empty.
        return folder.TryGetProperty("totalItemCount", out var c) ? c.GetInt32() : -1;
    }

    /// <summary>Resolve a well-known folder name (e.g. JunkEmail, DeletedItems) to the folder's id.</summary>
    public async Task<string?> GetFolderIdAsync(string wellKnownName, string? shared, CancellationToken ct)
    {
        try
        {
            // The well-known name takes the place of a folder id in the path. Any Graph error, for
            // example an unknown name, yields null.
            var root = await GetJsonAsync(Root(shared) + "/mailFolders/" + wellKnownName + "?$select=id", shared, ct);
            return root.GetProperty("id").GetString();
        }
        catch (GraphException) { return null; }
    }

    /// <summary>
    /// Whether the signed-in user may open a mailbox: reading its inbox succeeds only with read
    /// access. Never throws; Detail carries Graph's code and message.
    /// </summary>
    public async Task<(MailboxAccess Access, string Detail)> ProbeMailboxAsync(string address, CancellationToken ct)
    {
        try
        {
            await GetJsonAsync(Root(address) + "/mailFolders/inbox?$select=id", address, ct);
            return (MailboxAccess.Ok, "");
        }
        catch (GraphException ex) when (ex.Status == HttpStatusCode.Forbidden || ex.Code == "ErrorAccessDenied")
        {
            return (MailboxAccess.NoAccess, ex.Message);
        }
        catch (GraphException ex) when (ex.Status == HttpStatusCode.NotFound || ex.Code is "ErrorInvalidUser" or "MailboxNotEnabledForRESTAPI")
        {
            return (MailboxAccess.NotFound, ex.Message);
        }
        catch (Exception ex)
        {
            // Throttling, the network, a timeout: the callers try again later.
            return (MailboxAccess.Unknown, ex.Message);
        }
    }

    /// <summary>Up to <paramref name="max"/> of the newest messages in a folder, returned oldest first.</summary>
    /// <param name="withSize">Also expand the message size property (read it with <see cref="SizeOf"/>).</param>
    public async Task<List<JsonElement>> ListRecentMessagesAsync(string folderId, int max, string? shared, CancellationToken ct, bool withSize = false)
    {
        var result = new List<JsonElement>();
        // $top is capped at 1000 per page. Paging continues until max messages have been
        // collected.
        var url = AuthService.GraphBase + Root(shared) + "/mailFolders/" + folderId
                + "/messages" + $"?$top={Math.Min(max, 1000)}&$orderby=receivedDateTime desc&$select={MessageFields}"
                + (withSize ? "&$expand=singleValueExtendedProperties($filter=id eq '" + SizeProp + "')" : "");
        // If max is 0 or less, no request is made and the list is empty.
        while (url != null && result.Count < max)
        {
            var root = await GetJsonAbsoluteAsync(url, shared, ct);
            foreach (var m in root.GetProperty("value").EnumerateArray())
            {
                if (result.Count >= max) break;
                result.Add(m);
            }
            // nextLink is a full URL that already carries the query, so it goes to
            // GetJsonAbsoluteAsync unchanged.
            url = root.TryGetProperty("@odata.nextLink", out var nx) ? nx.GetString() : null;
        }
        // The query sorts newest first so the cap keeps the newest messages. Reversing afterwards
        // gives the promised oldest-first order.
        result.Reverse(); // oldest first
        return result;
    }

    /// <summary>Message size in octets from an expanded MAPI property, or -1 when absent.</summary>
    public static long SizeOf(JsonElement m)
    {
        // This returns the first value that parses as a long. A missing array or unparsable values
        // give -1.
        if (m.TryGetProperty("singleValueExtendedProperties", out var p) && p.ValueKind == JsonValueKind.Array)
            foreach (var e in p.EnumerateArray())
                if (e.TryGetProperty("value", out var v) && long.TryParse(v.GetString(), out var s)) return s;
        return -1;
    }

    public Task<JsonElement> ListChildFoldersAsync(string parentId, string? shared, CancellationToken ct) =>
        GetJsonAsync(Root(shared) + "/mailFolders/" + parentId + "/childFolders?$top=200&$select=id,displayName,totalItemCount", shared, ct);

    /// <summary>Every folder at one level, following paging - a parent holding more than a single
    /// page's worth of subfolders used to truncate the tree and hide the rest.</summary>
    public async Task<List<JsonElement>> ListAllFoldersAsync(string? parentId, string? shared, CancellationToken ct)
    {
        var root = parentId == null ? Root(shared) + "/mailFolders" : Root(shared) + "/mailFolders/" + parentId + "/childFolders";
        var next = AuthService.GraphBase + root + "?$top=200&$select=id,displayName,totalItemCount";
        var all = new List<JsonElement>();
        while (next != null)
        {
            var page = await GetJsonAbsoluteAsync(next, shared, ct);
            foreach (var f in page.GetProperty("value").EnumerateArray()) all.Add(f);
            next = page.TryGetProperty("@odata.nextLink", out var nx) ? nx.GetString() : null;
        }
        return all;
    }

    /// <summary>
    /// Every message id in a folder, oldest first, as ONE lazy enumeration rather than as
    /// accumulated lists: only one page is held at a time, however large the folder is.
    /// </summary>
    public async IAsyncEnumerable<string> EnumerateMessageIdsAsync(string folderId, string? shared, [EnumeratorCancellation] CancellationToken ct)
    {
        var url = AuthService.GraphBase + Root(shared) + "/mailFolders/" + folderId
                + "/messages?$top=100&$select=id&$orderby=receivedDateTime asc";
        while (url != null)
        {
            var root = await GetJsonAbsoluteAsync(url, shared, ct);
            foreach (var m in root.GetProperty("value").EnumerateArray())
                if (m.TryGetProperty("id", out var id) && id.GetString() is { } v) yield return v;
            url = root.TryGetProperty("@odata.nextLink", out var nx) ? nx.GetString() : null;
        }
    }

    /// <summary>Raw RFC 822 bytes (<c>/$value</c>).</summary>
    public async Task<byte[]> GetMimeAsync(string messageId, string? shared, CancellationToken ct)
    {
        using var resp = await SendRawAsync(() => new HttpRequestMessage(HttpMethod.Get,
            AuthService.GraphBase + Root(shared) + "/messages/" + messageId + "/$value"), shared, ct);
        if (!resp.IsSuccessStatusCode) { var err = await resp.Content.ReadAsStringAsync(ct); throw GraphError(resp.StatusCode, err); }
        return await resp.Content.ReadAsByteArrayAsync(ct);
    }

    // --- Per-message mutations ------------------------------------------------------
    public Task MarkReadAsync(string messageId, bool read, string? shared, CancellationToken ct) =>
        SendJsonAsync(HttpMethod.Patch, Root(shared) + "/messages/" + messageId, "{\"isRead\":" + (read ? "true" : "false") + "}", shared, ct);
    public Task SetFlagAsync(string messageId, bool flagged, string? shared, CancellationToken ct) =>
        SendJsonAsync(HttpMethod.Patch, Root(shared) + "/messages/" + messageId, "{\"flag\":{\"flagStatus\":\"" + (flagged ? "flagged" : "notFlagged") + "\"}}", shared, ct);
    public Task MoveAsync(string messageId, string destFolderId, string? shared, CancellationToken ct) =>
        SendJsonAsync(HttpMethod.Post, Root(shared) + "/messages/" + messageId + "/move", "{\"destinationId\":\"" + destFolderId + "\"}", shared, ct);
    public Task CopyAsync(string messageId, string destFolderId, string? shared, CancellationToken ct) =>
        SendJsonAsync(HttpMethod.Post, Root(shared) + "/messages/" + messageId + "/copy", "{\"destinationId\":\"" + destFolderId + "\"}", shared, ct);
    public Task DeleteAsync(string messageId, string? shared, CancellationToken ct) =>
        SendJsonAsync(HttpMethod.Delete, Root(shared) + "/messages/" + messageId, null, shared, ct);

    public async Task CreateFolderAsync(string displayName, string? shared, CancellationToken ct)
    {
        try
        {
            await SendJsonAsync(HttpMethod.Post, Root(shared) + "/mailFolders",
                JsonSerializer.Serialize(new { displayName }), shared, ct);
        }
        catch (GraphException ex) when (ex.Message.Contains("ErrorFolderExists", StringComparison.OrdinalIgnoreCase)) { /* exists - fine */ }
    }

    // --- plumbing -------------------------------------------------------------
    private Task<JsonElement> GetJsonAsync(string path, string? shared, CancellationToken ct) =>
        GetJsonAbsoluteAsync(AuthService.GraphBase + path, shared, ct);

    private async Task<JsonElement> GetJsonAbsoluteAsync(string absoluteUrl, string? shared, CancellationToken ct)
    {
        using var resp = await SendRawAsync(() => new HttpRequestMessage(HttpMethod.Get, absoluteUrl), shared, ct);
        var body = await resp.Content.ReadAsStringAsync(ct);
        if (!resp.IsSuccessStatusCode) throw GraphError(resp.StatusCode, body);
        // Clone detaches the element from its parsed document, so it stays usable after this
        // method returns.
        return JsonDocument.Parse(body).RootElement.Clone();
    }

    private async Task SendJsonAsync(HttpMethod method, string path, string? json, string? shared, CancellationToken ct)
    {
        using var resp = await SendRawAsync(() => new HttpRequestMessage(method, AuthService.GraphBase + path)
        {
            Content = json == null ? null : new StringContent(json, Encoding.UTF8, "application/json")
        }, shared, ct);
        if (!resp.IsSuccessStatusCode) { var err = await resp.Content.ReadAsStringAsync(ct); throw GraphError(resp.StatusCode, err); }
    }

    private async Task Authorize(HttpRequestMessage req, CancellationToken ct)
    {
        // The token is fetched on every attempt, so a retry after a long wait sends whatever the
        // provider returns at that moment.
        var tok = await _token(ct);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", tok);
        // Immutable ids: a message keeps its id when it is moved between folders.
        req.Headers.TryAddWithoutValidation("Prefer", "IdType=\"ImmutableId\"");
    }

    /// <summary>
    /// One Graph request, run through two gates: a shared cap of 24 concurrent calls for the
    /// whole process, and a per-mailbox cap of 4 - so one busy inbox cannot queue the other
    /// mailboxes behind it. Both are released across the retry wait, which is where a simple
    /// global gate used to starve everyone else.
    /// </summary>
    private async Task<HttpResponseMessage> SendRawAsync(Func<HttpRequestMessage> make, string? shared, CancellationToken ct, TimeSpan? maxWait = null)
    {
        // Requests without a shared address share the "/me" gate and cooldown keys. Every attempt
        // below counts toward one budget: limit is maxWait when given, otherwise 90 s, and it
        // covers both cooldown waits and retry waits.
        var gate = GateFor(shared);
        var limit = maxWait ?? MaxTotalWait; var waited = TimeSpan.Zero;
        for (var attempt = 1;; attempt++)
        {
            // A fresh request is built on every attempt because an HttpRequestMessage cannot be
            // sent twice. The factory also re-opens any body stream.
            using var req = make();
            // Reads and writes cool down in separate buckets per mailbox.
            var box = (shared ?? "/me") + (req.Method == HttpMethod.Get ? "|read" : "|write");
            // The cooldown is waited out before either gate is taken, so a mailbox that is cooling
            // down holds no slots that other calls could use.
            if (CooldownLeft(box) is { } cool && cool > TimeSpan.Zero)
            {
                // The cooldown wait is clamped so it never goes past the remaining budget. Once
                // the budget is used up, the request goes out without waiting.
                if (waited + cool > limit) cool = limit - waited;
                if (cool > TimeSpan.Zero) { waited += cool; await Task.Delay(cool, ct); }
            }
            // The mailbox gate is taken before the global one, so a call queued behind its own
            // busy mailbox never holds a global slot.
            await gate.WaitAsync(ct);  // per-mailbox: at most 4 in flight per shared mailbox
            HttpResponseMessage resp;
            try
            {
                await Global.WaitAsync(ct);
                // With ResponseHeadersRead the body is still unread when the gates are released.
                // The caller owns the response and must dispose it.
                try { await Authorize(req, ct); resp = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct); }
                finally { Global.Release(); }
            }
            finally { gate.Release(); }
            if (resp.StatusCode != HttpStatusCode.TooManyRequests
                && resp.StatusCode is not (HttpStatusCode.ServiceUnavailable or HttpStatusCode.GatewayTimeout))
                return resp;

            // Retry-After when the service gives one, otherwise exponential backoff.
            var retryAfter = resp.Headers.RetryAfter?.Delta;
            // Without Retry-After, the backoff is 2, 4, 8, 16, then 32 s for attempts 1 to 5, and
            // the last is capped to 30 s. That adds up to 60 s of sleep, inside the 90 s default
            // budget. Attempt 6 then returns whatever came back.
            var wait = retryAfter ?? TimeSpan.FromSeconds(Math.Pow(2, attempt));
            // The deadline stores the full wait before the 30 s cap below. If Retry-After is 60 s,
            // this call sleeps 30 s, and the next attempt's cooldown check then waits out the
            // remaining 30 s, as far as the budget allows.
            Cooldown[box] = Environment.TickCount64 + (long)wait.TotalMilliseconds;
            // On the last attempt the throttled response goes back to the caller as is. The
            // caller's status check turns it into a GraphException, and the cooldown stays
            // recorded for later calls.
            if (attempt >= MaxAttempts) return resp;

            if (wait > MaxRetryWait) wait = MaxRetryWait;
            // Not worth even starting: surface it quietly and let the caller defer. This is the
            // difference between "the app waits forever" and "the app waits and moves on".
            if (waited + wait > limit) return resp;
            waited += wait;
            AppLogger.Info($"[GRAPH] {shared ?? "own mailbox"}: throttled ({(int)resp.StatusCode}), retry {attempt} in {wait.TotalSeconds:0}s");
            // The throttled response is disposed before the wait, so its connection is not held
            // for up to 30 s.
            resp.Dispose();
            await Task.Delay(wait, ct);
        }
    }

    /// <summary>
    /// How much longer a mailbox's SEND (write) bucket is cooling down, or null when it is not.
    /// </summary>
    public static TimeSpan? SendCooldown(string? shared) => CooldownLeft((shared ?? "/me") + "|write");

    /// <summary>
    /// Environment.TickCount64 is monotonic, so wall-clock changes cannot stretch or cut a
    /// cooldown. An expired entry reads as null.
    /// </summary>
    private static TimeSpan? CooldownLeft(string box)
        => Cooldown.TryGetValue(box, out var until) && until > Environment.TickCount64
            ? TimeSpan.FromMilliseconds(until - Environment.TickCount64) : null;

    private static GraphException GraphError(HttpStatusCode code, string body)
    {
        var message = body; var codeName = "";
        // If the body is not JSON or lacks the error fields, the message stays the raw body. The
        // code may already be set when only "message" is missing.
        try { var e = JsonDocument.Parse(body).RootElement.GetProperty("error"); codeName = e.GetProperty("code").GetString() ?? ""; message = codeName + ": " + e.GetProperty("message").GetString(); } catch { }
        return new GraphException(code, message, codeName);
    }
}

/// <summary>What <see cref="GraphMailService.ProbeMailboxAsync"/> found out about a mailbox.</summary>
public enum MailboxAccess { Ok, NoAccess, NotFound, Unknown }

/// <summary>A failed Graph call: the HTTP status, the service's error code and its message.</summary>
public sealed class GraphException : Exception
{
    public GraphException(HttpStatusCode status, string message, string code = "") : base(message)
    {
        Status = status;
        Code = code;
    }

    public HttpStatusCode Status { get; }

    public string Code { get; }

    public bool IsAuth => Status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden;

    /// <summary>
    /// All 5xx and 429 count as transient, which is a wider set than SendRawAsync retries on.
    /// </summary>
    public bool IsTransient => (int)Status >= 500 || Status == HttpStatusCode.TooManyRequests;

    /// <summary>
    /// This matches either the service's error code or a 413 status.
    /// </summary>
    public bool IsTooLarge =>
        Code.Contains("SizeExceeded", StringComparison.OrdinalIgnoreCase) || Status == HttpStatusCode.RequestEntityTooLarge;
}
