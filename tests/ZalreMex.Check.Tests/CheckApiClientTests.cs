/*
 * Tests CheckApiClient against a panel imitated by an HttpListener on a free loopback port,
 * reached through ZALREMEX_API_URL. One client claims a call and then sends a session update. A
 * second client makes two claims that the panel refuses: one gets a JSON error, the other a 503
 * with an empty body. The listener records each request's method, path and Authorization header,
 * so the test can see which token the update sends.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using ZalreMex.Check.Models;
using ZalreMex.Check.Services;

namespace ZalreMex.Check.Tests;

public sealed class CheckApiClientTests
{
    [Fact]
    public async Task ClaimThenUpdate_SendsBearerToken_AndRefusedClaimShowsPanelErrorOrStatus()
    {
        var port = FreePort();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var requests = new List<string>();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                var body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
                requests.Add($"{context.Request.HttpMethod} {context.Request.Url!.AbsolutePath} {context.Request.Headers["Authorization"]}");
                // Order matters. Only the claim for 76561198000000001 carries that activeSteamId
                // key, and PATCH is tested next. Of the remaining requests, the one naming
                // 76561198000000003 gets 503 with no body, and any other gets 404 with the panel's
                // error text.
                var (status, reply) = body.Contains("\"activeSteamId\":\"76561198000000001\"")
                    ? (200, """{"token":"t-1","session":{"id":"s-1","status":"open"},"check":{"id":"c-1","steamId":"76561198000000001","server":{"id":"srv","name":"Rust EU"},"startedAt":"2026-12-13T10:00:00Z","ipComparison":"match","stats":{"kills":3}}}""")
                    : context.Request.HttpMethod == "PATCH"
                        ? (200, """{"ok":true,"session":{"status":"running","progressPercent":40}}""")
                        : body.Contains("76561198000000003")
                            ? (503, "")
                            : (404, """{"error":"Активный вызов для этого Steam не найден."}""");
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(reply));
                context.Response.Close();
            }
        });
        // Set before either client is created and cleared in finally, because this variable is
        // shared by the whole test process.
        Environment.SetEnvironmentVariable("ZALREMEX_API_URL", $"http://127.0.0.1:{port}");
        try
        {
            using var client = new CheckApiClient();
            var claim = await client.ClaimAsync(Claim("76561198000000001"));
            var update = await client.UpdateAsync(new SessionUpdateRequest { Status = "running", ProgressPercent = 40 }, CancellationToken.None);
            using var refusedClient = new CheckApiClient();
            var refused = await Assert.ThrowsAnyAsync<Exception>(() => refusedClient.ClaimAsync(Claim("76561198000000002")));
            var failed = await Assert.ThrowsAnyAsync<Exception>(() => refusedClient.ClaimAsync(Claim("76561198000000003")));

            Assert.Equal("Rust EU", claim.Check.Server.Name);
            Assert.Equal(40, update.Session.ProgressPercent);
            // Request 0 is the claim, so request 1 is the update. It must send the token t-1 from
            // the claim reply as a bearer header.
            Assert.Equal("PATCH /api/client/session Bearer t-1", requests[1]);
            Assert.Equal("Активный вызов для этого Steam не найден.", refused.Message);
            Assert.Contains("503", failed.Message);
            // refusedClient never had a claim succeed, so an update from it is expected to throw
            // InvalidOperationException.
            await Assert.ThrowsAsync<InvalidOperationException>(() =>
                refusedClient.UpdateAsync(new SessionUpdateRequest { Status = "running", ProgressPercent = 0 }, CancellationToken.None));
        }
        finally
        {
            Environment.SetEnvironmentVariable("ZALREMEX_API_URL", null);
        }
    }

    private static ClaimRequest Claim(string steamId) => new()
    {
        ActiveSteamId = steamId,
        DetectedSteamIds = [steamId],
        DeviceHash = DeviceIdentityService.CreateDeviceHash(steamId),
        ClientVersion = "1.4.4",
        OsVersion = "test"
    };

    /// <summary>
    /// Binding port 0 lets the system pick a free port. The socket is released on return, so the
    /// HttpListener can take that port.
    /// </summary>
    private static int FreePort()
    {
        using var socket = new TcpListener(IPAddress.Loopback, 0);
        socket.Start();
        return ((IPEndPoint)socket.LocalEndpoint).Port;
    }
}
