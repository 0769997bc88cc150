/*
 * Tests how `AppLicence` turns a typed key into a stored licence, and when a licence counts as
 * owned. Each test talks to a `LoopbackServer`, an `HttpListener` on a free loopback port. It
 * answers every request with a set JSON reply and keeps the last request line and body, so a test
 * can check what was sent. Each test gets its own temporary folder, which `Dispose` deletes. The
 * tests cover a refused key, a shop that can't be reached, a reply carrying a licence that fails
 * to verify, and a licence file that fails to verify.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using LocoSim.Licensing;

namespace LocoSim.Tests;

/// <summary>Entering a key, against a shop on loopback; and what counts as owning a licence.</summary>
public sealed class LicenceTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test starts with its own empty folder.
    /// The `Assert.Empty(Directory.GetFiles(...))` checks depend on that.
    /// </summary>
    readonly string _folder = Directory.CreateTempSubdirectory("locosim-licence-").FullName;

    /// <summary>
    /// The delete is recursive, so it also removes any licence file a test left behind.
    /// </summary>
    public void Dispose() => Directory.Delete(_folder, true);

    // Signed for this device, but not by the shop: the signature is the right length and wrong.
    static readonly object Forged = new
    {
        device = AppLicence.DeviceId, purchase = "P-1", issued = "2026-12-01",
        signature = Convert.ToBase64String(new byte[384]),
    };

    [Fact]
    public async Task A_key_the_shop_refuses_shows_its_message_and_stores_nothing()
    {
        using var shop = new LoopbackServer("""{"ok":false,"message":"That key has been refunded."}""");
        var licence = new AppLicence(_folder, shop.Url + "locosim/api/activate");

        var result = await licence.ActivateAsync(" ABCD-1234\n");

        Assert.Equal((false, "That key has been refunded."), (result.Ok, result.Message));
        // `Request` holds only the method and the absolute path, so this checks that the path
        // inside the URL given to the constructor is the one that gets posted to.
        Assert.Equal("POST /locosim/api/activate", shop.Request);
        using var sent = JsonDocument.Parse(shop.Body!);
        Assert.Equal("ABCD-1234", sent.RootElement.GetProperty("key").GetString());
        Assert.Equal(AppLicence.DeviceId, sent.RootElement.GetProperty("device").GetString());
        Assert.False(licence.IsOwned);
        Assert.Empty(Directory.GetFiles(_folder));
    }

    [Fact]
    public async Task A_key_with_no_shop_answering_says_the_shop_could_not_be_reached()
    {
        // `FreePort` releases its probe before returning, so normally nothing is listening on this
        // port when the request goes out.
        var licence = new AppLicence(_folder, $"http://127.0.0.1:{LoopbackServer.FreePort()}/api/activate");

        var result = await licence.ActivateAsync("ABCD-1234");

        Assert.False(result.Ok);
        Assert.Contains("couldn't be reached", result.Message);
        Assert.False(licence.IsOwned);
    }

    [Fact]
    public async Task A_licence_the_shop_sends_that_does_not_verify_is_not_stored()
    {
        // The reply says `ok` and carries the forged licence. The failed result shows
        // `ActivateAsync` checks the signature itself and does not take the shop's word for it.
        using var shop = new LoopbackServer(JsonSerializer.Serialize(new { ok = true, message = "Unlocked.", licence = Forged }));
        var licence = new AppLicence(_folder, shop.Url + "api/activate");

        var result = await licence.ActivateAsync("ABCD-1234");

        Assert.False(result.Ok);
        Assert.Contains("couldn't be verified", result.Message);
        Assert.False(licence.IsOwned);
        Assert.Empty(Directory.GetFiles(_folder));
    }

    [Fact]
    public async Task A_licence_file_that_does_not_verify_is_not_owned_nor_sent_to_the_shop()
    {
        // The forged licence is written under the file name `AppLicence` reads from its folder,
        // before the licence object is constructed.
        File.WriteAllText(Path.Combine(_folder, "licence.json"), JsonSerializer.Serialize(Forged));
        using var shop = new LoopbackServer("""{"ok":true,"active":true}""");
        var licence = new AppLicence(_folder, shop.Url + "api/activate");

        Assert.False(licence.IsOwned);
        // `CheckInAsync` returns null without contacting the shop. `shop.Request` stays null
        // because no request ever reaches the listener.
        Assert.Null(await licence.CheckInAsync());
        Assert.Null(shop.Request);
    }
}

/// <summary>A listener on a free loopback port that answers every request, as the shop or the
/// report receiver would, and keeps the last request it was sent.</summary>
sealed class LoopbackServer : IDisposable
{
    readonly HttpListener _listener = new();

    /// <summary>
    /// A fixed reply is wrapped as a function that ignores the request body.
    /// </summary>
    public LoopbackServer(string reply) : this(_ => reply) { }

    /// <param name="reply">The answer to each request, made from its body.</param>
    public LoopbackServer(Func<string, string> reply)
    {
        // `HttpListener` prefixes must end in a slash. That is why tests append paths without a
        // leading one, such as "api/activate".
        Url = $"http://127.0.0.1:{FreePort()}/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        // The serving loop runs in the background and is never awaited. It ends only when
        // `GetContextAsync` throws after `Dispose` closes the listener.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException) { return; }
                // `Body` and `Request` are both set before the reply is written. So once a client
                // has its answer, a test can read them.
                using (var reader = new StreamReader(context.Request.InputStream))
                    Body = await reader.ReadToEndAsync();
                Request = $"{context.Request.HttpMethod} {context.Request.Url!.AbsolutePath}";
                var bytes = Encoding.UTF8.GetBytes(reply(Body));
                context.Response.ContentType = "application/json";
                await context.Response.OutputStream.WriteAsync(bytes);
                // Closing the response sends it and frees the context for the next pass of the
                // loop.
                context.Response.Close();
            }
        });
    }

    public string Url { get; }
    public string? Request { get; private set; }
    public string? Body { get; private set; }

    public static int FreePort()
    {
        // Port 0 lets the operating system pick a free loopback port. The probe reads it and
        // stops, leaving the port free for the caller.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>
    /// Closing the listener makes the pending `GetContextAsync` throw `HttpListenerException` or
    /// `ObjectDisposedException`, which ends the serving loop.
    /// </summary>
    public void Dispose() => _listener.Close();
}
