using System.Collections.Concurrent;
using System.Net;
using ObsaRex.Models;

namespace ObsaRex.Services.Proxy;

public enum RelayResult { Sent, Rejected, Error, Queued }

public sealed record RelayEvent(DateTime Time, string Ip, RelayResult Result, string Detail);

/// <summary>
/// State of the gateway shared by the SMTP/IMAP/POP3 gateway listeners: whether it is enabled,
/// which sender mailbox is used, and which peer addresses are admitted besides loopback.
/// </summary>
/// <remarks>
/// Each network device is tracked as a <see cref="Device"/>: its address, name, open
/// connections and last problem.
/// </remarks>
public sealed class RelayPolicy
{
	private readonly Action<RelayEvent> _report;

	public RelayPolicy(Action<RelayEvent> report) => _report = report;

	/// <summary>How many allow-list entries the license covers; <c>null</c> = no limit.</summary>
	public Func<int?> DeviceLimit { get; set; } = () => null;

	/// <summary>Whether subnet entries of the allow list are honoured.</summary>
	public Func<bool> SubnetsAllowed { get; set; } = () => true;

	/// <summary>Applies the gateway settings: on/off, default sender, selectable senders and allow list.</summary>
	public void Configure(
		bool enabled,
		Mailbox? defaultSender,
		IReadOnlyList<Mailbox> senders,
		IReadOnlyList<string> allow)
	{
		_default = defaultSender;
		_senders = senders;
		_allow = allow;
		// The gateway counts as enabled only with a default sender. Network access also needs a
		// non-empty allow list.
		Enabled = enabled && defaultSender is not null;
		AllowsNetwork = Enabled && allow.Count > 0;
		// Disabling clears the runtime state. Enabling leaves it for whoever starts the listeners.
		if (!Enabled)
		{
			Running = false;
			Bindings.Clear();
			Failed.Clear();
		}
	}

	public bool Enabled { get; private set; }

	/// <summary>Acceptable peer: this machine, or a listed subnet/address the license covers.</summary>
	public bool IsAllowed(IPAddress ip) =>
		Enabled && (NetInfo.IsLoopback(ip) || NetInfo.IsAllowed(ip, EffectiveAllow()));
	/// <summary>The allow list as far as the license covers it.</summary>
	public IReadOnlyList<string> EffectiveAllow()
	{
		IEnumerable<string> entries = _allow;
		// Subnet entries are recognised by '/'. They are dropped before the device limit is
		// applied.
		if (!SubnetsAllowed()) entries = entries.Where(e => !e.Contains('/'));
		if (DeviceLimit() is { } stage) entries = entries.Take(stage);
		return entries as IReadOnlyList<string> ?? entries.ToList();
	}

	/// <summary>A listed, non-local peer that the current plan no longer covers.</summary>
	public bool IsBeyondPlan(IPAddress ip) =>
		Enabled && !NetInfo.IsLoopback(ip) && NetInfo.IsAllowed(ip, _allow) && !NetInfo.IsAllowed(ip, EffectiveAllow());

	public void Report(RelayEvent e) => _report(e);

	public bool AllowsNetwork { get; private set; }

	/// <summary>Is the gateway actually taking connections right now.</summary>
	public bool Running { get; set; }

	public List<(string Address, int Port)> Bindings { get; } = [];
	public List<(string Address, int Port, string Error)> Failed { get; } = [];

	// ── Devices ─────────────────────────────────────────────────

	/// <summary>One device seen by the gateway, keyed by its IP address.</summary>
	public sealed class Device
	{
		internal int ActiveCount;
		public string Ip { get; init; } = "";
		/// <summary>Host name from reverse DNS; <c>null</c> until it is resolved.</summary>
		public string? Name { get; internal set; }
		/// <summary>
		/// Clamped so an unbalanced disconnect never shows a negative count.
		/// </summary>
		public int Active => Math.Max(0, Volatile.Read(ref ActiveCount));
		public DateTime LastSeen { get; internal set; }
		public string? Problem { get; internal set; }
		public bool Rejected { get; internal set; }
	}

	private readonly ConcurrentDictionary<string, Device> _devices = new();
	public event Action? DevicesChanged;

	/// <summary>
	/// Active devices come first, then the most recently seen. The list shows at most 50, while the
	/// dictionary itself is not capped.
	/// </summary>
	public IReadOnlyList<Device> Devices =>
		_devices.Values.OrderByDescending(d => d.Active > 0).ThenByDescending(d => d.LastSeen)
			.Take(MaxDevices).ToList();

