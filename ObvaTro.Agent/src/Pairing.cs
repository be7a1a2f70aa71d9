using System.Net.Http.Json;
using ObvaTro.Core;

namespace ObvaTro.Agent;

/// <summary>
/// Joining a fleet: the agent reaches the controller on the network first; when it cannot,
/// it joins through the fleet's website instead, the same key either way.
/// </summary>
internal static class Pairing
{
    /// <summary>Returns the stored configuration or null, with an end-user explanation in <paramref name="error"/>.</summary>
    public static AgentConfig? Register(PairingKey key, out string error)
    {
        error = "";
        if (key.Expired)
        {
            error = "That key has expired. Ask for a new one.";
            return null;
        }

        string direct;
        try
        {
            using var http = new HttpClient(new SocketsHttpHandler
            {
                ConnectTimeout = TimeSpan.FromSeconds(10),
                // The key carries the certificate's thumbprint, so only that certificate is accepted.
                SslOptions = { RemoteCertificateValidationCallback = (_, cert, _, _) => cert?.GetCertHashString() == key.CertThumbprint },
            })
            {
                BaseAddress = new Uri($"https://{key.Host}:{key.Port}"),
                Timeout = TimeSpan.FromSeconds(15),
            };
            // A refusal from the controller returns null without throwing, so it is final. Only
            // exceptions fall through to the website route.
            return Finish(key, http, out error);
        }
        catch (Exception e)
        {
            direct = $"Could not reach the controller at {key.Host}:{key.Port}: " + (e.InnerException?.Message ?? e.Message);
        }

        AgentLog.Write("Join: " + direct);
        // Without a channel in the key there is no second route.
        if (string.IsNullOrEmpty(key.Chan)) { error = direct; return null; }

        // The key includes a way through the website the fleet already uses, so nothing is typed in a second time.
        try
        {
            // A fresh AgentConfig is used only for its default website address.
            using var http = new HttpClient(new RelayHandler(new AgentConfig().RelaySite, key.Chan, key.Secret, offer: true))
            { BaseAddress = new Uri("https://relay.invalid"), Timeout = TimeSpan.FromMinutes(4) }; // the answer can take a while
            var cfg = Finish(key, http, out error);
            if (cfg is not null) AgentLog.Write("Join: paired through the website (the controller could not be reached directly).");
            else error = direct + "\nThen through the website: " + error;
            return cfg;
        }
        catch (Exception e)
        {
            error = direct + "\nThen through the website: " + (e.InnerException?.Message ?? e.Message);
            return null;
        }
    }

    private static AgentConfig? Finish(PairingKey key, HttpClient http, out string error)
    {
        error = "";
        // An empty or non-JSON answer throws here, which Register treats as the route being
        // unreachable.
        var reg = http.PostAsJsonAsync("/register", new RegisterRequest(key.Secret, Environment.MachineName))
            .GetAwaiter().GetResult().Content.ReadFromJsonAsync<RegisterResponse>().GetAwaiter().GetResult();
        if (reg is not { Ok: true, DeviceToken: { } token })
        {
            error = "The controller refused: " + (reg?.Error ?? "unknown error");
            return null;
        }

        var cfg = new AgentConfig
        {
            Host = key.Host,
            Port = key.Port,
            CertThumbprint = key.CertThumbprint,
            DeviceToken = token,
            PairedAt = DateTimeOffset.UtcNow,
        };
        // The website channel comes from the controller's answer, else from the key.
        cfg.RelayChan = reg.Chan ?? key.Chan ?? "";
        // Saved before returning, so a later failed service install still leaves the pairing on
        // disk.
        cfg.Save();
        return cfg;
    }
}
