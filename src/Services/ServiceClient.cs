using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Text.Json;

namespace ObsaRex.Services;

/// <summary>Client to the service: request/response over a named pipe, 5-second default timeout.</summary>
public static class ServiceClient
{
    /// <summary>
    /// True for any non-empty OBSAREX_PIPE, without looking at the registry.
    /// </summary>
    public static bool IsServiceInstalled()
    {
        // Dev/test override for the pipe.
        var debugPipe = Environment.GetEnvironmentVariable("OBSAREX_PIPE");
        if (debugPipe is { Length: > 0 }) return true;
        try
        {
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                $@"SYSTEM\CurrentControlSet\Services\{AppEnv.ServiceName}");
            // Installed only if the service key has a string ImagePath containing "ObsaRex". A
            // missing key, a non-string value or a registry error all give false.
            return key?.GetValue("ImagePath") is string p
                && p.Contains("ObsaRex", StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    public static string? ServiceState()
    {
        try
        {
            using var sc = new ServiceController(AppEnv.ServiceName);
            // Returns the status name, such as "Running". Null when the service does not exist or
            // cannot be queried.
            return sc.Status.ToString();
        }
        catch { return null; }
    }

    /// <summary>Sends a command. Returns the 'Data' element, or null if the service does not answer.</summary>
    public static async Task<JsonElement?> CallAsync(string cmd, object? args = null,
        int timeoutMs = 5000, CancellationToken ct = default)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // One deadline covers connect, write and read together. The caller's token can also cancel
        // it.
        cts.CancelAfter(timeoutMs);
        try
        {
            using var pipe = new NamedPipeClientStream(".", ServiceProtocol.PipeName, PipeDirection.InOut,
                PipeOptions.Asynchronous, TokenImpersonationLevel.Identification);
            // Connecting waits at most 3 seconds, even when the overall timeout is longer: 10000
            // gives 3000.
            await pipe.ConnectAsync(Math.Min(timeoutMs, 3000), cts.Token);

            var req = new SvcRequest { Cmd = cmd, Args = args == null ? null : JsonSerializer.SerializeToElement(args, ServiceProtocol.Json) };
            var json = JsonSerializer.Serialize(req, ServiceProtocol.Json);
            // No BOM, and one JSON object per line. AutoFlush sends the line before the read
            // starts. leaveOpen leaves disposing the pipe to its own using.
            using var writer = new StreamWriter(pipe, new UTF8Encoding(false), leaveOpen: true) { AutoFlush = true };
            await writer.WriteLineAsync(json.AsMemory(), cts.Token);

            using var reader = new StreamReader(pipe, Encoding.UTF8, false, -1, leaveOpen: true);
            var line = await reader.ReadLineAsync(cts.Token);
            // A null line means the pipe closed before any reply arrived.
            if (line == null) throw new ServiceUnavailableException("The service closed the connection.");
            var resp = JsonSerializer.Deserialize<SvcResponse>(line, ServiceProtocol.Json)
                       ?? throw new ServiceUnavailableException("Empty response.");
            if (!resp.Ok) throw new ServiceCommandException(resp.Error ?? "error");
            return resp.Data;
        }
        catch (ServiceCommandException) { throw; }
        catch (ServiceUnavailableException) { throw; }
        catch (UnauthorizedAccessException ex)
        {
            // AccessDenied depends on this exact message text.
            throw new ServiceUnavailableException("access-denied", ex);
        }
        catch (Exception ex) when (ex is System.TimeoutException or OperationCanceledException or IOException)
        {
            // Timeouts, cancellation and pipe errors all become ServiceUnavailableException.
            // Anything else, such as a JsonException, propagates unchanged.
            throw new ServiceUnavailableException(ex.Message, ex);
        }
    }

    public static async Task<T?> CallAsync<T>(string cmd, object? args = null, int timeoutMs = 5000,
        CancellationToken ct = default)
    {
        var data = await CallAsync(cmd, args, timeoutMs, ct);
        // A reply with no Data gives default(T).
        return data == null ? default : data.Value.Deserialize<T>(ServiceProtocol.Json);
    }

    /// <summary>Synchronous variant for the UI (blocking with a short timeout).</summary>
    public static JsonElement? Call(string cmd, object? args = null, int timeoutMs = 5000)
        => Task.Run(() => CallAsync(cmd, args, timeoutMs)).GetAwaiter().GetResult();

    /// <summary>
    /// Task.Run moves the await off the UI synchronization context, so blocking on it cannot
    /// deadlock the UI thread.
    /// </summary>
    public static T? Call<T>(string cmd, object? args = null, int timeoutMs = 5000)
        => Task.Run(() => CallAsync<T>(cmd, args, timeoutMs)).GetAwaiter().GetResult();
}

/// <summary>The service does not answer (does not run, not accessible).</summary>
public sealed class ServiceUnavailableException : Exception
{
    public ServiceUnavailableException(string message, Exception? inner = null) : base(message, inner) { }
    /// <summary>
    /// True only for the exception raised on access denial in CallAsync.
    /// </summary>
    public bool AccessDenied => Message == "access-denied";
}

/// <summary>The service responds with an error — message may be shown to the user.</summary>
public sealed class ServiceCommandException : Exception
{
    public ServiceCommandException(string message) : base(message) { }
}
