using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using ObsaRex.Services;
using Xunit;

namespace ObsaRex.Tests.Services;

public class CorpTlsHttpTests
{
    [Fact]
    public async Task AServerThatNeverAnswersEndsInATimeout()
    {
        // The listener never accepts: the connection opens (backlog) but no reply ever comes.
        var server = new TcpListener(IPAddress.Loopback, 0);
        server.Start();
        try
        {
            using var http = CorpTlsHttp.Create(TimeSpan.FromMilliseconds(300));
            var url = $"http://127.0.0.1:{((IPEndPoint)server.LocalEndpoint).Port}/";
            var clock = Stopwatch.StartNew();
            var ex = await Assert.ThrowsAsync<TaskCanceledException>(() => http.GetAsync(url));
            Assert.IsType<TimeoutException>(ex.InnerException);
            Assert.True(clock.Elapsed < TimeSpan.FromSeconds(10), $"gave up after {clock.Elapsed}");
        }
        finally { server.Stop(); }
    }
}
