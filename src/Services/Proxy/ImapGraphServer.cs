/*
 * Serves IMAP to mail clients on top of Microsoft Graph: HandleSessionAsync reads one tagged
 * command per line and dispatches it, passing the authenticated Mailbox and the selected
 * FolderState, both session locals, into the handlers. Folder commands resolve names through a
 * folder tree cached per address. SELECT builds a FolderState whose message list, sorted by UID,
 * defines the sequence numbers that FETCH, STORE, SEARCH, COPY/MOVE and EXPUNGE use; refreshes,
 * MOVE and EXPUNGE update that list in place. UIDs come from UidStore keyed by Internet
 * Message-ID, and the application's notices appear in the inbox as extra messages. Static caches
 * are shared by all sessions: well-known folder ids, the folder tree, a per-folder message
 * snapshot used when Graph cannot be reached, and downloaded MIME bytes kept under a memory
 * budget.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using MimeKit;
using ObsaRex.Models;
using ObsaRex.Services.Graph;

namespace ObsaRex.Services.Proxy;

// ---------------------------------------------------------------------------
// IMAP server over Microsoft Graph. Each folder shows its most recent Window
// messages with UIDs allocated locally. Message content (MIME) is fetched
// from Graph on first access and cached per message id.
// ---------------------------------------------------------------------------
public sealed class ImapGraphServer(IProxyContext ctx) : ProxyListener(ctx)
{
    /// <summary>
    /// Advertised in the greeting, in CAPABILITY replies and in the LOGIN OK code. AUTH=PLAIN is
    /// the only mechanism AuthenticateAsync accepts, and LITERAL+ matches AppendAsync skipping the
    /// continuation request for a {n+} literal.
    /// </summary>
    private const string Capabilities = "IMAP4rev1 UIDPLUS MOVE IDLE SPECIAL-USE LITERAL+ ID NAMESPACE AUTH=PLAIN";

    public override string Protocol => "IMAP";
    /// <summary>
    /// The refusal lines are untagged BYE replies with the UNAVAILABLE code, which is the IMAP form
    /// for a server closing the connection.
    /// </summary>
    protected override string BusyLine => "* BYE [UNAVAILABLE] ObsaRex: too many connections, try again later";
    protected override string LicenseLine => "* BYE [UNAVAILABLE] ObsaRex: license is not active on this computer - open ObsaRex";
    protected override string SeatLine => "* BYE [UNAVAILABLE] ObsaRex: the license network computer limit is reached - ask your administrator";

    // A session ends after 30 minutes without a command; every command
    // restarts the timer.
    private static readonly TimeSpan Idle = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Graph well-known folder names, each resolved with one Graph call by WellKnownMapAsync.
    /// Outbox is resolved only so that LoadFoldersAsync can recognise it and hide it.
    /// </summary>
    private static readonly string[] WellKnownNames = ["inbox", "sentitems", "drafts", "deleteditems", "junkemail", "archive", "outbox"];
    /// <summary>
    /// Per mailbox address, maps a Graph folder id to its well-known name. Nothing expires an
    /// entry; only ForgetFolders drops one. Address keys compare case-insensitively, so logins that
    /// differ only in case share one entry.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Dictionary<string, string>> WellKnownCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Per mailbox address, holds the folder list and the UTC time it was loaded. Besides backing
    /// the 10 s memo in GetFoldersAsync, an entry's presence decides in FinishAuthAsync whether a
    /// login may proceed while signed out, so only addresses with a cached tree can log in then.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (DateTime At, List<FolderInfo> List)> FolderCache = new(StringComparer.OrdinalIgnoreCase);
    private static readonly TimeSpan FolderTtl = TimeSpan.FromSeconds(10);
    /// <summary>
    /// The count requested from ListRecentMessagesAsync on each folder load. Messages beyond it
    /// never enter a session's list, so this server gives them no sequence number and no UID.
    /// </summary>
    private const int Window = 2000;
    /// <summary>
    /// The last successful Graph message load per "lowercased address|folder id", stored as clones.
    /// LoadMessagesAsync falls back to it when the user is signed out or Graph cannot be reached.
    /// </summary>
    private static readonly ConcurrentDictionary<string, List<Msg>> Snapshot = new();
    /// <summary>
    /// How long IdleAsync waits for client input before it polls the folder again.
    /// </summary>
    private static readonly TimeSpan IdlePoll = TimeSpan.FromSeconds(20);
    /// <summary>
    /// Downloaded MIME per "address|Message-ID". The Lazy wrapper makes concurrent first requests
    /// for one key share a single download task instead of each starting its own.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Lazy<Task<byte[]>>> MimeCache = new();
    /// <summary>
    /// Keys in download order, with their sizes. FetchMimeAsync evicts from the front, so the
    /// oldest downloads go first.
    /// </summary>
    private static readonly ConcurrentQueue<(string key, long size)> MimeOrder = new();
    /// <summary>
    /// Sum of the cached MIME sizes. It is changed only through Interlocked because downloads
    /// finish on different threads.
    /// </summary>
    private static long _mimeBytes;
    /// <summary>
    /// 128 MiB. FetchMimeAsync evicts entries until the total is back within this budget.
    /// </summary>
    private const long MimeBudget = 128L * 1024 * 1024;
    /// <summary>
    /// Matches the literal announcement that ends an APPEND line. Group 1 is the byte count and
    /// group 2 is the '+' of a non-synchronising literal: "Drafts (\Seen) {310+}" gives 310 bytes
    /// and no continuation request.
    /// </summary>
    private static readonly Regex RxAppendLiteral = new(@"\{(\d+)(\+?)\}\s*$", RegexOptions.Compiled);

    /// <summary>
    /// Registers the code-page encodings that .NET Core leaves out by default, so that
    /// Encoding.GetEncoding in Fix can resolve legacy charsets such as windows-1251 or shift_jis.
    /// </summary>
    static ImapGraphServer()
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    /// <summary>
    /// Runs one client connection as a read-dispatch loop. The loop ends on LOGOUT, a closed
    /// connection, three failed logins, cancellation of the session token, or an exception that
    /// neither catch below accepts. All replies go out in order on the same LineStream, so each
    /// handler writes its untagged lines before its tagged one.
    /// </summary>
    protected override async Task HandleSessionAsync(TcpClient client, CancellationToken appCt)
    {
        // Linked so that both application shutdown and the idle timer cancel every await in the
        // session.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(appCt);
        cts.CancelAfter(Idle);
        var ct = cts.Token;
        var s = new LineStream(await OpenClientStreamAsync(client, ct));
        // The greeting carries the capability list, so clients need not ask for it.
        await s.WriteLineAsync("* OK [CAPABILITY " + Capabilities + "] ObsaRex IMAP ready", ct);

        // Session state: auth stays null until a login succeeds, and sel stays null until a SELECT
        // or EXAMINE succeeds. Handlers receive both as arguments instead of reading shared
        // fields.
        Mailbox? auth = null;
        FolderState? sel = null;
        // Counts failed LOGIN and AUTHENTICATE attempts together for the whole session; a
        // successful login does not reset it.
        int failures = 0;
        // MinValue lets the first IDLE of a session start without the back-off delay.
        var lastIdle = DateTime.MinValue;

        while (true)
        {
            string? line = await s.ReadLineAsync(ct);
            // Null means the client closed the connection; the loop ends and the session returns
            // without sending a BYE.
            if (line == null) break;
            // Rearms the idle timer. Only commands read here do this, so lines read inside IDLE or
            // APPEND do not rearm it.
            cts.CancelAfter(Idle);
            // Parse splits off the tag and the uppercased command. A line holding only a tag
            // yields an empty command, which reaches the default case and gets BAD.
            var (tag, cmd, arg) = Parse(line);
            // An empty line, or one that starts with a space, has no tag and so cannot get a
            // tagged reply.
            if (tag.Length == 0) { await s.WriteLineAsync("* BAD Empty command", ct); continue; }
            // The arguments of LOGIN and AUTHENTICATE are masked, so the credentials on the
            // command line are not written to the debug log.
            AppLogger.Debug($"[IMAP] C: {tag} {cmd} {(cmd is "LOGIN" or "AUTHENTICATE" ? "***" : arg)}");

            try
            {
                switch (cmd)
                {
                    case "CAPABILITY":
                        await s.WriteLineAsync("* CAPABILITY " + Capabilities, ct);
                        await s.WriteLineAsync(tag + " OK CAPABILITY completed", ct);
                        break;
                    case "ID":
                        // The client's own ID parameters are ignored; the reply only names the
                        // server and its version.
                        await s.WriteLineAsync("* ID (\"name\" \"ObsaRex\" \"version\" \"" + Version() + "\")", ct);
                        await s.WriteLineAsync(tag + " OK ID completed", ct);
                        break;
                    case "NAMESPACE":
                        // One personal namespace with an empty prefix and "/" as delimiter, the
                        // same delimiter that LIST reports.
                        await s.WriteLineAsync("* NAMESPACE ((\"\" \"/\")) NIL NIL", ct);
                        await s.WriteLineAsync(tag + " OK NAMESPACE completed", ct);
                        break;

                    // -------------------------------------------------------
                    case "NOOP":
                    case "CHECK":
                        // Throttled to one refresh per 5 s: some clients
                        // send NOOP every second.
                        if (sel != null && auth != null && (DateTime.UtcNow - sel.LastRefresh).TotalSeconds > 5)
                            await RefreshAsync(sel, auth, s, ct);
                        // Before login, or with no folder selected, NOOP and CHECK only answer OK.
                        await s.WriteLineAsync(tag + " OK " + cmd + " completed", ct);
                        break;

                    case "IDLE":
                        // Guard has already written NO when it returns true, so the case just
                        // breaks.
                        if (await Guard(auth, tag, s, ct)) break;
                        if (sel == null) { await s.WriteLineAsync(tag + " NO No mailbox selected", ct); break; }
                        // Some clients end each IDLE with DONE and re-issue it
                        // immediately. An IDLE arriving within 500 ms of the
                        // previous one is held for a second, so such a client
                        // backs off instead of spinning.
                        if ((DateTime.UtcNow - lastIdle).TotalMilliseconds < 500)
                            await Task.Delay(1000, ct);
                        // Stamped before the IDLE runs, so the 500 ms test measures from the start
                        // of the previous IDLE and not from its DONE. The delay therefore applies
                        // only when the previous IDLE itself lasted under 500 ms.
                        lastIdle = DateTime.UtcNow;
                        // auth is non-null here because Guard passed.
                        await IdleAsync(tag, sel, auth!, s, ct);
                        break;

                    case "LOGOUT":
                        await s.WriteLineAsync("* BYE ObsaRex signing off", ct);
                        await s.WriteLineAsync(tag + " OK LOGOUT completed", ct);
                        // Returning ends the session, and the using declaration disposes the
                        // linked token source.
                        return;

                    case "LOGIN":
                        // The result replaces auth outright, so a failed LOGIN after a successful
                        // one leaves the session unauthenticated. On the third failure, counted
                        // across both commands, the client gets BYE and the session ends.
                        auth = await LoginAsync(tag, arg, s, ct);
                        if (auth == null && ++failures >= 3) { await s.WriteLineAsync("* BYE Too many failed logins", ct); return; }
                        break;
                    case "AUTHENTICATE":
                        auth = await AuthenticateAsync(tag, arg, s, ct);
                        if (auth == null && ++failures >= 3) { await s.WriteLineAsync("* BYE Too many failed logins", ct); return; }
                        break;

                    // -------------------------------------------------------
                    case "LIST":
                    case "LSUB":
                        if (await Guard(auth, tag, s, ct)) break;
                        await ListAsync(tag, cmd, arg, auth!, s, ct);
                        break;
                    case "SELECT":
                    case "EXAMINE":
                        if (await Guard(auth, tag, s, ct)) break;
                        sel = await SelectAsync(tag, cmd, arg, auth!, s, ct);
                        break;
                    case "STATUS":
                        if (await Guard(auth, tag, s, ct)) break;
                        await StatusAsync(tag, arg, auth!, s, ct);
                        break;
                    case "FETCH":
                    // UID FETCH, UID STORE and the other UID forms all arrive as the command UID;
                    // HandleFetchStoreAsync reads the subcommand from the argument.
                    case "UID":
                        if (await Guard(auth, tag, s, ct)) break;
                        if (sel == null) { await s.WriteLineAsync(tag + " NO No mailbox selected", ct); break; }
                        await HandleFetchStoreAsync(tag, cmd, arg, sel, auth!, s, ct);
                        break;
                    case "STORE":
                        if (await Guard(auth, tag, s, ct)) break;
                        if (sel == null) { await s.WriteLineAsync(tag + " NO No mailbox selected", ct); break; }
                        await StoreAsync(tag, arg, false, sel, auth!, s, ct);
                        break;
                    case "COPY":
                    case "MOVE":
                        if (await Guard(auth, tag, s, ct)) break;
                        if (sel == null) { await s.WriteLineAsync(tag + " NO No mailbox selected", ct); break; }
                        // The false argument selects sequence numbers; the UID forms come through
                        // HandleFetchStoreAsync with true.
                        await CopyMoveAsync(tag, arg, cmd == "MOVE", false, sel, auth!, s, ct);
                        break;
                    case "EXPUNGE":
                        if (await Guard(auth, tag, s, ct)) break;
                        if (sel == null) { await s.WriteLineAsync(tag + " NO No mailbox selected", ct); break; }
                        await ExpungeAsync(tag, sel, auth!, s, ct);
                        break;
                    case "SEARCH":
                        if (await Guard(auth, tag, s, ct)) break;
                        if (sel == null) { await s.WriteLineAsync(tag + " NO No mailbox selected", ct); break; }
                        await SearchAsync(tag, arg, false, sel, s, ct);
                        break;
                    case "APPEND":
                        if (await Guard(auth, tag, s, ct)) break;
                        await AppendAsync(tag, arg, auth!, s, ct);
                        break;
                    case "SUBSCRIBE":
                    case "UNSUBSCRIBE":
                        // Subscriptions are not stored: both commands answer OK, and LSUB lists
                        // the same folders as LIST.
                        await s.WriteLineAsync(tag + " OK " + cmd + " completed", ct);
                        break;
                    case "CREATE":
                        if (await Guard(auth, tag, s, ct)) break;
                        await CreateFolderAsync(tag, arg, auth!, s, ct);
                        break;
                    case "CLOSE":
                        // CLOSE removes the deleted messages of a read-write folder, with no
                        // untagged EXPUNGE replies.
                        if (sel != null && auth != null && !sel.ReadOnly)
                            foreach (var m in sel.Messages.Where(x => x.Deleted))
                                if (m.NoticeId != null) Ctx.Notices.Remove(m.NoticeId);
                                else await Ctx.Graph.DeleteAsync(m.Id, Shared(auth), ct);
                        // Cleared whether or not anything was deleted. The Deleted flags lived
                        // only in the session's Msg objects, so they are gone too. If a Graph
                        // delete throws, a catch handler below answers NO before this line runs,
                        // and the folder stays selected.
                        sel = null;
                        await s.WriteLineAsync(tag + " OK CLOSE completed", ct);
                        break;
                    default:
                        await s.WriteLineAsync(tag + " BAD Command not supported", ct);
                        break;
                }
            }
            catch (Exception ex) when (Failure.IsTemporary(ex, ct))
            {
                // Checked before the general Graph handler.
                var reason = Failure.Reason(ex);
                // The session continues after this NO. Exceptions that neither this handler nor
                // the GraphException handler accepts leave HandleSessionAsync.
                Ctx.ReportError(Protocol, ex.Message);
                await s.WriteLineAsync(tag + " NO [UNAVAILABLE] " + Failure.ClientText(reason), ct);
            }
            catch (GraphException ex)
            {
                Ctx.ReportError(Protocol, ex.Message);
                AppLogger.Warn("[IMAP] Graph error: " + ex.Message);
                // Sanitize turns CR and LF into spaces, so a multi-line Graph message cannot split
                // the reply into extra protocol lines.
                await s.WriteLineAsync(tag + " NO " + Sanitize(ex.Message), ct);
            }
        }
    }

    // ---------------------------------------------------------------------
    // AUTHENTICATE / LOGIN (ObsaRex account)
    // ---------------------------------------------------------------------

    private async Task<Mailbox?> LoginAsync(string tag, string arg, LineStream s, CancellationToken ct)
    {
        // Handles LOGIN user password, with quoted strings unescaped by SplitArgs; arguments past
        // the second are ignored. Example: LOGIN "user" "two words" gives the password "two
        // words".
        var a = SplitArgs(arg);
        if (a.Count < 2) { await s.WriteLineAsync(tag + " BAD LOGIN needs user and password", ct); return null; }
        return await FinishAuthAsync(tag, a[0], a[1], s, ct);
    }

    /// <summary>
    /// Handles AUTHENTICATE PLAIN. The base64 response is either given on the command line as an
    /// initial response or, when missing, read as the next line after a "+ " continuation. A "*"
    /// line cancels the exchange as SASL allows. A response SaslPlain.TryDecode cannot split gets
    /// BAD, and like every null return it counts as a failed login.
    /// </summary>
    private async Task<Mailbox?> AuthenticateAsync(string tag, string arg, LineStream s, CancellationToken ct)
    {
        if (!arg.Trim().StartsWith("PLAIN", StringComparison.OrdinalIgnoreCase))
        {
            await s.WriteLineAsync(tag + " NO Only AUTHENTICATE PLAIN is supported", ct);
            return null;
        }
        var parts = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string? b64 = parts.Length >= 2 ? parts[1] : null;
        if (b64 == null) { await s.WriteLineAsync("+ ", ct); b64 = await s.ReadLineAsync(ct); }
        if (b64 == null || b64 == "*") { await s.WriteLineAsync(tag + " BAD Cancelled", ct); return null; }
        if (!SaslPlain.TryDecode(b64, out string? user, out string? pass))
        {
            await s.WriteLineAsync(tag + " BAD Bad SASL", ct);
            return null;
        }
        return await FinishAuthAsync(tag, user!, pass!, s, ct);
    }

    /// <summary>
    /// Completes LOGIN and AUTHENTICATE alike. Ctx.ValidateLocal turns the credentials into a
    /// Mailbox or null. A rejection is answered only after FailDelay. A success is recorded with
    /// MarkAuthenticated and ReportSuccess before the OK. A null return tells the session loop to
    /// count a failure.
    /// </summary>
    private async Task<Mailbox?> FinishAuthAsync(string tag, string user, string pass, LineStream s, CancellationToken ct)
    {
        var mb = Ctx.ValidateLocal(user, pass);
        if (mb == null)
        {
            AppLogger.Warn("[IMAP] Local login rejected for «" + user + "».");
            await FailDelay(ct);
            await s.WriteLineAsync(tag + " NO [AUTHENTICATIONFAILED] Wrong ObsaRex user name or password", ct);
            return null;
        }
        // While signed out, a login is allowed only if an account exists and
        // this mailbox's folder tree is cached; otherwise the client gets one
        // clear answer.
        if (!Ctx.IsSignedIn && (!Ctx.HasAccount || !FolderCache.ContainsKey(mb.Address)))
        {
            // This refusal also returns null, so it counts toward the three failed logins.
            await s.WriteLineAsync(tag + " NO [UNAVAILABLE] " + Failure.ClientText(OutageReason.SignIn), ct);
            return null;
        }
        // Reached while signed out only when a cached folder tree exists; folder commands then
        // serve that tree whatever its age.
        if (!Ctx.IsSignedIn)
            AppLogger.Info("[IMAP] " + mb.Address + ": Microsoft 365 unavailable — serving last known folder state.");
        MarkAuthenticated(mb);
        AppLogger.Ok("[IMAP] " + mb.Address + ": client authenticated.");
        Ctx.ReportSuccess(Protocol, mb.Address);
        // The OK carries the capability list again, because clients may re-read capabilities after
        // authenticating.
        await s.WriteLineAsync(tag + " OK [CAPABILITY " + Capabilities + "] LOGIN completed", ct);
        return mb;
    }

    /// <summary>
    /// Returns true after answering NO when no login has succeeded, so callers break out of their
    /// case.
    /// </summary>
    private static async Task<bool> Guard(Mailbox? auth, string tag, LineStream s, CancellationToken ct)
    {
        if (auth != null) return false;
        await s.WriteLineAsync(tag + " NO Not authenticated", ct);
        return true;
    }

    /// <summary>The version the ID reply names; read only when a client asks for it.</summary>
    private static string Version() => App.Version;

    // null = own mailbox; a shared mailbox is addressed by its address
    private static string? Shared(Mailbox mb)
        => mb.Kind == MailboxKind.Shared ? mb.Address : null;

    // Drop everything cached about this mailbox's folders, so the next
    // request goes to Graph.
    private static void ForgetFolders(Mailbox mb)
    {
        // Called after CREATE, so the next LIST reloads the tree from Graph and also resolves the
        // well-known folder ids again.
        WellKnownCache.TryRemove(mb.Address, out _);
        FolderCache.TryRemove(mb.Address, out _);
    }
    // ---------------------------------------------------------------------
    // Folder listing (with IMAP aliases for well-known folders)
    // ---------------------------------------------------------------------

    private async Task<Dictionary<string, string>> WellKnownMapAsync(Mailbox mb, CancellationToken ct)
    {
        // Builds the id-to-name map once per address with one Graph lookup per well-known name, up
        // to seven calls. Names for which Graph returns no id are left out. Concurrent first calls
        // may each build the map; the later write replaces the earlier one.
        if (WellKnownCache.TryGetValue(mb.Address, out var cached)) return cached;
        var map = new Dictionary<string, string>();
        foreach (string wk in WellKnownNames)
        {
            string? id = await Ctx.Graph.GetFolderIdAsync(wk, Shared(mb), ct);
            if (id != null) map[id] = wk;
        }
        WellKnownCache[mb.Address] = map;
        return map;
    }

    // Folder tree memo (10 s). While signed out the cached tree is served
    // whatever its age; when Graph is unreachable an expired tree is served
    // too.
    private async Task<List<FolderInfo>> GetFoldersAsync(Mailbox mb, CancellationToken ct)
    {
        // A cache hit is a tree under 10 s old, or a tree of any age while signed out.
        if (FolderCache.TryGetValue(mb.Address, out var hit)
            && (DateTime.UtcNow - hit.At < FolderTtl || !Ctx.IsSignedIn))
            return hit.List;
        // With no cached tree at all, hit keeps its default value and hit.List is null, so the
        // catch filter fails and the error reaches the caller.
        try
        {
            var fresh = await LoadFoldersAsync(mb, ct);
            FolderCache[mb.Address] = (DateTime.UtcNow, fresh);
            return fresh;
        }
        catch (Exception ex) when (Failure.IsTemporary(ex, ct) && hit.List != null)
        {
            // Offline: an expired tree still beats a refused login.
            return hit.List;
        }
    }

    /// <summary>
    /// Turns Graph's folder list into FolderInfo entries. Only the "value" array of the response is
    /// read, and counts missing from an entry default to 0.
    /// </summary>
    private async Task<List<FolderInfo>> LoadFoldersAsync(Mailbox mb, CancellationToken ct)
    {
        // The well-known map is resolved first so that each folder can be tagged by its id.
        var wk = await WellKnownMapAsync(mb, ct);
        var json = await Ctx.Graph.ListFoldersAsync(Shared(mb), ct);
        var list = new List<FolderInfo>();
        foreach (var f in json.GetProperty("value").EnumerateArray())
        {
            string id = f.GetProperty("id").GetString()!;
            string display = f.GetProperty("displayName").GetString() ?? "Folder";
            wk.TryGetValue(id, out string? well);
            int total = f.TryGetProperty("totalItemCount", out var t) ? t.GetInt32() : 0;
            int unread = f.TryGetProperty("unreadItemCount", out var u) ? u.GetInt32() : 0;
            if (well == "outbox") continue; // in-flight, hide
            // MapName renames only the inbox, to INBOX as IMAP requires. Every other folder keeps
            // its display name, localized names included, and SpecialAttr marks the well-known
            // ones.
            list.Add(new FolderInfo(id, MapName(well, display), well, total, unread));
        }
        return list;
    }

    private static string MapName(string? well, string display) => well?.ToLowerInvariant() switch
    {
        "inbox" => "INBOX",
        _ => display
    };

    /// <summary>
    /// Special-use attributes for LIST. The inbox and ordinary folders get an empty string, which
    /// prints as "()".
    /// </summary>
    private static string SpecialAttr(FolderInfo f) => f.WellKnown?.ToLowerInvariant() switch
    {
        "sentitems" => "\\Sent",
        "drafts" => "\\Drafts",
        "deleteditems" => "\\Trash",
        "junkemail" => "\\Junk",
        "archive" => "\\Archive",
        _ => ""
    };

    /// <summary>
    /// Handles basic and extended LIST. A leading parenthesised selection list is checked only for
    /// SPECIAL-USE, and a RETURN clause is cut off, so return options are ignored and attributes
    /// are printed regardless.
    /// </summary>
    private async Task ListAsync(string tag, string cmd, string arg, Mailbox mb, LineStream s, CancellationToken ct)
    {
        bool onlySpecial = false;
        string a = arg.TrimStart();
        if (a.StartsWith('('))
        {
            int close = a.IndexOf(')');
            string opts = close > 0 ? a.Substring(1, close - 1) : "";
            onlySpecial = opts.Contains("SPECIAL-USE", StringComparison.OrdinalIgnoreCase);
            a = close > 0 ? a.Substring(close + 1).TrimStart() : a;
        }
        int ret = a.IndexOf("RETURN", StringComparison.OrdinalIgnoreCase);
        if (ret >= 0) a = a.Substring(0, ret);
        var parts = SplitArgs(a);
        // The reference name is ignored. With two arguments only the second is the pattern, with
        // one argument it is the pattern, and with none everything matches. Example: LIST "" "%"
        // uses the pattern "%".
        string pattern = parts.Count >= 2 ? Mutf7.Decode(parts[1]) : parts.Count == 1 ? Mutf7.Decode(parts[0]) : "*";
        // LIST "" "" asks for the hierarchy delimiter
        if (cmd == "LIST" && pattern.Length == 0)
        {
            await s.WriteLineAsync("* LIST (\\Noselect) \"/\" \"\"", ct);
            await s.WriteLineAsync(tag + " OK LIST completed", ct);
            return;
        }
        var rx = PatternToRegex(pattern);
        var folders = await GetFoldersAsync(mb, ct);
        foreach (var f in folders)
        {
            string special = SpecialAttr(f);
            // With the SPECIAL-USE selection option, folders without a special-use attribute are
            // left out, the inbox among them.
            if (onlySpecial && special.Length == 0) continue;
            if (!rx.IsMatch(f.ImapName)) continue;
            // The name goes out in modified UTF-7, the inverse of the Mutf7.Decode applied to the
            // pattern.
            await s.WriteLineAsync($"* {cmd} ({special}) \"/\" \"{Mutf7.Encode(f.ImapName)}\"", ct);
        }
        await s.WriteLineAsync(tag + " OK " + cmd + " completed", ct);
    }

    /// <summary>
    /// Converts an IMAP list pattern to an anchored, case-insensitive regex: * matches anything
    /// including "/", % matches anything but "/", and every other character matches literally.
    /// Example: "Sent%" becomes ^Sent[^/]*$, which matches "Sent Items" but not "Sent/Old".
    /// </summary>
    private static Regex PatternToRegex(string pattern)
    {
        var sb = new StringBuilder("^");
        foreach (char c in pattern)
        {
            sb.Append(c switch
            {
                '*' => ".*",
                '%' => "[^/]*",
                _ => Regex.Escape(c.ToString())
            });
        }
        sb.Append('$');
        return new Regex(sb.ToString(), RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Answers from the cached folder tree without selecting the folder. MESSAGES and UNSEEN come
    /// from Graph's item counts, not from the windowed list that SELECT loads, so for a folder
    /// holding more than Window messages they differ from the EXISTS of a SELECT.
    /// </summary>
    private async Task StatusAsync(string tag, string arg, Mailbox mb, LineStream s, CancellationToken ct)
    {
        string name = Mutf7.Decode(FirstQuotedOrWord(arg));
        var folders = await GetFoldersAsync(mb, ct);
        var f = folders.FirstOrDefault(f => f.ImapName.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (f == null) { await s.WriteLineAsync(tag + " NO Mailbox does not exist", ct); return; }
        // Counts include the notices the inbox shows, as SELECT does.
        var store = UidStore.Load(mb.Address, f.Id);
        var parts = new List<string>();
        // The items are the words between the first '(' and the last ')': STATUS "INBOX" (MESSAGES
        // UIDNEXT) gives MESSAGES and UIDNEXT. Unknown items map to an empty string and are
        // dropped from the reply.
        var items = arg[(arg.IndexOf('(') + 1)..arg.LastIndexOf(')')].Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Notices count both as messages and as unseen, because NoticeMessages creates them
        // without \Seen.
        int noticesHere = f.WellKnown == "inbox" ? Ctx.Notices.For(mb.Address).Count : 0;
        foreach (var item in items)
        {
            parts.Add(item.ToUpperInvariant() switch
            {
                "MESSAGES" => $"MESSAGES {f.Total + noticesHere}",
                "UNSEEN" => $"UNSEEN {f.Unread + noticesHere}",
                "UIDNEXT" => $"UIDNEXT {store.NextUid}",
                "UIDVALIDITY" => $"UIDVALIDITY {store.UidValidity}",
                "RECENT" => "RECENT 0",
                _ => ""
            });
        }
        await s.WriteLineAsync($"* STATUS \"{Mutf7.Encode(name)}\" ({string.Join(' ', parts.Where(x => x.Length > 0))})", ct);
        await s.WriteLineAsync(tag + " OK STATUS completed", ct);
    }

    // ---------------------------------------------------------------------
    // Message loading, SELECT, IDLE refresh
    // ---------------------------------------------------------------------

    // Notices appear in the inbox as ordinary messages with stable
    // Message-IDs.
    private async Task<List<Msg>> LoadMessagesAsync(string folderId, Mailbox mb, CancellationToken ct, bool isInbox)
    {
        // Same key form as Snapshot. The address is lowercased so logins that differ only in case
        // share one snapshot.
        string key = mb.Address.ToLowerInvariant() + "|" + folderId;
        List<Msg> list;
        try
        {
            // While signed out, an existing snapshot is served instead of a
            // Graph call.
            if (!Ctx.IsSignedIn && Snapshot.ContainsKey(key))
                throw new InvalidOperationException("Microsoft 365 sign-in required.");
            list = await LoadGraphMessagesAsync(folderId, mb, ct);
            // The snapshot holds clones because sessions change Seen, Flagged, Deleted and Id on
            // the Msg objects they receive.
            Snapshot[key] = list.Select(m => m.Clone()).ToList();
        }
        catch (Exception ex) when (Failure.IsTemporary(ex, ct) && Snapshot.TryGetValue(key, out var old))
        {
            // Cloned again so each fallback caller gets objects of its own. Without a snapshot,
            // the exception reaches the caller.
            list = old.Select(m => m.Clone()).ToList();
        }

        // Notices are appended unsorted; SelectAsync and RefreshAsync sort by UID.
        if (isInbox)
            list.AddRange(NoticeMessages(mb, folderId));

        return list;
    }

    /// <summary>Notices as IMAP messages with stable UIDs and stable
    /// Message-IDs.</summary>
    private List<Msg> NoticeMessages(Mailbox mb, string folderId)
    {
        // Each notice gets the Message-ID "obsarex-notice-" plus its id. That string is the
        // UidStore key, so a notice keeps its UID across reloads and sessions. Notices have an
        // empty Graph Id, and the Graph call sites check NoticeId first.
        var list = new List<Msg>();
        var notices = Ctx.Notices.For(mb.Address);
        // With no notices, the UidStore is neither loaded nor saved.
        if (notices.Count == 0) return list;
        var store = UidStore.Load(mb.Address, folderId);
        foreach (var n in notices)
        {
            string mid = "obsarex-notice-" + n.Id;
            list.Add(new Msg
            {
                Uid = store.GetOrAssign(mid),
                NoticeId = n.Id,
                InternetId = mid,
                Received = n.Created,
                Sent = n.Created,
                Subject = n.Subject,
                From = "ObsaRex <obsarex@obsarex.local>",
                To = mb.Address
            });
        }
        // Saving persists any UIDs that GetOrAssign has just handed out.
        store.Save();
        return list;
    }

    /// <summary>
    /// Lists the newest Window messages of a folder and assigns UIDs keyed by Internet Message-ID,
    /// falling back to the Graph id when a message has none. A message keeps its UID as long as
    /// that key stays the same.
    /// </summary>
    private async Task<List<Msg>> LoadGraphMessagesAsync(string folderId, Mailbox mb, CancellationToken ct)
    {
        var arr = await Ctx.Graph.ListRecentMessagesAsync(folderId, Window, Shared(mb), ct);
        var store = UidStore.Load(mb.Address, folderId);
        var list = new List<Msg>(arr.Count);
        var used = new HashSet<string>(StringComparer.Ordinal);
        foreach (var e in arr)
        {
            string gid = e.GetProperty("id").GetString()!;
            string mid = e.TryGetProperty("internetMessageId", out var im) ? im.GetString() ?? gid : gid;
            // Duplicate Message-IDs within one load get the Graph id appended, so each copy has
            // its own UID key: two messages with ID <m1> and Graph ids G1 and G2 get the keys
            // "<m1>" and "<m1>|G2".
            if (!used.Add(mid)) { mid = mid + "|" + gid; used.Add(mid); }

            // A missing received time falls back to now, and a missing sent time falls back to
            // MinValue, so such a message matches no SENTSINCE or SENTON search. From, To and Cc
            // are flattened to text only for SEARCH; FETCH reads addresses from the MIME instead.
            list.Add(new Msg
            {
                Uid = store.GetOrAssign(mid),
                Id = gid,
                InternetId = mid,
                Seen = e.TryGetProperty("isRead", out var rd) && rd.GetBoolean(),
                Draft = e.TryGetProperty("isDraft", out var dr) && dr.GetBoolean(),
                Flagged = e.TryGetProperty("flag", out var fl) && fl.TryGetProperty("flagStatus", out var fs) && fs.GetString() == "flagged",
                Received = e.TryGetProperty("receivedDateTime", out var rc) && rc.ValueKind == JsonValueKind.String ? rc.GetDateTimeOffset() : DateTimeOffset.UtcNow,
                Sent = e.TryGetProperty("sentDateTime", out var sc) && sc.ValueKind == JsonValueKind.String ? sc.GetDateTimeOffset() : DateTimeOffset.MinValue,
                Subject = e.TryGetProperty("subject", out var su) ? su.GetString() ?? "" : "",
                From = e.TryGetProperty("from", out var fr) ? Recipients(fr) : "",
                To = e.TryGetProperty("toRecipients", out var to) ? Recipients(to) : "",
                Cc = e.TryGetProperty("ccRecipients", out var cc) ? Recipients(cc) : ""
            });
        }
        store.Save();
        return list;
    }

    /// <summary>
    /// Flattens a Graph recipient object or array into "Name &lt;address&gt;" entries joined by ",
    /// ". Entries without emailAddress are skipped, and a missing name leaves " &lt;address&gt;".
    /// The result is only searched by substring, never parsed.
    /// </summary>
    private static string Recipients(JsonElement e)
    {
        var parts = new List<string>();
        void One(JsonElement r)
        {
            if (!r.TryGetProperty("emailAddress", out var ea)) return;
            string? name = ea.TryGetProperty("name", out var n) ? n.GetString() : null;
            string? addr = ea.TryGetProperty("address", out var a) ? a.GetString() : null;
            parts.Add($"{name} <{addr}>");
        }
        if (e.ValueKind == JsonValueKind.Array) foreach (var r in e.EnumerateArray()) One(r);
        else if (e.ValueKind == JsonValueKind.Object) One(e);
        return string.Join(", ", parts);
    }

    /// <summary>
    /// Opens a folder for the session: finds it in the folder tree, loads its messages and writes
    /// the SELECT responses. A missing folder returns null, which the session stores, so a failed
    /// SELECT leaves nothing selected.
    /// </summary>
    private async Task<FolderState?> SelectAsync(string tag, string cmd, string arg, Mailbox mb,
        LineStream s, CancellationToken ct)
    {
        string name = Mutf7.Decode(FirstQuotedOrWord(arg));
        var folders = await GetFoldersAsync(mb, ct);
        var f = folders.FirstOrDefault(f => f.ImapName.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (f == null) { await s.WriteLineAsync(tag + " NO Mailbox does not exist", ct); return null; }
        var store = UidStore.Load(mb.Address, f.Id);

        // FolderTotal and NoticeVersion are the baselines that RefreshAsync compares against to
        // decide whether to reload.
        var st = new FolderState
        {
            FolderId = f.Id, Name = f.ImapName, ReadOnly = cmd == "EXAMINE",
            FolderTotal = f.Total, IsInbox = f.WellKnown == "inbox", NoticeVersion = Ctx.Notices.Version,
            Messages = await LoadMessagesAsync(f.Id, mb, ct, isInbox: f.WellKnown == "inbox"),
            UidValidity = store.UidValidity
        };
        // Sorting by UID makes index + 1 the sequence number that every later command relies on.
        st.Messages.Sort((a, b) => a.Uid.CompareTo(b.Uid));
        int unseen = st.Messages.Count(x => !x.Seen);

        // EXISTS counts the loaded window plus any inbox notices, not the folder's full size.
        await s.WriteLineAsync($"* {st.Messages.Count} EXISTS", ct);
        await s.WriteLineAsync("* 0 RECENT", ct);
        await s.WriteLineAsync("* FLAGS (\\Seen \\Answered \\Flagged \\Deleted \\Draft)", ct);
        await s.WriteLineAsync($"* OK [UIDVALIDITY {st.UidValidity}] UIDs valid", ct);
        await s.WriteLineAsync($"* OK [UIDNEXT {store.NextUid}] Predicted next UID", ct);
        // UNSEEN reports the sequence number of the first unseen message, not its UID: when the
        // first two messages are read, it reports 3.
        if (unseen > 0) { int first = st.Messages.FindIndex(x => !x.Seen) + 1; await s.WriteLineAsync($"* OK [UNSEEN {first}] First unseen", ct); }
        // A read-only folder advertises no permanent flags.
        string pf = st.ReadOnly ? "" : "\\Seen \\Flagged \\Deleted \\Answered \\Draft";
        await s.WriteLineAsync("* OK [PERMANENTFLAGS (" + pf + ")] Limited", ct);
        await s.WriteLineAsync($"{tag} OK [{(st.ReadOnly ? "READ-ONLY" : "READ-WRITE")}] {cmd} completed", ct);
        return st;
    }

    /// <summary>
    /// Answers IDLE with a continuation, then until DONE alternates between waiting on input and
    /// refreshing the folder every IdlePoll. Lines other than DONE are ignored, and a closed
    /// connection returns without a tagged reply. Refresh failures from Graph are logged and
    /// skipped so the IDLE continues. The session's idle timer is not rearmed while this runs.
    /// </summary>
    private async Task IdleAsync(string tag, FolderState sel, Mailbox mb, LineStream s, CancellationToken ct)
    {
        await s.WriteLineAsync("+ idling", ct);

        // At most one read is ever pending: starting a second read while the
        // first still waits would lose a line.
        var readTask = s.ReadLineAsync(ct);
        while (true)
        {
            // When the delay wins, readTask keeps running and is awaited again on the next pass.
            var first = await Task.WhenAny(readTask, Task.Delay(IdlePoll, ct));
            if (ReferenceEquals(first, readTask))
            {
                string? d = await readTask;
                if (d == null) return;
                if (d.Trim().Equals("DONE", StringComparison.OrdinalIgnoreCase)) break;
                readTask = s.ReadLineAsync(ct);
                continue;
            }
            try { await RefreshAsync(sel, mb, s, ct); }
            catch (Exception ex) when (ex is GraphException || Failure.IsTemporary(ex, ct))
            {
                AppLogger.Debug("[IMAP] idle refresh: " + ex.Message);
            }
        }
        await s.WriteLineAsync(tag + " OK IDLE terminated", ct);
    }

    /// <summary>
    /// Brings the selected folder up to date for NOOP, CHECK and IDLE. It asks Graph only for the
    /// folder's item count and reloads the message list when that count differs from FolderTotal or
    /// when the inbox's notices changed. Messages missing from the reload are announced with
    /// EXPUNGE and new ones with EXISTS; flags of messages already in the session keep their
    /// values.
    /// </summary>
    private async Task RefreshAsync(FolderState sel, Mailbox mb, LineStream s, CancellationToken ct)
    {
        // Marked first so NOOPs within the next 5 s skip the refresh.
        sel.LastRefresh = DateTime.UtcNow;

        // The count is for change detection only; skip it when offline.
        int? count = null;
        // A failed count leaves count null, which is treated as unchanged.
        if (Ctx.IsSignedIn)
        {
            try { count = await Ctx.Graph.GetFolderCountAsync(sel.FolderId, Shared(mb), ct); }
            catch (Exception ex) when (Failure.IsTemporary(ex, ct)) { }
        }

        int n = Ctx.Notices.Version;
        // Reloads only when the inbox's notice version moved or a known, non-negative count
        // differs from FolderTotal. Example: FolderTotal 40 and Graph reports 41, so it reloads;
        // Graph unreachable gives count null, so it reloads only if notices changed.
        if (!(sel.IsInbox && n != sel.NoticeVersion)
            && (count == null || count < 0 || count == sel.FolderTotal))
            return; // nothing changed: no extra Graph call, client is idle

        if (count != null && count >= 0) sel.FolderTotal = count.Value;
        sel.NoticeVersion = n;
        var current = await LoadMessagesAsync(sel.FolderId, mb, ct, sel.IsInbox);
        // Keyed by InternetId, which LoadGraphMessagesAsync keeps unique within a load.
        var currentByKey = current.ToDictionary(c => c.InternetId, c => c);
        var removed = sel.Messages.Where(m => !currentByKey.ContainsKey(m.InternetId)).ToList();
        // Sequence numbers are computed before any removal and sent highest first, so each stays
        // valid when the client applies it. Removing sequences 2 and 5 sends 5 and then 2; sending
        // 2 first would make the old 5 become 4.
        foreach (int seq in removed.Select(m => sel.Messages.IndexOf(m) + 1).OrderByDescending(x => x))
            await s.WriteLineAsync($"* {seq} EXPUNGE", ct);
        foreach (var m in removed) sel.Messages.Remove(m);
        foreach (var m in sel.Messages)
            if (currentByKey.TryGetValue(m.InternetId, out var c) && c.Id != m.Id)
                m.Id = c.Id; // keep the Graph id current, matched by Message-ID
        var have = sel.Messages.Select(m => m.InternetId).ToHashSet();
        // New messages are those whose Message-ID the session does not hold. After sorting by UID,
        // only the new total is announced.
        var fresh = current.Where(c => !have.Contains(c.InternetId)).ToList();
        if (fresh.Count > 0)
        {
            sel.Messages.AddRange(fresh);
            sel.Messages.Sort((a, b) => a.Uid.CompareTo(b.Uid));
            await s.WriteLineAsync($"* {sel.Messages.Count} EXISTS", ct);
        }
    }

    // ---------------------------------------------------------------------
    // FETCH — section-accurate MIME serving
    // ---------------------------------------------------------------------

    private async Task HandleFetchStoreAsync(string tag, string cmd, string arg, FolderState sel,
        Mailbox mb, LineStream s, CancellationToken ct)
    {
        // Plain FETCH goes straight through. Otherwise the argument is a UID subcommand followed
        // by its own arguments, for example "FETCH 1:* (FLAGS)", split at the first space.
        if (cmd == "FETCH") { await FetchAsync(tag, arg, false, sel, mb, s, ct); return; }

        var head = arg.Split(' ', 2);
        string sub = head[0].ToUpperInvariant();
        string rest = head.Length > 1 ? head[1] : "";
        switch (sub)
        {
            case "FETCH": await FetchAsync(tag, rest, true, sel, mb, s, ct); break;
            case "STORE": await StoreAsync(tag, rest, true, sel, mb, s, ct); break;
            case "SEARCH": await SearchAsync(tag, rest, true, sel, s, ct); break;
            case "COPY": await CopyMoveAsync(tag, rest, false, true, sel, mb, s, ct); break;
            case "MOVE": await CopyMoveAsync(tag, rest, true, true, sel, mb, s, ct); break;
            // UID EXPUNGE passes its UID set, so only deleted messages inside that set are
            // removed.
            case "EXPUNGE": await ExpungeAsync(tag, sel, mb, s, ct, rest); break;
            default: await s.WriteLineAsync(tag + " BAD Unknown UID command", ct); break;
        }
    }

    // MIME is loaded once per message when any requested item needs it;
    // fetches of flags, UIDs and dates only skip the download.
    private async Task FetchAsync(string tag, string arg, bool byUid, FolderState sel, Mailbox mb,
        LineStream s, CancellationToken ct)
    {
        // Splits "set items" at the first space: "1:3 (FLAGS BODY.PEEK[HEADER])" gives the set 1:3
        // and, once the outer parentheses are stripped, two items from SplitItems.
        int sp = arg.IndexOf(' ');
        if (sp < 0) { await s.WriteLineAsync(tag + " BAD FETCH needs set and items", ct); return; }
        string set = arg[..sp];
        string specItems = arg[(sp + 1)..].Trim();
        if (specItems.StartsWith('(') && specItems.EndsWith(')'))
            specItems = specItems[1..^1];
        var items = SplitItems(specItems);

        foreach (var (seq, m) in Select(sel, set, byUid))
        {
            // Notices are MIME we already have; everything else is
            // downloaded once — on first request, across all sessions.
            byte[]? mime = items.Any(RequiresMime)
                ? (m.NoticeId != null
                    ? Ctx.Notices.Mime(m.NoticeId) ?? Array.Empty<byte>()
                    : await GetMimeStableAsync(m.InternetId, m.Id, mb, ct))
                : null;
            bool setSeen = false;
            // Each message's reply is assembled in memory, text and literal bytes together, and
            // written to the raw stream in one call, because a literal must be followed by exactly
            // its announced byte count.
            var resp = new ResponseBuilder();
            resp.Text($"* {seq} FETCH (");
            bool first = true;
            // Emit puts a single space between items and none before the first.
            void Emit(Action a) { if (!first) resp.Text(" "); first = false; a(); }

            // A UID FETCH reply must carry UID, so UID is added first when the client did not ask
            // for it.
            if (byUid && !items.Any(i => i.Equals("UID", StringComparison.OrdinalIgnoreCase)))
                Emit(() => resp.Text($"UID {m.Uid}"));

            foreach (var it in items)
            {
                string item = it.ToUpperInvariant();
                switch (item)
                {
                    case "UID":
                        Emit(() => resp.Text($"UID {m.Uid}"));
                        break;
                    case "FLAGS":
                        Emit(() => resp.Text("FLAGS (" + Flags(m) + ")"));
                        break;
                    case "INTERNALDATE":
                        Emit(() => resp.Text("INTERNALDATE \"" + InternalDate(m.Received) + "\""));
                        break;
                    case "RFC822.SIZE":
                        // A notice without stored MIME gets an empty array here, so its size is 0.
                        Emit(() => resp.Text($"RFC822.SIZE {mime!.Length}"));
                        break;
                    case "ENVELOPE":
                        Emit(() => resp.Text("ENVELOPE " + Envelope(mime!)));
                        break;
                    case "BODYSTRUCTURE":
                        Emit(() => resp.Text("BODYSTRUCTURE " + BodyStructure(mime!, extended: true)));
                        break;
                    case "BODY":
                        Emit(() => resp.Text("BODY " + BodyStructure(mime!, extended: false)));
                        break;
                    default:
                        if (item.StartsWith("BODY[") || item.StartsWith("BODY.PEEK[") ||
                            item == "RFC822" || item == "RFC822.HEADER" || item == "RFC822.TEXT")
                        {
                            // BODY.PEEK items and header-only items leave \Seen alone; any other
                            // body item marks the message read after the reply. Section returns
                            // the label in reply form, BODY[...] without .PEEK.
                            bool peek = item.StartsWith("BODY.PEEK");
                            var (sectionLabel, data) = Section(it, mime!);
                            if (!peek && !item.Contains("HEADER")) setSeen = true;
                            Emit(() => { resp.Text(sectionLabel + " "); resp.Literal(data); });
                        }
                        else Emit(() => resp.Text(item));
                        break;
                }
            }
            resp.Text(")\r\n");
            AppLogger.Debug("[IMAP] R: " + resp.Preview);
            await resp.WriteToAsync(s.Inner, ct);

            // \Seen is set after this message's reply has gone out, so that reply does not show it
            // and no extra FLAGS update is sent. A failed Graph update is ignored, and the
            // session's copy stays read.
            if (setSeen && !m.Seen && !sel.ReadOnly)
            {
                m.Seen = true;
                if (m.NoticeId == null)
                    try { await Ctx.Graph.MarkReadAsync(m.Id, true, Shared(mb), ct); } catch { }
            }
        }
        await s.WriteLineAsync(tag + " OK FETCH completed", ct);
    }

    /// <summary>
    /// Applies +FLAGS, -FLAGS or FLAGS to the selected messages. \Seen and \Flagged go to Graph,
    /// and the session copy changes only after the call succeeds. \Deleted is kept only in the
    /// session for EXPUNGE and CLOSE, and \Draft and \Answered are ignored. Example: "1:2
    /// +FLAGS.SILENT (\Seen \Deleted)" marks messages 1 and 2 read in Graph and deleted locally,
    /// with no FETCH replies.
    /// </summary>
    private async Task StoreAsync(string tag, string arg, bool byUid, FolderState sel, Mailbox mb,
        LineStream s, CancellationToken ct)
    {
        var parts = arg.Split(' ', 2);
        if (parts.Length < 2) { await s.WriteLineAsync(tag + " BAD STORE needs set and flags", ct); return; }
        string set = parts[0];
        string rest = parts[1].Trim();
        bool silent = rest.Contains(".SILENT", StringComparison.OrdinalIgnoreCase);
        // FLAGS without a sign replaces: each of the three handled flags is set if it is listed
        // and cleared if it is not.
        char op = rest.StartsWith('+') ? '+' : rest.StartsWith('-') ? '-' : '=';
        // A single flag may come without parentheses: "+FLAGS \Deleted".
        int open = rest.IndexOf('(');
        string flagSpec = open >= 0 ? rest[(open + 1)..rest.LastIndexOf(')')] : rest[(rest.IndexOf(' ') + 1)..];
        var flags = flagSpec.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(f => f.ToLowerInvariant()).ToHashSet();
        // A temporary failure on any message is remembered and turns the final reply into NO,
        // while the loop still works through the remaining messages. A GraphException leaves that
        // flag unchanged, and the reply stays OK.
        OutageReason? failed = null;

        foreach (var (seq, m) in Select(sel, set, byUid))
        {
            if (flags.Contains("\\seen") || op == '=')
            {
                bool want = op == '=' ? flags.Contains("\\seen") : op == '+';
                if (want != m.Seen)
                    try { if (m.NoticeId == null) await Ctx.Graph.MarkReadAsync(m.Id, want, Shared(mb), ct); m.Seen = want; }
                    catch (Exception ex) when (Failure.IsTemporary(ex, ct)) { failed = Failure.Reason(ex); }
                    catch (GraphException) { }
            }
            if (flags.Contains("\\flagged") || op == '=')
            {
                bool want = op == '=' ? flags.Contains("\\flagged") : op == '+';
                if (want != m.Flagged)
                    try { if (m.NoticeId == null) await Ctx.Graph.SetFlagAsync(m.Id, want, Shared(mb), ct); m.Flagged = want; }
                    catch (Exception ex) when (Failure.IsTemporary(ex, ct)) { failed = Failure.Reason(ex); }
                    catch (GraphException) { }
            }
            if (flags.Contains("\\deleted") || op == '=')
                m.Deleted = op == '=' ? flags.Contains("\\deleted") : op == '+';
            if (!silent)
                await s.WriteLineAsync($"* {seq} FETCH (FLAGS ({Flags(m)})" + (byUid ? $" UID {m.Uid}" : "") + ")", ct);
        }
        await s.WriteLineAsync(failed is { } reason
            ? tag + " NO [UNAVAILABLE] " + Failure.ClientText(reason)
            : tag + " OK STORE completed", ct);
    }

    /// <summary>
    /// Builds a predicate from the search keys before touching any message, then tests the
    /// session's loaded list, so Graph is not queried and messages beyond Window are never found. A
    /// NotSupportedException from SearchKey becomes NO [CANNOT]; any other parse error, such as a
    /// missing argument, becomes BAD.
    /// </summary>
    private async Task SearchAsync(string tag, string arg, bool byUid, FolderState sel, LineStream s, CancellationToken ct)
    {
        Func<Msg, int, bool> pred;
        try
        {
            var tokens = SearchTokens(arg);
            int pos = 0;
            // The CHARSET name is skipped and not used; matching is case-insensitive substring
            // matching on .NET strings.
            if (pos < tokens.Count && tokens[pos].Equals("CHARSET", StringComparison.OrdinalIgnoreCase)) pos += 2;
            var all = new List<Func<Msg, int, bool>>();
            while (pos < tokens.Count) all.Add(SearchKey(tokens, ref pos, sel));
            // Top-level keys are ANDed, as IMAP requires.
            pred = (m, q) => all.All(p => p(m, q));
        }
        catch (NotSupportedException ex) { await s.WriteLineAsync(tag + " NO [CANNOT] SEARCH " + ex.Message + " is not supported", ct); return; }
        catch { await s.WriteLineAsync(tag + " BAD Invalid SEARCH syntax", ct); return; }
        var hits = new List<uint>();
        for (int i = 0; i < sel.Messages.Count; i++)
            if (pred(sel.Messages[i], i + 1))
                hits.Add(byUid ? sel.Messages[i].Uid : (uint)(i + 1));
        await s.WriteLineAsync("* SEARCH" + (hits.Count > 0 ? " " + string.Join(' ', hits) : ""), ct);
        await s.WriteLineAsync(tag + " OK SEARCH completed", ct);
    }

    /// <summary>
    /// Splits search arguments into parentheses, atoms and unescaped quoted strings. Quoted strings
    /// carry a leading \x01 so SearchString can strip it and a quoted "(" or ")" is never taken for
    /// a parenthesis.
    /// </summary>
    private static List<string> SearchTokens(string arg)
    {
        var t = new List<string>();
        int i = 0;
        while (i < arg.Length)
        {
            char c = arg[i];
            if (c == ' ') { i++; continue; }
            if (c == '(' || c == ')') { t.Add(c.ToString()); i++; continue; }
            if (c == '"')
            {
                var sb = new StringBuilder();
                i++;
                while (i < arg.Length && arg[i] != '"') { if (arg[i] == '\\' && i + 1 < arg.Length) i++; sb.Append(arg[i++]); }
                i++;
                t.Add("\x01" + sb);
                continue;
            }
            int start = i;
            while (i < arg.Length && arg[i] != ' ' && arg[i] != '(' && arg[i] != ')') i++;
            t.Add(arg[start..i]);
        }
        return t;
    }

    /// <summary>
    /// Takes the next token and drops the quoted-string marker that SearchTokens added.
    /// </summary>
    private static string SearchString(List<string> t, ref int pos)
    {
        string s = t[pos++];
        return s.StartsWith('\x01') ? s[1..] : s;
    }

    /// <summary>
    /// Accepts IMAP dates with one- or two-digit days and English month abbreviations; any other
    /// form throws and ends up as BAD.
    /// </summary>
    private static DateTime SearchDate(List<string> t, ref int pos)
        => DateTime.ParseExact(SearchString(t, ref pos), new[] { "d-MMM-yyyy", "dd-MMM-yyyy" }, CultureInfo.InvariantCulture, DateTimeStyles.None).Date;

    /// <summary>
    /// Case-insensitive substring test used by every text search key.
    /// </summary>
    private static bool Has(string field, string needle) => field.Contains(needle, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Recursive-descent parser: each call consumes one search key with its arguments from t at pos
    /// and returns a predicate over the message and its sequence number. A parenthesised group ANDs
    /// its keys; a missing ")" runs past the end of t, and the resulting exception becomes BAD.
    /// </summary>
    private Func<Msg, int, bool> SearchKey(List<string> t, ref int pos, FolderState sel)
    {
        string key = t[pos++];
        if (key == "(")
        {
            var inner = new List<Func<Msg, int, bool>>();
            while (t[pos] != ")") inner.Add(SearchKey(t, ref pos, sel));
            pos++;
            return (m, q) => inner.All(p => p(m, q));
        }
        switch (key.ToUpperInvariant())
        {
            case "ALL": return (_, _) => true;
            case "SEEN": return (m, _) => m.Seen;
            case "UNSEEN": return (m, _) => !m.Seen;
            case "FLAGGED": return (m, _) => m.Flagged;
            case "UNFLAGGED": return (m, _) => !m.Flagged;
            case "DELETED": return (m, _) => m.Deleted;
            case "UNDELETED": return (m, _) => !m.Deleted;
            case "DRAFT": return (m, _) => m.Draft;
            case "UNDRAFT": return (m, _) => !m.Draft;
            case "NEW":
            case "RECENT":
            // No recent or answered state is kept, so NEW, RECENT and ANSWERED never match, while
            // OLD and UNANSWERED always do.
            case "ANSWERED": return (_, _) => false;
            case "OLD":
            case "UNANSWERED": return (_, _) => true;
            // Keywords are not stored. The keyword argument is consumed so parsing stays aligned,
            // and KEYWORD never matches.
            case "KEYWORD": pos++; return (_, _) => false;
            case "UNKEYWORD": pos++; return (_, _) => true;
            case "NOT": { var p = SearchKey(t, ref pos, sel); return (m, q) => !p(m, q); }
            case "OR": { var a = SearchKey(t, ref pos, sel); var b = SearchKey(t, ref pos, sel); return (m, q) => a(m, q) || b(m, q); }
            case "SUBJECT": { string v = SearchString(t, ref pos); return (m, _) => Has(m.Subject, v); }
            case "FROM": { string v = SearchString(t, ref pos); return (m, _) => Has(m.From, v); }
            case "TO": { string v = SearchString(t, ref pos); return (m, _) => Has(m.To, v); }
            case "CC": { string v = SearchString(t, ref pos); return (m, _) => Has(m.Cc, v); }
            // Date keys compare the local calendar date of the received time; the SENT variants
            // use the sent time instead.
            case "SINCE": { DateTime d = SearchDate(t, ref pos); return (m, _) => m.Received.LocalDateTime.Date >= d; }
            case "BEFORE": { DateTime d = SearchDate(t, ref pos); return (m, _) => m.Received.LocalDateTime.Date < d; }
            case "ON": { DateTime d = SearchDate(t, ref pos); return (m, _) => m.Received.LocalDateTime.Date == d; }
            case "SENTSINCE": { DateTime d = SearchDate(t, ref pos); return (m, _) => m.Sent.LocalDateTime.Date >= d; }
            case "SENTBEFORE": { DateTime d = SearchDate(t, ref pos); return (m, _) => m.Sent.LocalDateTime.Date < d; }
            case "SENTON": { DateTime d = SearchDate(t, ref pos); return (m, _) => m.Sent.LocalDateTime.Date == d; }
            case "UID":
            {
                string set = SearchString(t, ref pos);
                // In a UID set, "*" stands for the highest UID in the session's list, or 0 when
                // the list is empty.
                uint star = sel.Messages.Count == 0 ? 0 : sel.Messages.Max(x => x.Uid);
                var ranges = ParseSet(set, star);
                return (m, _) => ranges.Any(r => m.Uid >= r.lo && m.Uid <= r.hi);
            }
            case "HEADER":
            {
                string field = SearchString(t, ref pos).ToUpperInvariant();
                string v = SearchString(t, ref pos);
                // Only these header fields are searchable, matched against the values taken from
                // Graph; any other field answers NO [CANNOT]. For Message-ID the needle's angle
                // brackets are trimmed, so it matches with or without them.
                return field switch
                {
                    "MESSAGE-ID" => (m, _) => Has(m.InternetId, v.Trim('<', '>')),
                    "SUBJECT" => (m, _) => Has(m.Subject, v),
                    "FROM" => (m, _) => Has(m.From, v),
                    "TO" => (m, _) => Has(m.To, v),
                    "CC" => (m, _) => Has(m.Cc, v),
                    _ => throw new NotSupportedException("HEADER " + field)
                };
            }
            default:
                // A bare sequence set, e.g. "3:5"
                if (key.Length > 0 && key.All(ch => char.IsDigit(ch) || ch == ':' || ch == ',' || ch == '*'))
                {
                    // For a sequence set, "*" is the message count: with 10 messages, "2:*" covers
                    // 2 through 10.
                    var ranges = ParseSet(key, (uint)sel.Messages.Count);
                    return (_, q) => ranges.Any(r => q >= r.lo && q <= r.hi);
                }
                throw new NotSupportedException(key.ToUpperInvariant());
        }
    }

    /// <summary>
    /// Yields the selected messages with their sequence numbers in list order, each at most once,
    /// whatever order or overlap the set has. Example: the UID set 5:* with highest UID 3 parses as
    /// 3:5, so the message with UID 3 is included.
    /// </summary>
    private static IEnumerable<(int seq, Msg m)> Select(FolderState sel, string set, bool byUid)
    {
        uint star = byUid ? (sel.Messages.Count == 0 ? 0 : sel.Messages.Max(m => m.Uid)) : (uint)sel.Messages.Count;
        var ranges = ParseSet(set, star);
        for (int i = 0; i < sel.Messages.Count; i++)
        {
            var m = sel.Messages[i];
            uint key = byUid ? m.Uid : (uint)(i + 1);
            if (ranges.Any(r => key >= r.lo && key <= r.hi))
                yield return (i + 1, m);
        }
    }

    /// <summary>
    /// Parses a comma-separated set of numbers and ranges, replacing "*" with star and swapping
    /// reversed ranges. On an empty folder star is 0 and "*" becomes 0:0, which no sequence number
    /// matches because they start at 1.
    /// </summary>
    private static List<(uint lo, uint hi)> ParseSet(string set, uint star)
    {
        var ranges = new List<(uint, uint)>();
        foreach (var part in set.Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            var ab = part.Split(':');
            uint lo = ab[0] == "*" ? star : uint.Parse(ab[0]);
            uint hi = ab.Length > 1 ? (ab[1] == "*" ? star : uint.Parse(ab[1])) : lo;
            if (lo > hi) (lo, hi) = (hi, lo);
            ranges.Add((lo, hi));
        }
        return ranges;
    }

    // -----------------------------------------------------------------
    // MIME cache: one Graph $value download per message, shared by every
    // session, with a hard memory budget. Eviction only discards data that
    // can be downloaded again on the next request.
    // -----------------------------------------------------------------
    private Task<byte[]> GetMimeStableAsync(string internetId, string graphId, Mailbox mb, CancellationToken ct)
    {
        // Keyed by address and Message-ID rather than Graph id, so the same message keeps its
        // cache entry if its Graph id changes. WaitAsync lets this session stop waiting on
        // cancellation without cancelling the shared download, which runs on its own token in
        // FetchMimeAsync.
        string key = mb.Address + "|" + internetId;
        return MimeCache.GetOrAdd(key, _ => new Lazy<Task<byte[]>>(() => FetchMimeAsync(key, graphId, mb))).Value.WaitAsync(ct);
    }

    /// <summary>
    /// Runs once per cache key under a fixed three-minute timeout, independent of any session.
    /// After adding the new size it evicts the oldest entries until the total is within MimeBudget:
    /// with 120 MiB cached and a 20 MiB download the total reaches 140 MiB, and entries are dropped
    /// oldest first until it is 128 MiB or less. If the new entry itself is evicted, its bytes are
    /// still returned to the callers.
    /// </summary>
    private async Task<byte[]> FetchMimeAsync(string key, string graphId, Mailbox mb)
    {
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(3));
            var bytes = await Ctx.Graph.GetMimeAsync(graphId, Shared(mb), cts.Token);
            MimeOrder.Enqueue((key, bytes.LongLength));
            Interlocked.Add(ref _mimeBytes, bytes.LongLength);
            while (Interlocked.Read(ref _mimeBytes) > MimeBudget && MimeOrder.TryDequeue(out var old))
                if (MimeCache.TryRemove(old.key, out _)) Interlocked.Add(ref _mimeBytes, -old.size);
            return bytes;
        }
        catch
        {
            MimeCache.TryRemove(key, out _); // do not cache failures
            throw;
        }
    }

    /// <summary>
    /// Items answered from MIME. FLAGS, UID and INTERNALDATE are served from the session's list,
    /// and RFC822.SIZE needs the download because the size is the length of the bytes.
    /// </summary>
    private static bool RequiresMime(string item)
    {
        string it = item.ToUpperInvariant();
        return it is "ENVELOPE" or "BODYSTRUCTURE" or "RFC822.HEADER"
            or "BODY" or "RFC822" or "RFC822.TEXT" or "RFC822.SIZE"
            || it.StartsWith("BODY[") || it.StartsWith("BODY.PEEK[");
    }

    /// <summary>
    /// Flags in reply form; \Answered is never reported because it is not tracked.
    /// </summary>
    private static string Flags(Msg m)
    {
        var f = new List<string>();
        if (m.Seen) f.Add("\\Seen");
        if (m.Flagged) f.Add("\\Flagged");
        if (m.Draft) f.Add("\\Draft");
        if (m.Deleted) f.Add("\\Deleted");
        return string.Join(' ', f);
    }

    // ---------------------------------------------------------------------
    // CREATE / APPEND / COPY / MOVE / EXPUNGE
    // ---------------------------------------------------------------------

    private async Task CreateFolderAsync(string tag, string arg, Mailbox mb, LineStream s, CancellationToken ct)
    {
        // Creating a folder that already exists, compared case-insensitively, answers OK without a
        // Graph call. After a successful create, both folder caches are dropped so the next LIST
        // shows the new folder.
        string name = Mutf7.Decode(FirstQuotedOrWord(arg));
        if (string.IsNullOrWhiteSpace(name)) { await s.WriteLineAsync(tag + " BAD CREATE needs a mailbox name", ct); return; }
        if ((await GetFoldersAsync(mb, ct)).Any(f => f.ImapName.Equals(name, StringComparison.OrdinalIgnoreCase)))
        {
            await s.WriteLineAsync(tag + " OK CREATE completed", ct);
            return;
        }
        try
        {
            await Ctx.Graph.CreateFolderAsync(name, Shared(mb), ct);
            ForgetFolders(mb);
            await s.WriteLineAsync(tag + " OK CREATE completed", ct);
        }
        catch (GraphException ex) { Ctx.ReportError(Protocol, ex.Message); await s.WriteLineAsync(tag + " NO " + Sanitize(ex.Message), ct); }
    }

    /// <summary>
    /// Handles APPEND box [flags] [date] {n} or {n+}, using only the folder name and a \Seen
    /// anywhere before the literal. The literal is read in full before any NO is sent, because
    /// unread message bytes would otherwise be taken as the next commands.
    /// </summary>
    private async Task AppendAsync(string tag, string arg, Mailbox mb, LineStream s, CancellationToken ct)
    {
        var m = RxAppendLiteral.Match(arg);
        if (!m.Success) { await s.WriteLineAsync(tag + " BAD APPEND needs a literal", ct); return; }
        int size = int.Parse(m.Groups[1].Value);
        // Without '+', the client waits for the continuation line before it sends the bytes.
        bool sync = m.Groups[2].Value != "+";
        string head = arg[..m.Index];
        string folderName = Mutf7.Decode(FirstQuotedOrWord(head));
        var folders = await GetFoldersAsync(mb, ct);
        var folder = folders.FirstOrDefault(f => f.ImapName.Equals(folderName, StringComparison.OrdinalIgnoreCase));
        if (sync) await s.WriteLineAsync("+ Ready for literal data", ct);
        byte[] data = await s.ReadExactAsync(size, ct);
        // consume the CRLF that ends the literal
        await s.ReadLineAsync(ct);
        if (folder == null) { await s.WriteLineAsync(tag + " NO [TRYCREATE] Mailbox does not exist", ct); return; }
        try
        {
            string? newId = await Ctx.Graph.CreateMimeAsync(folder.Id, data, Shared(mb), ct);
            // Marking the message read is a second Graph call after the upload; its failure is
            // ignored and the reply stays OK.
            if (newId != null && head.Contains("\\Seen", StringComparison.OrdinalIgnoreCase))
                try { await Ctx.Graph.MarkReadAsync(newId, true, Shared(mb), ct); } catch { }
            AppLogger.Ok($"[IMAP] {mb.Address}: APPEND → {folder.ImapName}.");
            await s.WriteLineAsync(tag + " OK APPEND completed", ct);
        }
        catch (GraphException ex) { Ctx.ReportError(Protocol, ex.Message); await s.WriteLineAsync(tag + " NO " + Sanitize(ex.Message), ct); }
    }

    /// <summary>
    /// Copies or moves the selected messages to a folder found by name in the cached tree, calling
    /// Graph once per message in order. Notices are not copied, and MOVE dismisses them. Only MOVE
    /// changes the session's list, announcing each removed message with EXPUNGE.
    /// </summary>
    private async Task CopyMoveAsync(string tag, string arg, bool move, bool byUid, FolderState sel, Mailbox mb, LineStream s, CancellationToken ct)
    {
        var parts = arg.Split(' ', 2);
        if (parts.Length < 2) { await s.WriteLineAsync(tag + " BAD " + (move ? "MOVE" : "COPY") + " needs set and mailbox", ct); return; }
        string set = parts[0];
        string dest = Mutf7.Decode(FirstQuotedOrWord(parts[1]));
        var folders = await GetFoldersAsync(mb, ct);
        var folder = folders.FirstOrDefault(f => f.ImapName.Equals(dest, StringComparison.OrdinalIgnoreCase));
        if (folder == null) { await s.WriteLineAsync(tag + " NO [TRYCREATE] Destination mailbox does not exist", ct); return; }

        // Materialised first because the MOVE branch later removes these messages from the list
        // that Select reads.
        var targets = Select(sel, set, byUid).Select(x => x.m).ToList();
        foreach (var m in targets)
        {
            if (m.NoticeId != null)
            {
                if (move) Ctx.Notices.Remove(m.NoticeId); // notices: "move" = dismiss
                continue;
            }
            if (move) await Ctx.Graph.MoveAsync(m.Id, folder.Id, Shared(mb), ct);
            else await Ctx.Graph.CopyAsync(m.Id, folder.Id, Shared(mb), ct);
        }
        if (move)
        {
            // MOVE expunges the source messages itself; our own notice
            // removals must not show up again as a change at the next
            // refresh.
            sel.NoticeVersion = Ctx.Notices.Version;
            // Sequence numbers are taken before any removal and sent highest first, as in
            // RefreshAsync.
            var removedSeqs = targets.Select(m => sel.Messages.IndexOf(m) + 1).OrderByDescending(x => x).ToList();
            foreach (var m in targets) sel.Messages.Remove(m);
            foreach (int seq in removedSeqs)
                await s.WriteLineAsync($"* {seq} EXPUNGE", ct);
        }
        await s.WriteLineAsync(tag + " OK " + (move ? "MOVE" : "COPY") + " completed", ct);
    }

    /// <summary>
    /// Deletes the messages marked \Deleted in this session, limited to a UID set for UID EXPUNGE.
    /// A message whose delete fails temporarily stays in the list with its flag, and the reply is
    /// NO. Any other failure is logged, and the message is dropped from the session as if deleted.
    /// </summary>
    private async Task ExpungeAsync(string tag, FolderState sel, Mailbox mb, LineStream s, CancellationToken ct, string? uidSet = null)
    {
        // UID EXPUNGE (UIDPLUS) removes only the deleted messages within its UID set.
        var inSet = uidSet == null ? null : Select(sel, uidSet, true).Select(x => x.m).ToHashSet();
        var doomed = sel.Messages.Where(m => m.Deleted && (inSet == null || inSet.Contains(m))).ToList();
        var removed = new List<Msg>();
        OutageReason? failed = null;
        foreach (var m in doomed)
        {
            if (m.NoticeId != null) { Ctx.Notices.Remove(m.NoticeId); removed.Add(m); continue; }
            try { await Ctx.Graph.DeleteAsync(m.Id, Shared(mb), ct); removed.Add(m); }
            catch (Exception ex) when (Failure.IsTemporary(ex, ct)) { failed = Failure.Reason(ex); }
            catch (Exception ex) { AppLogger.Warn($"[IMAP] expunge {m.Uid}: {ex.Message}"); removed.Add(m); }
        }
        // Sequence numbers are taken before removal and sent highest first, so each EXPUNGE stays
        // valid in turn.
        var seqs = removed.Select(m => sel.Messages.IndexOf(m) + 1).OrderByDescending(x => x).ToList();
        foreach (var m in removed) sel.Messages.Remove(m);
        foreach (int seq in seqs)
            await s.WriteLineAsync($"* {seq} EXPUNGE", ct);
        // Our own removals must not echo back as spurious EXPUNGE events.
        sel.NoticeVersion = Ctx.Notices.Version;
        await s.WriteLineAsync(failed is { } reason
            ? tag + " NO [UNAVAILABLE] " + Failure.ClientText(reason)
            : tag + " OK EXPUNGE completed", ct);
    }
    // ---------------------------------------------------------------------
    // Sections
    // ---------------------------------------------------------------------

    private static (string label, byte[] data) Section(string item, byte[] mime)
    {
        // Resolves a body item to its reply label and bytes. The RFC822 forms map to the whole
        // message, its header or its text. For BODY[spec], a leading part number picks that part's
        // bytes and the rest names the piece: "1.2.MIME" gives part 1.2's MIME header, "2.HEADER"
        // the header of the message inside a message/rfc822 part 2, and "HEADER.FIELDS (FROM TO)"
        // only those header lines of the top message.
        string it = item.ToUpperInvariant();
        int b = item.IndexOf('[');
        int e = item.IndexOf(']');
        string spec = b >= 0 && e > b ? item[(b + 1)..e] : "";
        string su = spec.ToUpperInvariant();
        if (it == "RFC822") return ("RFC822", mime);
        if (it == "RFC822.HEADER") return ("RFC822.HEADER", HeaderBytes(mime));
        if (it == "RFC822.TEXT") return ("RFC822.TEXT", TextBytes(mime));
        // A numbered part ("2", "1.3.MIME", "2.HEADER") is served from that part's own bytes.
        var num = Regex.Match(su, @"^\d+(\.\d+)*");
        string rest = num.Success ? su[num.Length..].TrimStart('.') : su;
        byte[] src = num.Success ? PartBytes(mime, num.Value, rest == "MIME") : mime;
        byte[] data = rest switch
        {
            "" or "MIME" => src,
            "HEADER" => HeaderBytes(src),
            "TEXT" => TextBytes(src),
            _ when rest.StartsWith("HEADER.FIELDS") => HeaderFields(src, spec, rest.StartsWith("HEADER.FIELDS.NOT")),
            _ => src
        };
        // The label keeps the spec as the client sent it and drops .PEEK, because replies name
        // BODY[...].
        string label = "BODY[" + spec + "]";
        // partial fetch <start.count>
        int lt = item.IndexOf('<');
        // A partial fetch <start.count> is clamped to the data: with 500 bytes, <400.200> yields
        // bytes 400 to 499 and the label BODY[...]<400>, which carries only the start as IMAP
        // requires.
        if (lt > 0)
        {
            var po = item[(lt + 1)..item.IndexOf('>')].Split('.');
            int off = int.Parse(po[0]);
            int cnt = po.Length > 1 ? int.Parse(po[1]) : data.Length - off;
            off = Math.Min(off, data.Length);
            cnt = Math.Min(cnt, data.Length - off);
            data = data[off..(off + cnt)];
            label = $"BODY[{spec}]<{off}>";
        }
        return (label, data);
    }

    /// <summary>
    /// Returns the index just past the first blank line (CRLF CRLF), so header bytes keep that
    /// blank line. With no blank line the whole message counts as header. Bare-LF line ends are not
    /// recognised.
    /// </summary>
    private static int HeaderEnd(byte[] mime)
    {
        for (int i = 0; i + 3 < mime.Length; i++)
            if (mime[i] == 13 && mime[i + 1] == 10 && mime[i + 2] == 13 && mime[i + 3] == 10) return i + 4;
        return mime.Length;
    }

    private static byte[] HeaderBytes(byte[] mime) => mime[..HeaderEnd(mime)];

    /// <summary>
    /// The body after the header's blank line; empty when there is no body.
    /// </summary>
    private static byte[] TextBytes(byte[] mime)
    {
        int b = HeaderEnd(mime);
        return b < mime.Length ? mime[b..] : [];
    }

    /// <summary>
    /// The body of a numbered part as it stands in the message, or its MIME header; inside a
    /// message/rfc822 part the numbers go on in the enclosed message. Empty when there is no such part.
    /// </summary>
    private static byte[] PartBytes(byte[] mime, string path, bool header)
    {
        try
        {
            using var ms = new MemoryStream(mime);
            MimeEntity? cur = MimeMessage.Load(ms).Body;
            var steps = path.Split('.');
            // Each step picks a 1-based child of the current multipart. A non-multipart accepts
            // only 1, which selects the entity itself, so part "1" of a single-part message is its
            // body. Before each step after the first, a message/rfc822 part is replaced by its
            // enclosed body. Example: "2.1", where part 2 is message/rfc822, first picks part 2
            // and then part 1 of the enclosed message.
            for (int k = 0; k < steps.Length && cur != null; k++)
            {
                if (k > 0 && cur is MessagePart inner) cur = inner.Message?.Body;
                int i = int.Parse(steps[k]) - 1;
                cur = cur is Multipart mp ? (i < mp.Count ? mp[i] : null) : i == 0 ? cur : null;
            }
            if (cur == null) return [];
            var fo = FormatOptions.Default.Clone();
            // Writes with CRLF line ends, as IMAP message data uses.
            fo.NewLineFormat = NewLineFormat.Dos;
            using var outMs = new MemoryStream();
            // For .MIME only the part's header fields are written, followed by the blank line that
            // ends them; otherwise contentOnly writes the part's body in its transfer encoding.
            if (header) { cur.Headers.WriteTo(fo, outMs); outMs.Write("\r\n"u8); }
            else cur.WriteTo(fo, outMs, contentOnly: true);
            return outMs.ToArray();
        }
        catch { return []; }
    }

    /// <summary>
    /// Keeps the header lines whose field name is in the parenthesised list, or with
    /// HEADER.FIELDS.NOT drops them, comparing names case-insensitively, and ends with a blank
    /// line. Example: "HEADER.FIELDS (SUBJECT)" returns the Subject line followed by CRLF.
    /// </summary>
    private static byte[] HeaderFields(byte[] mime, string section, bool not)
    {
        int b = section.IndexOf('(');
        int e = section.LastIndexOf(')');
        var names = b < 0 || e <= b ? new HashSet<string>() :
            section[(b + 1)..e].Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(x => x.ToLowerInvariant()).ToHashSet();
        // Latin-1 keeps 8-bit header bytes as they are.
        string header = Encoding.Latin1.GetString(HeaderBytes(mime));
        var sb = new StringBuilder();
        foreach (string line in SplitHeaderLines(header))
        {
            int colon = line.IndexOf(':');
            // colon > 0 skips lines without a field name, and != not flips the test for the NOT
            // form.
            if (colon > 0 && names.Contains(line[..colon].Trim().ToLowerInvariant()) != not)
                sb.Append(line).Append("\r\n");
        }
        sb.Append("\r\n");
        return Encoding.Latin1.GetBytes(sb.ToString());
    }

    /// <summary>
    /// Yields header fields up to the first empty line. A continuation line starting with a space
    /// or tab is appended to its field without the line break, so a folded field comes back as one
    /// line.
    /// </summary>
    private static IEnumerable<string> SplitHeaderLines(string header)
    {
        string? cur = null;
        foreach (string raw in header.Split("\r\n"))
        {
            if (raw.Length == 0) { if (cur != null) yield return cur; cur = null; break; }
            if ((raw[0] == ' ' || raw[0] == '\t') && cur != null) { cur += raw; continue; }
            if (cur != null) yield return cur;
            cur = raw;
        }
        if (cur != null) yield return cur;
    }

    // ---------------------------------------------------------------------
    // Envelope / body structure (MimeKit)
    // ---------------------------------------------------------------------

    private static string Envelope(byte[] mime)
    {
        // Builds the IMAP ENVELOPE list in its fixed order: date, subject, from, sender, reply-to,
        // to, cc, bcc, in-reply-to, message-id. Sender and Reply-To fall back to From when absent,
        // and a message MimeKit cannot parse yields NIL.
        try
        {
            using var ms = new MemoryStream(mime);
            var msg = MimeMessage.Load(ms);
            string date = msg.Date == default ? "NIL" : Str(msg.Date.ToString("ddd, dd MMM yyyy HH:mm:ss zzz", CultureInfo.InvariantCulture));
            return "(" + date + " " + Str(msg.Subject) + " " + Addr(msg.From.Mailboxes) + " " +
                   Addr(msg.Sender != null ? new[] { msg.Sender } : msg.From.Mailboxes) + " " +
                   Addr(msg.ReplyTo.Mailboxes.Any() ? msg.ReplyTo.Mailboxes : msg.From.Mailboxes) + " " +
                   Addr(msg.To.Mailboxes) + " " + Addr(msg.Cc.Mailboxes) + " " + Addr(msg.Bcc.Mailboxes) + " " +
                   Id(msg.InReplyTo) + " " + Id(msg.MessageId) + ")";
        }
        catch { return "NIL"; }

        // MimeKit gives message ids without their angle brackets; the envelope carries them.
        static string Id(string? id) => id == null ? "NIL" : Str("<" + id + ">");

        // Each mailbox becomes (name NIL local-part domain). Group addresses are skipped, and an
        // empty list becomes NIL.
        static string Addr(IEnumerable<MimeKit.InternetAddress> a)
        {
            var parts = a.OfType<MimeKit.MailboxAddress>()
                .Select(i => $"({Str(string.IsNullOrEmpty(i.Name) ? null : i.Name)} NIL {Str(i.LocalPart)} {Str(i.Domain)})")
                .ToList();
            return parts.Count == 0 ? "NIL" : "(" + string.Join("", parts) + ")";
        }
    }

    /// <summary>
    /// Parses the message and renders its body structure, applying one charset hint to every
    /// parameter and filename. Unparsable MIME gets a minimal text/plain structure of size 0
    /// instead.
    /// </summary>
    private static string BodyStructure(byte[] mime, bool extended)
    {
        try
        {
            using var ms = new MemoryStream(mime);
            var msg = MimeMessage.Load(ms);
            string? hint = DetectCharset(msg);
            return Part(msg.Body, extended, hint);
        }
        catch { return "(\"text\" \"plain\" NIL NIL NIL \"7bit\" 0 0)"; }
    }

    /// <summary>First part charset that is not UTF-8, ASCII or Latin-1.
    /// MIME has no way to declare filename encodings, so a declared charset
    /// is the best hint available.</summary>
    private static string? DetectCharset(MimeMessage m)
    {
        foreach (var part in m.BodyParts)
        {
            string? cs = part.ContentType?.Charset;
            if (string.IsNullOrEmpty(cs)) continue;
            string l = cs.ToLowerInvariant();
            if (l is not ("utf-8" or "utf8" or "us-ascii" or "ascii" or "iso-8859-1" or "latin1"))
                return cs;
        }
        return null;
    }

    /// <summary>Transcodes a string that arrived as raw Latin-1 bytes into
    /// the encoding its MIME declaration named. Characters above U+00FF mean
    /// the string has already been decoded properly and is returned
    /// unchanged — the operation is idempotent.</summary>
    private static string Fix(string? s, string? hint)
    {
        if (string.IsNullOrEmpty(s) || hint == null) return s!;
        bool low = false;
        foreach (char c in s)
        {
            if (c >= 0x100) return s;
            if (c > 0x7F) low = true;
        }
        if (!low) return s;
        try
        {
            // Example: a filename stored as windows-1251 bytes but read as Latin-1 shows up as
            // characters between U+00C0 and U+00FF. Turning them back into Latin-1 bytes and
            // decoding those as windows-1251 yields the Cyrillic name.
            var fixedStr = Encoding.GetEncoding(hint).GetString(Encoding.Latin1.GetBytes(s));
            return string.IsNullOrEmpty(fixedStr) ? s : fixedStr;
        }
        catch { return s; }
    }

    /// <summary>
    /// Renders one entity in IMAP BODY or BODYSTRUCTURE form. A multipart lists its children's
    /// structures back to back, with no separator as the grammar requires, then its subtype and,
    /// when extended, its parameters and three NILs. A leaf gives type, subtype, parameters, NIL
    /// id, NIL description, encoding and size, plus the line count for text parts, and when
    /// extended NIL md5, the disposition, and NIL language and location.
    /// </summary>
    private static string Part(MimeEntity entity, bool ext, string? hint)
    {
        if (entity is Multipart mp)
        {
            var sb = new StringBuilder("(");
            foreach (var p in mp) sb.Append(Part(p, ext, hint));
            sb.Append(' ').Append(Str(mp.ContentType.MediaSubtype));
            if (ext) sb.Append(' ').Append(Params(mp.ContentType, hint)).Append(" NIL NIL NIL");
            sb.Append(')');
            return sb.ToString();
        }
        var ct = entity.ContentType;
        long size = 0;
        int lines = 0;
        if (entity is MimePart mpp && mpp.Content != null)
        {
            using var ms = new MemoryStream();
            mpp.Content.WriteTo(ms); // the size and lines of the encoded body, as it is sent
            size = ms.Length;
            // Lines are counted as LF bytes in the encoded body, and only for text parts.
            if (ct.MediaType.Equals("text", StringComparison.OrdinalIgnoreCase))
            {
                ms.Position = 0;
                int b;
                while ((b = ms.ReadByte()) != -1) if (b == '\n') lines++;
            }
        }
        // A message/rfc822 part is not a MimePart, so it reports size 0 and the default encoding,
        // which ImapEncoding prints as 7BIT.
        string enc = ImapEncoding((entity as MimePart)?.ContentTransferEncoding ?? MimeKit.ContentEncoding.Default);
        var r = new StringBuilder($"{Str(ct.MediaType)} {Str(ct.MediaSubtype)} {Params(ct, hint)} NIL NIL {Str(enc)} {size}");
        if (ct.MediaType.Equals("text", StringComparison.OrdinalIgnoreCase)) r.Append($" {lines}");
        if (ext) r.Append($" NIL {Dsp(entity, hint)} NIL NIL");
        return "(" + r + ")";
    }

    /// <summary>
    /// The disposition with only its filename parameter, repaired by Fix; NIL when the part has no
    /// Content-Disposition header.
    /// </summary>
    private static string Dsp(MimeEntity e, string? hint)
    {
        var d = e.ContentDisposition;
        if (d == null) return "NIL";
        var fn = Fix(d.FileName, hint);
        string parms = string.IsNullOrEmpty(fn) ? "NIL" : "(\"filename\" " + Str(fn) + ")";
        return $"({Str(d.Disposition)} {parms})";
    }

    /// <summary>
    /// All Content-Type parameters as a name/value list, each value passed through Fix; NIL when
    /// there are none.
    /// </summary>
    private static string Params(ContentType ct, string? hint)
    {
        var list = ct.Parameters;
        if (list.Count == 0) return "NIL";
        var sb = new StringBuilder("(");
        bool first = true;
        foreach (var p in list)
        {
            if (!first) sb.Append(' ');
            first = false;
            sb.Append(Str(p.Name)).Append(' ').Append(Str(Fix(p.Value, hint)));
        }
        sb.Append(')');
        return sb.ToString();
    }

    /// <summary>
    /// Anything not listed, an explicit 7bit included, prints as 7BIT.
    /// </summary>
    private static string ImapEncoding(MimeKit.ContentEncoding e) => e switch
    {
        MimeKit.ContentEncoding.EightBit => "8BIT",
        MimeKit.ContentEncoding.Binary => "BINARY",
        MimeKit.ContentEncoding.Base64 => "BASE64",
        MimeKit.ContentEncoding.QuotedPrintable => "QUOTED-PRINTABLE",
        MimeKit.ContentEncoding.UUEncode => "X-UUENCODE",
        _ => "7BIT"
    };

    /// <summary>
    /// IMAP quoted string with backslash and double quote escaped; null becomes NIL.
    /// </summary>
    private static string Str(string? s) => s == null ? "NIL" : "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

    private static string Sanitize(string s) => s.Replace("\r", " ").Replace("\n", " ");

    /// <summary>
    /// IMAP date-time form. The sign is written separately because TimeSpan hours and minutes are
    /// negative for negative offsets: an offset of -03:30 gives "-0330".
    /// </summary>
    private static string InternalDate(DateTimeOffset d)
    {
        var off = d.Offset;
        string sign = off < TimeSpan.Zero ? "-" : "+";
        return d.ToString("dd-MMM-yyyy HH:mm:ss", CultureInfo.InvariantCulture)
             + $" {sign}{Math.Abs(off.Hours):00}{Math.Abs(off.Minutes):00}";
    }

    // ---------------------------------------------------------------------
    // Argument parsing (literals handled by callers)
    // ---------------------------------------------------------------------

    private static (string tag, string cmd, string arg) Parse(string line)
    {
        // Splits into at most three pieces, so the argument keeps its own spaces. The command is
        // uppercased and the tag is kept as sent.
        var p = line.Split(' ', 3);
        if (p.Length < 2) return (p.Length == 1 ? p[0] : "", "", "");
        return (p[0], p[1].ToUpperInvariant(), p.Length > 2 ? p[2] : "");
    }

    /// <summary>
    /// Splits IMAP arguments on spaces, unescaping backslashes inside quoted strings and dropping
    /// the quotes; an unclosed quote runs to the end. Example: "My Folder" INBOX gives My Folder
    /// and INBOX.
    /// </summary>
    private static List<string> SplitArgs(string arg)
    {
        var r = new List<string>();
        int i = 0;
        while (i < arg.Length)
        {
            if (arg[i] == ' ') { i++; continue; }
            if (arg[i] == '"')
            {
                var sb = new StringBuilder();
                i++;
                while (i < arg.Length && arg[i] != '"')
                {
                    if (arg[i] == '\\' && i + 1 < arg.Length) i++;
                    sb.Append(arg[i++]);
                }
                i++;
                r.Add(sb.ToString());
                continue;
            }
            int start = i;
            while (i < arg.Length && arg[i] != ' ') i++;
            r.Add(arg[start..i]);
        }
        return r;
    }

    /// <summary>
    /// The first argument, or an empty string when there is none.
    /// </summary>
    private static string FirstQuotedOrWord(string arg) => SplitArgs(arg).FirstOrDefault() ?? "";

    /// <summary>
    /// Splits FETCH items on spaces outside brackets and parentheses: "UID FLAGS
    /// BODY.PEEK[HEADER.FIELDS (FROM TO)]" gives three items.
    /// </summary>
    private static List<string> SplitItems(string spec)
    {
        var r = new List<string>();
        int depth = 0, start = 0;
        for (int i = 0; i < spec.Length; i++)
        {
            char c = spec[i];
            if (c == '(' || c == '[') depth++;
            else if (c == ')' || c == ']') depth--;
            else if (c == ' ' && depth == 0)
            {
                if (i > start) r.Add(spec[start..i]);
                start = i + 1;
            }
        }
        if (start < spec.Length) r.Add(spec[start..]);
        return r;
    }

    // ---------------------------------------------------------------------
    // Session state
    // ---------------------------------------------------------------------

    private sealed record FolderInfo(string Id, string ImapName, string? WellKnown, int Total, int Unread);

    /// <summary>
    /// One message as a session sees it. InternetId is the UidStore key and the match key for
    /// refreshes. Id is the Graph id, empty for notices. Deleted exists only here until EXPUNGE or
    /// CLOSE acts on it.
    /// </summary>
    private sealed class Msg
    {
        public uint Uid;
        public bool Seen;
        public bool Flagged;
        public bool Draft;
        public bool Deleted;
        public DateTimeOffset Received;
        public DateTimeOffset Sent;
        public string? NoticeId;
        public string Id = "";
        public string InternetId = "";
        public string Subject = "";
        public string From = "";
        public string To = "";
        public string Cc = "";

        /// <summary>
        /// A memberwise copy is enough because every field is a value type or an immutable string.
        /// </summary>
        public Msg Clone() => (Msg)MemberwiseClone();
    }

    /// <summary>
    /// Per-session state of the selected folder. Messages stays sorted by UID so that index + 1 is
    /// the sequence number. FolderTotal and NoticeVersion start at -1 as unknown and are the
    /// baselines RefreshAsync compares with.
    /// </summary>
    private sealed class FolderState
    {
        public uint UidValidity;
        public bool ReadOnly;
        public bool IsInbox;
        public string FolderId = "";
        public string Name = "";
        public List<Msg> Messages = new();
        public DateTime LastRefresh = DateTime.MinValue;
        public int FolderTotal = -1;
        public int NoticeVersion = -1;
    }

    /// <summary>
    /// Collects one FETCH reply as bytes plus a log preview. Text is encoded as UTF-8. Literal
    /// announces {n} with the byte count of data and then appends the raw bytes, which the preview
    /// replaces with a [+nb] marker.
    /// </summary>
    private sealed class ResponseBuilder
    {
        private readonly MemoryStream _ms = new();
        private readonly StringBuilder _preview = new();

        public void Text(string s)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(s);
            _ms.Write(bytes);
            _preview.Append(s);
        }

        public void Literal(byte[] data)
        {
            Text($"{{{data.Length}}}\r\n");
            _ms.Write(data);
            _preview.Append($"[+{data.Length}b]");
        }

        /// <summary>
        /// The whole reply goes to the stream in a single write.
        /// </summary>
        public Task WriteToAsync(Stream dst, CancellationToken ct) => dst.WriteAsync(_ms.ToArray(), ct).AsTask();

        public string Preview => _preview.ToString().Replace("\r\n", "\\r\\n");
    }
}
