// Stands in for the shop (src/Licensing/AppLicence.cs): POST .../api/activate with
// {key, device, pc}, answered {ok, message, licence}; POST .../api/check with a stored licence,
// answered {ok, active, reason, message}. It activates no key and issues no licence.
namespace LocoSim.Stubs;

static class Shop
{
    /// <summary>Every key is refused, with the shop's message; no licence goes back.</summary>
    public static (int, object) Activate(string body) =>
        (200, new { ok = false, message = "That key isn't one the shop knows. Check it against your receipt.", licence = (object?)null });

    /// <summary>Whatever licence is sent, the shop has none such active.</summary>
    public static (int, object) Check(string body) =>
        (200, new { ok = true, active = false, reason = "unknown", message = "The shop has no such licence for this PC." });
}
