using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ObsaRex.Services.Proxy;

/// <summary>
/// One local mail endpoint (SMTP/IMAP/POP3): accepts TCP connections and hands each one
/// to <see cref="HandleSessionAsync"/>, the only thing the concrete listeners implement.
/// </summary>
/// <remarks>
/// Shared resources live in <see cref="IProxyContext"/>. This base owns the accept loop,
/// the session limits and the license, seat and gateway gates.
/// </remarks>
public abstract class ProxyListener
{
	/// <summary>Hard limit on concurrent sessions — excess connections are refused rather than queued.</summary>
	private const int MaxSessions = 128;

	/// <summary>
	/// Crossing this logs one warning. It is re-armed only when the count drops below half (48), so
	/// hovering near 96 does not repeat the warning.
	/// </summary>
	private const int WarnSessions = 96;
	private int _warned;

	/// <summary>How many consecutive ports from the preferred one to try before giving up.</summary>
	private const int PortSearchRange = 50;

	protected readonly IProxyContext Ctx;

	private TcpListener? _listener;
	private TcpListener? _listener6;
	private CancellationTokenSource? _cts;
	private int _sessions;
	private int _refused;                 // refusals since the last log line
	private int _refusedLic;
	private int _refusedSeat;
	private int _refusedGw;
	/// <summary>
	/// These tick stamps start at 0, so the first refusal of each kind is logged right away.
	/// </summary>
	private long _refusedLoggedAt;
	private long _refusedLicLoggedAt;
	private long _refusedSeatLoggedAt;
	private long _refusedGwLoggedAt;

	protected ProxyListener(IProxyContext ctx) => Ctx = ctx;

	public int Port { get; private set; }

	/// <summary>Wrap the local leg in TLS (port 993/995 conventions: whole connection is TLS).</summary>
	public bool UseTls { get; set; }

	/// <summary>
	/// Accept connections from the local network (over TCP/IPv6), not just this computer.
	/// Only ever for devices that joined the gateway or that the user explicitly allowed —
	/// <see cref="AdmitRemote"/> decides.
	/// </summary>
	public bool ListenOnNetwork { get; set; }

	/// <summary>Admission for a non-loopback client.</summary>
	public Func<IPAddress, bool>? AdmitRemote { get; set; }

	/// <summary>Is this a device that joined the gateway (so it gets no network seat)?</summary>
	public Func<IPAddress, bool>? IsGatewayDevice { get; set; }

	/// <summary>A known gateway device the current license no longer covers.</summary>
	public Func<IPAddress, bool>? IsGatewayBeyondPlan { get; set; }

	/// <summary>Address the listen socket is bound to.</summary>
	public string BindAddress => ListenOnNetwork ? "0.0.0.0" : "127.0.0.1";

	public bool Running => _listener is not null;
	public int ActiveSessions => Volatile.Read(ref _sessions);

	public event Action? Changed;

	public int Start(int preferredPort)
	{
		// Stop first so a restart cancels the old accept loops and frees both sockets before
		// rebinding.
		Stop();
		var bindV4 = ListenOnNetwork ? IPAddress.Any : IPAddress.Loopback;
		var bindV6 = ListenOnNetwork ? IPAddress.IPv6Any : IPAddress.IPv6Loopback;

		// The search is capped at port 65,535 as well as the range. From 65,500 only 36 ports are
		// tried.
		for (var port = preferredPort; port < preferredPort + PortSearchRange && port <= 65_535; port++)
		{
			try
			{
				// Exclusive use keeps other sockets from binding this port while it is held.
				var v4 = new TcpListener(bindV4, port) { ExclusiveAddressUse = true };
				v4.Start();
				_listener = v4;
				Port = port;
				break;
			}
			catch (SocketException) { /* port taken — try the next one */ }
		}
		if (_listener is null)
		{
			AppLogger.Error($"[{Protocol}] No free local port in {preferredPort}-{preferredPort + PortSearchRange - 1}.");
			Port = 0;
			Changed?.Invoke();
			return 0;
		}
		if (Port != preferredPort)
			AppLogger.Warn($"[{Protocol}] Port {preferredPort} busy — using {Port}.");
		AppLogger.Ok($"[{Protocol}] Listening on {BindAddress}:{Port}{(ListenOnNetwork ? " (local + network)" : " (this computer only)")}.");
		_cts = new CancellationTokenSource();
		_ = AcceptLoopAsync(_listener, _cts.Token);

		// The same port on IPv6 as well. A bind failure here is not fatal — clients still
		// connect over v4 — but the reason is logged for diagnosis.
		try
		{
			// IPv6 takes the port IPv4 ended up on, not the preferred one, so both families share
			// one port number.
			var v6 = new TcpListener(bindV6, Port) { ExclusiveAddressUse = true };
			v6.Start();
			_listener6 = v6;
			_ = AcceptLoopAsync(v6, _cts.Token);
			AppLogger.Info($"[{Protocol}] Also listening on [{bindV6}]:{Port}.");
		}
		catch (Exception ex)
		{
			AppLogger.Debug($"[{Protocol}] IPv6 unavailable on {Port}: {ex.Message}");
		}
		Changed?.Invoke();
		return Port;
	}

