using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using static BravoTra.Diagnostics.AppLog;

namespace LocoSim.Licensing;

/// <summary>
/// LocoSim's shareware licence.
///
/// Entering a key sends it, with this device's id, to the shop (api/activate). The shop answers
/// with a licence signed for this device, which is stored and verified here against the
/// publisher's public key. Now and again the shop is asked (api/check) whether the licence
/// still stands; if it doesn't, the licence is removed and a notice is left for the user.
/// </summary>
public sealed class AppLicence
{
    // The public half of the key the shop signs licences with. The private half never leaves
    // the server.
    const string PublicKey =
        """
        -----BEGIN PUBLIC KEY-----
        MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEAnWv/m94Nm70Gr6bQzY+K
        +LhuLs4fr82K5jEi5XZYaYkWzYjHsPJhnqvtVHt2/ZVkYy3ry0x/9j1SkmdEukuM
        lpYAlYWruHq+Ts6XAHO0aCwl4WNQ3lZmCQ0YuXL9US8O32d5vhdwdgufVjLu4Xmi
        Qo1rIIW6UwEIJ23oRPfESsU0agQT38HeKYlejIoZyw2GZmanwWbkd7k/GqzR+kZN
        Or+X5Pw8pXlGVZr94toQ2M2zoMJHQ3YT5AajEXu2LX87XAV86DIqhnDQYsKzAsfv
        49Lov2K0jYkM2Y3Xwd6ppncYHRmSSujoZ3aRlSaVpUm9dhv3a/olrtdAXs9E1kfA
        LIlZ6LC/f2138Pji3+xNQZb5qQSq9I/0hxv1bB9Ov2LTYfvjoqe64gXenTFpLfu6
        tyjBRvBYUvUvLf7VdxVHBTkvNxrmOYk9opskqwuTMSaYa07//vt6ul1uWpyyrWqg
        DxXQMZQNrFKkg5gekxJV0cZ5f/rkCdpj9+qAVIEF/MvRAgMBAAE=
        -----END PUBLIC KEY-----
        """;

    /// <summary>Where to buy, for the buy-now link.</summary>
    public const string BuyUrl = "https://mivira.com/locosim/buy/";

    /// <summary>Where a key that has gone missing is looked up again, by the purchase email.</summary>
    public const string FindKeyUrl = "https://mivira.com/locosim/key/";

    /// <summary>
    /// Both files sit in the same folder, so CreateDirectory for the licence path also makes room
    /// for the notice.
    /// </summary>
    readonly string _licencePath;
    readonly string _noticePath;
    readonly string _activateUrl;
    readonly string _checkUrl;

    // The shop's activation endpoint; the check endpoint sits beside it.
    const string DefaultService = "https://mivira.com/locosim/api/activate";
    static readonly TimeSpan ServiceTimeout = TimeSpan.FromSeconds(15);

    /// <summary>The device id is fixed, so it's worked out once, not per key entry.</summary>
    public static string DeviceId { get; } = MakeDeviceId();

    /// <param name="folder">Where the licence and its notice are kept; null puts them in the
    /// app's own data folder.</param>
    /// <param name="service">The activation address; null is LOCOSIM_SHOP_URL when set, else the shop default.</param>
    public AppLicence(string? folder = null, string? service = null)
    {
        folder ??= Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LocoSim");
        _licencePath = Path.Combine(folder, "licence.json");
        _noticePath = Path.Combine(folder, "licence-notice.txt");
        _activateUrl = service ?? Environment.GetEnvironmentVariable("LOCOSIM_SHOP_URL") ?? DefaultService;
        // The check address is made by text replacement, so a custom service address must contain
        // "activate" where the check endpoint differs. Every occurrence is replaced.
        _checkUrl = _activateUrl.Replace("activate", "check");
    }

    /// <summary>Whether a licence signed for this device is present; checked locally, without
    /// the service.</summary>
    public bool IsOwned
    {
        get
        {
            var licence = Read();
            // The licence is read from disk and verified on every get, so callers pay for the file
            // read and the RSA check each time.
            return licence is not null && Verifies(licence, DeviceId);
        }
    }

