using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ObsaRex.Services.Proxy;

/// <summary>
/// IMAP UIDs are 32-bit, strictly increasing within a folder, and must never change — but Graph
/// IDs are opaque strings. Assigns each folder: UIDVALIDITY (fixed for the folder's lifetime)
/// and a per-message UID that is kept on disk so it survives restarts.
/// </summary>
public sealed class UidStore
{
    /// <summary>
    /// The on-disk JSON shape. UIDs start at 1, because IMAP does not allow a UID of 0.
    /// </summary>
    public sealed class FolderMap
    {
        public uint UidValidity { get; set; }
        public uint NextUid { get; set; } = 1;
        public Dictionary<string, uint> Map { get; set; } = new();
    }

    private static readonly string Dir = Path.Combine(ConfigStore.Dir, "uidmap");
    /// <summary>
    /// One shared instance per folder, so every session assigns UIDs from the same counter.
    /// </summary>
    private static readonly ConcurrentDictionary<string, UidStore> Open = new();

    private readonly string _path;
    private readonly FolderMap _data;
    private bool _dirty;
    private readonly object _gate = new();

    private UidStore(string path, FolderMap data) { _path = path; _data = data; }

    public uint UidValidity { get { lock (_gate) return _data.UidValidity; } }
    public uint NextUid { get { lock (_gate) return _data.NextUid; } }

    public static UidStore Load(string mailbox, string folderId)
    {
        // The mailbox is lower-cased, so differently cased logins share one map. The folder ID
        // keeps its case.
        string key = Hash(mailbox.ToLowerInvariant() + "|" + folderId);
        // Under contention, the factory may run more than once, but only one instance is kept.
        return Open.GetOrAdd(key, _ =>
        {
            Directory.CreateDirectory(Dir);
            string path = Path.Combine(Dir, key + ".json");
            FolderMap data;
            // A missing, empty or unreadable file starts a fresh map with a new UIDVALIDITY, so
            // clients must resync that folder.
            try { data = File.Exists(path) ? JsonSerializer.Deserialize<FolderMap>(File.ReadAllText(path)) ?? New() : New(); }
            catch { data = New(); }
            return new UidStore(path, data);
        });
    }

    internal static FolderMap New() => new()
    { UidValidity = (uint)(DateTimeOffset.UtcNow.ToUnixTimeSeconds() & 0x7FFFFFFF), NextUid = 1 };

    public uint GetOrAssign(string key)
    {
        lock (_gate)
        {
            if (_data.Map.TryGetValue(key, out uint uid)) return uid;
            uid = _data.NextUid++; // 2^32 messages per folder — no practical wrap-around
            _data.Map[key] = uid;
            _dirty = true;
            return uid;
        }
    }

    public uint? Get(string key) { lock (_gate) return _data.Map.TryGetValue(key, out uint uid) ? uid : null; }

    public void Save()
    {
        // The map is serialized under the gate and written outside it, so assignments are not
        // blocked by disk I/O. One file per folder: the outer lock keeps each snapshot and its
        // write together, so an older snapshot never lands after a newer one.
        lock (_path)
        {
            string json;
            lock (_gate) { if (!_dirty) return; json = JsonSerializer.Serialize(_data); _dirty = false; }
            try { File.WriteAllText(_path, json); }
            catch (Exception ex) { AppLogger.Debug("[IMAP] uidmap save: " + ex.Message); lock (_gate) _dirty = true; }
        }
    }

    private static string Hash(string s)
        => Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(s)))[..16];
}