	public void Stop()
	{
		// Does nothing when not running. Start can therefore call it unconditionally without
		// logging "Stopped".
		if (_listener is null && _listener6 is null) return;
		try { _cts?.Cancel(); } catch { /* already cancelling */ }
		try { _listener?.Stop(); } catch { /* already stopped */ }
		try { _listener6?.Stop(); } catch { /* already stopped */ }
		_listener = null;
		_listener6 = null;
		AppLogger.Info($"[{Protocol}] Stopped.");
		Changed?.Invoke();
	}

	private async Task AcceptLoopAsync(TcpListener listener, CancellationToken ct)
	{
		while (!ct.IsCancellationRequested)
		{
			TcpClient client;
			try { client = await listener.AcceptTcpClientAsync(ct); }
			catch (OperationCanceledException) { break; }
			catch (ObjectDisposedException) { break; }
			catch (Exception ex)
			{
				AppLogger.Warn($"[{Protocol}] accept: {ex.Message}");
				// Pause so a persistent accept failure does not spin the loop. The token is
				// checked again at the top of the loop.
				await Task.Delay(200, CancellationToken.None);
				continue;
			}

			var remote = RemoteAddress(client);
			// The gates run in this order: access, license, gateway plan, network seat, session
			// limit. Each refusal returns before anything later is acquired.
			if (!Admit(remote))
			{
				AppLogger.Warn($"[{Protocol}] Blocked {remote} — not allowed by access settings.");
				client.Dispose();
				continue;
			}

			// License gone → everything is refused until it is renewed.
			if (Ctx.LicenseBlocked)
			{
				Refuse(client, LicenseLine, ref _refusedLic, ref _refusedLicLoggedAt,
					n => $"[{Protocol}] License is not active — refused {n} connection(s). See the ObsaRex window.");
				continue;
			}

			// A joined gateway device the license no longer covers.
			if (IsGatewayBeyondPlan?.Invoke(remote) == true)
			{
				Refuse(client, GatewayLimitLine, ref _refusedGw, ref _refusedGwLoggedAt,
					n => $"[{Protocol}] Gateway device {remote} is beyond the license device limit — refused {n} connection(s).");
				continue;
			}

			// A real (non-local) remote takes a network seat; gateway devices and this computer do not.
			var seat = !NetInfo.IsThisComputer(remote) && IsGatewayDevice?.Invoke(remote) != true;
			if (seat && !Ctx.Seats.TryAcquire(remote))
			{
				Refuse(client, SeatLine, ref _refusedSeat, ref _refusedSeatLoggedAt,
					n => $"[{Protocol}] Network computer limit of the license reached — refused {n} connection(s).");
				continue;
			}

			// Increment first, then check. Over the limit it is undone at once, and the seat taken
			// above is given back.
			var n = Interlocked.Increment(ref _sessions);
			if (n > MaxSessions)
			{
				Interlocked.Decrement(ref _sessions);
				if (seat) Ctx.Seats.Release(remote);
				RefuseBusy(client);
				continue;
			}

			if (n >= WarnSessions && Interlocked.Exchange(ref _warned, 1) == 0)
				AppLogger.Warn($"[{Protocol}] {n} of {MaxSessions} sessions in use — mail apps may soon be refused.");
			else if (n < WarnSessions / 2)
				Volatile.Write(ref _warned, 0);
			Changed?.Invoke();
			// Started with no token so the finally always runs and returns the seat and the slot.
			_ = Task.Run(async () =>
			{
				// Created inside the task so the AsyncLocal value belongs to this session's flow
				// only. It never reaches the accept loop or later sessions.
				var info = new SessionInfo();
				CurrentSession.Value = info;
				try
				{
					using (client)
					{
						client.NoDelay = true;
						await HandleSessionAsync(client, ct);
					}
				}
				catch (OperationCanceledException) { /* stopping */ }
				catch (IOException) { /* peer gone */ }
				catch (Exception ex)
				{
					AppLogger.Warn($"[{Protocol}] session: {ex.GetType().Name}: {ex.Message}");
				}
				finally
				{
					// The close callback fires only for sessions that authenticated, matching
					// SessionOpened.
					var mbClosed = info.Mailbox;
					if (mbClosed is not null)
						try { Ctx.SessionClosed(Protocol, mbClosed); } catch { /* tray callback must not break session cleanup */ }
					if (seat) Ctx.Seats.Release(remote);
					Interlocked.Decrement(ref _sessions);
					Changed?.Invoke();
				}
			}, CancellationToken.None);
		}
	}