    /// <summary>A message a check left behind (the licence was withdrawn); cleared when a key is
    /// activated.</summary>
    public string? Notice
    {
        // A notice that cannot be read is treated as no notice at all.
        get { try { return File.Exists(_noticePath) ? File.ReadAllText(_noticePath) : null; } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; } }
    }

    /// <summary>Enter a key: the shop checks it and gives back a signed licence, which is
    /// remembered. Failing that, nothing is remembered and this device stays restricted.</summary>
    public async Task<ActivationResult> ActivateAsync(string key)
    {
        try
        {
            using var http = new HttpClient { Timeout = ServiceTimeout };
            // The key is trimmed so that spaces picked up when pasting are dropped before it is
            // sent.
            var body = JsonSerializer.Serialize(new { key = key.Trim(), device = DeviceId, pc = Environment.MachineName });
            using var content = new StringContent(body, Encoding.UTF8, "application/json");
            using var response = await http.PostAsync(_activateUrl, content);
            var text = await response.Content.ReadAsStringAsync();
            // The reply is parsed whatever the HTTP status, so the shop's JSON message also comes
            // through on error statuses.
            var reply = JsonSerializer.Deserialize<ActivateReply>(text, Json);

            Info($"Activating a key: the shop answered {(int)response.StatusCode}, {(reply is null ? "unreadable" : reply.Ok ? "ok" : "refused")}");
            if (reply is null)
            {
                return new ActivationResult(false, "The shop's answer couldn't be read. Try again in a few minutes.");
            }
            if (!reply.Ok)
            {
                return new ActivationResult(false, reply.Message ?? "That key couldn't be activated.");
            }
            // Belt and braces: a licence for another device is as good as no licence.
            if (reply.Licence is null || !Verifies(reply.Licence, DeviceId))
            {
                return new ActivationResult(false, "The shop's answer couldn't be verified. Make sure LocoSim is up to date.");
            }

            // The file is written only after the licence has verified, so an unverified reply
            // never replaces what is already stored.
            Directory.CreateDirectory(Path.GetDirectoryName(_licencePath)!);
            await File.WriteAllTextAsync(_licencePath,
                JsonSerializer.Serialize(reply.Licence, Json));
            // Removing the notice here means a successful activation also clears a message left by
            // an earlier withdrawn licence.
            Delete(_noticePath);
            return new ActivationResult(true, reply.Message ?? "Unlocked.");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
            or JsonException or IOException or UnauthorizedAccessException)
        {
            Warn("Activating a key: the shop couldn't be reached", ex);
            return new ActivationResult(false, "The shop couldn't be reached. Check your connection and try again.");
        }
    }

    /// <summary>Asks the shop whether this device's licence is still honoured; if not, the licence
    /// is removed and a notice left. null when the check didn't happen (no licence here, couldn't
    /// be reached, or an unreadable answer): the licence stands.</summary>
    public async Task<bool?> CheckInAsync()
    {
        var licence = Read();
        // A missing or unverifiable licence is never sent to the shop; the method reports that no
        // check happened.
        if (licence is null || !Verifies(licence, DeviceId))
            return null;

        try
        {
            using var http = new HttpClient { Timeout = ServiceTimeout };
            using var content = new StringContent(
                JsonSerializer.Serialize(licence), Encoding.UTF8, "application/json");
            using var response = await http.PostAsync(_checkUrl, content);
            var text = await response.Content.ReadAsStringAsync();
            var reply = JsonSerializer.Deserialize<CheckReply>(text, Json);
            if (reply is null || !reply.Ok)
            {
                // The service couldn't say, so the licence stands.
                return null;
            }

            if (reply.Active)
            {
                return true;
            }

            // The licence is no longer honoured: leave the shop's message to be shown once.
            await File.WriteAllTextAsync(_noticePath, reply.Message ?? "This key is no longer on this PC.");
            Delete(_licencePath);
            return false;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
            or JsonException or IOException or UnauthorizedAccessException)
        {
            // Couldn't say, so the licence stands.
            return null;
        }
    }

    /// <summary>This PC's id: a hash of the machine's GUID from the registry, or of the machine
    /// name where the registry can't be read. The same on every launch.</summary>
    static string MakeDeviceId()
    {
        // MachineGuid is read through the 64-bit registry view, so a 32-bit process gets the same
        // id as a 64-bit one.
        string? machine = null;
        try
        {
            using var hive = Microsoft.Win32.RegistryKey.OpenBaseKey(
                Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
            using var key = hive.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            machine = key?.GetValue("MachineGuid") as string;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException or PlatformNotSupportedException)
        {
            // No registry here: the machine name stands in.
        }

        // Hashed and cut to a fixed width, so the id doesn't give the source away.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes("locosim:" + (machine ?? Environment.MachineName)));
        // Only the first 16 bytes of the hash are kept, giving 32 lowercase hex characters.
        return Convert.ToHexString(hash.AsSpan(0, 16)).ToLowerInvariant();
    }

    // The text the shop signs: the device, the purchase and the date the licence was issued.
    static string SignedText(LicenceFile l)
        => $"locosim-licence-v1\ndevice={l.Device}\npurchase={l.Purchase}\nissued={l.Issued}\n";

    // A licence is the shop's sales record, signed: the device id it was bought for, the
    // purchase, the date it was issued.
    sealed record LicenceFile(string Device, string Purchase, string Issued, string Signature);

    static bool Verifies(LicenceFile licence, string device)
    {
        // A licence signed for another device fails here, before any cryptography is done.
        if (licence.Device != device)
        {
            return false;
        }

        try
        {
            using var rsa = RSA.Create();
            rsa.ImportFromPem(PublicKey);
            // The signature covers only the fields placed in SignedText, in that exact layout.
            // Changing the text or the field order makes every stored licence fail.
            return rsa.VerifyData(Encoding.UTF8.GetBytes(SignedText(licence)),
                Convert.FromBase64String(licence.Signature),
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException or ArgumentException)
        {
            // Not a signature this PC can check.
        }

        return false;
    }

    LicenceFile? Read()
    {
        try
        {
            // A file that cannot be read or is malformed counts the same as no licence.
            return File.Exists(_licencePath)
                ? JsonSerializer.Deserialize<LicenceFile>(File.ReadAllText(_licencePath), Json)
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    static void Delete(string path)
    {
        // Deletion is best effort; a file that is locked or protected is left where it is.
        try { File.Delete(path); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    // The service's answers.
    sealed record ActivateReply(bool Ok, string? Message, LicenceFile? Licence);
    sealed record CheckReply(bool Ok, bool Active, string? Reason, string? Message);

    /// <summary>
    /// Matching is case-insensitive, so the shop's lowercase JSON names bind to these PascalCase
    /// records.
    /// </summary>
    static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
}

/// <summary>
/// What entering a key came to: whether it worked, and a message to show.
/// </summary>
public readonly record struct ActivationResult(bool Ok, string Message);