	/// <summary>Takes over the gateway state reported by another process.</summary>
	public void ApplyRemote(
		bool running,
		IEnumerable<(string Address, int Port, string Error)> bindings,
		IEnumerable<(string Address, int Port, string Error)> failed,
		IEnumerable<Device> devices)
	{
		Running = running;
		Bindings.Clear();
		Bindings.AddRange(bindings.Select(b => (b.Address, b.Port)));
		Failed.Clear();
		Failed.AddRange(failed);
		// The devices are replaced wholesale by the other process's view.
		_devices.Clear();
		foreach (var d in devices)
			_devices[d.Ip] = d;
	}

	public static Device RemoteDevice(string ip, string? name, int active, DateTime lastSeen, string? problem, bool rejected) =>
		new() { Ip = ip, Name = name, ActiveCount = active, LastSeen = lastSeen, Problem = problem, Rejected = rejected };

	/// <summary>Same device regardless of which address family it arrived over:
	/// IPv4-mapped-in-IPv6 collapses to plain IPv4, the loopback sources to 127.0.0.1.</summary>
	private static string Key(string ip)
	{
		// Strings that do not parse are kept as they are, so each odd string is its own device.
		if (IPAddress.TryParse(ip, out var addr) && NetInfo.IsLoopback(addr)) return IPAddress.Loopback.ToString();
		return addr is { IsIPv4MappedToIPv6: true } ? addr.MapToIPv4().ToString() : ip;
	}

	private Device DeviceOf(string ip) => _devices.GetOrAdd(Key(ip), k =>
	{
		var d = new Device { Ip = k, LastSeen = DateTime.Now };
		// Reverse DNS starts once, when a device is first added, and is not awaited. Loopback gets
		// no lookup.
		if (IPAddress.TryParse(k, out var addr) && !NetInfo.IsLoopback(addr)) ResolveNameAsync(d, addr);
		return d;
	});

	public void Connected(string ip)
	{
		var d = DeviceOf(ip);
		Interlocked.Increment(ref d.ActiveCount);
		d.LastSeen = DateTime.Now;
		DevicesChanged?.Invoke();
	}

	public void Disconnected(string ip)
	{
		if (!_devices.TryGetValue(Key(ip), out var d)) return;
		// An extra disconnect undoes its own decrement rather than leaving the count negative, and
		// keeps a concurrent connect's increment.
		if (Interlocked.Decrement(ref d.ActiveCount) < 0) Interlocked.Increment(ref d.ActiveCount);
		d.LastSeen = DateTime.Now;
		DevicesChanged?.Invoke();
	}

	public void Track(RelayEvent e)
	{
		// Events without an address cannot be tied to a device and are ignored.
		if (string.IsNullOrEmpty(e.Ip)) return;
		var d = DeviceOf(e.Ip);
		d.LastSeen = e.Time;
		switch (e.Result)
		{
			// A successful send clears the problem text but leaves the Rejected flag as it was.
			case RelayResult.Sent:
				d.Problem = null;
				break;
			case RelayResult.Rejected:
				d.Problem = e.Detail;
				d.Rejected = true;
				break;
			case RelayResult.Error:
				d.Problem = e.Detail;
				d.Rejected = false;
				break;
		}
		DevicesChanged?.Invoke();
	}

	private async Task ResolveNameAsync(Device d, IPAddress addr)
	{
		try
		{
			// The lookup is capped at 3 s. A timeout is caught below like any other lookup
			// failure.
			var entry = await Dns.GetHostEntryAsync(addr).WaitAsync(TimeSpan.FromSeconds(3));
			var host = entry.HostName; // a host name, or just the IP
			if (string.IsNullOrEmpty(host) || host == addr.ToString()) return;
			// Only the first label is shown, so "pc1.lan" becomes "pc1".
			d.Name = host.Split('.')[0];
			DevicesChanged?.Invoke();
		}
		catch { /* no reverse DNS — keep showing the IP */ }
	}

	private const int MaxDevices = 50;

	private Mailbox? _default;
	private IReadOnlyList<Mailbox> _senders = [];
	private IReadOnlyList<string> _allow = [];

	/// <summary>
	/// Sender for a From address: an enabled configured mailbox with that address,
	/// otherwise the default sender.
	/// </summary>
	public Mailbox? PickSender(string? fromAddress)
	{
		// A missing or empty From, or no enabled mailbox with that address, falls back to the
		// default. The default's own Enabled flag is not checked here.
		if (!string.IsNullOrEmpty(fromAddress))
		{
			var explicitSender = _senders.FirstOrDefault(x =>
				x.Enabled && x.Address.Equals(fromAddress, StringComparison.OrdinalIgnoreCase));
			if (explicitSender is not null) return explicitSender;
		}
		return _default;
	}
}