	/// <summary>The notice written before closing, or <c>null</c> to close without one.</summary>
	protected virtual string? BusyLine => null;
	/// <summary>Message for the license gate (<see cref="Ctx"/>.<c>LicenseBlocked</c>).</summary>
	protected virtual string? LicenseLine => null;
	/// <summary>Message for the network-seat gate (all seats of the plan busy).</summary>
	protected virtual string? SeatLine => null;
	/// <summary>Message for the gateway gate (a joined device beyond the plan's device count).</summary>
	protected virtual string? GatewayLimitLine => null;

	private void RefuseBusy(TcpClient client) =>
		Refuse(client, BusyLine, ref _refused, ref _refusedLoggedAt,
			n => $"[{Protocol}] Session limit ({MaxSessions}) reached — refused {n} connection(s).");

	/// <summary>
	/// Non-blocking gate refusal: no session slot consumed, counted/logged at most every 10 s,
	/// then notice and close.
	/// </summary>
	private void Refuse(TcpClient client, string? line, ref int counter, ref long loggedAt, Func<int, string> log)
	{
		var n = Interlocked.Increment(ref counter);
		var now = Environment.TickCount64;
		// The count is reset when logged, so n covers refusals since the last line, including this
		// one. Logging happens at most once per 10 s per gate.
		if (now - Interlocked.Read(ref loggedAt) > 10_000)
		{
			Interlocked.Exchange(ref loggedAt, now);
			Interlocked.Exchange(ref counter, 0);
			AppLogger.Warn(log(n));
		}
		// The notice is written and the socket closed off the accept loop, so a slow peer cannot
		// stall accepting. The write is capped at 2 s.
		_ = Task.Run(async () =>
		{
			try
			{
				if (line is not null && !UseTls)  // plain listener only — writing a TLS greeting blind breaks the handshake
				{
					using var cts = new CancellationTokenSource(2000);
					await client.GetStream().WriteAsync(Encoding.ASCII.GetBytes(line + "\r\n"), cts.Token);
				}
			}
			catch { }
			finally { client.Dispose(); }
		});
	}

	/// <summary>
	/// State of the session whose task is currently running: the session task sets it when it
	/// starts, and <see cref="AsyncLocal{T}"/> keeps it within that task's execution context,
	/// so recording here ties the mailbox to that session only.
	/// </summary>
	private static readonly AsyncLocal<SessionInfo> CurrentSession = new();
	private sealed class SessionInfo { public Models.Mailbox? Mailbox; }

	/// <summary>A session authenticated against a mailbox.</summary>
	protected void MarkAuthenticated(Models.Mailbox mb)
	{
		var info = CurrentSession.Value;
		// Only the first authentication in a session is recorded. Outside a session task there is
		// no info, and the call does nothing.
		if (info is null || info.Mailbox is not null) return;
		info.Mailbox = mb;
		try { Ctx.SessionOpened(Protocol, mb); } catch { /* tray callback must not break the session */ }
	}

	/// <summary>Remote endpoint address, IPv4-mapped-in-IPv6 normalized to plain IPv4.</summary>
	protected internal static IPAddress RemoteAddress(TcpClient client)
	{
		// An unknown endpoint becomes IPAddress.None, which is not loopback and so goes through
		// the remote checks.
		var ip = (client.Client.RemoteEndPoint as IPEndPoint)?.Address ?? IPAddress.None;
		return ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip;
	}

	private bool Admit(IPAddress ip)
	{
		// Loopback is always admitted. With no AdmitRemote callback, every remote client is
		// refused.
		if (NetInfo.IsLoopback(ip)) return true;
		return AdmitRemote?.Invoke(ip) == true;
	}

	/// <summary>
	/// Wait before a failed login is answered, so a wrong password costs the client time.
	/// </summary>
	protected static Task FailDelay(CancellationToken ct) => Task.Delay(1000, ct);

	/// <summary>
	/// The stream to speak the protocol on: the socket itself, or a server-side TLS stream
	/// for SMTPS/IMAPS/POP3S-style listeners where the whole connection is encrypted from
	/// the first byte (no STARTTLS dance).
	/// </summary>
	protected async Task<Stream> OpenClientStreamAsync(TcpClient client, CancellationToken ct)
		=> (await LineStream.WrapAsync(client, UseTls, ct)).Inner;

	/// <summary>One wire protocol (SMTP/IMAP/POP3). The only part of a listener that is not shared.</summary>
	protected abstract Task HandleSessionAsync(TcpClient client, CancellationToken appCt);

	/// <summary>Protocol name for log lines and events.</summary>
	public abstract string Protocol { get; }
}
