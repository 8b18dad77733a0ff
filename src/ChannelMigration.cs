using System.IO;
using System.Net.Http;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Security.Cryptography;

namespace ZENNEVIK.Launcher;

// Embedded client policy: one monotonic release sequence per endpoint. Never
// substitute a different endpoint's digest or sequence number.
static class ChannelMigration
{
    internal const string Source = "https://203.0.113.10/legacy-channel.json";
    internal const string Target = "https://patch.game.example/channel.json";
    // Sequences 1-6 were already used on the origin endpoint, so the split
    // channel must start above that historical range.
    internal const int MinimumSequence = 7;
    /// <summary>
    /// A fresh node is parsed on every read. Each DeepEquals comparison therefore sees the exact
    /// expected policy shape.
    /// </summary>
    static JsonNode Policy => JsonNode.Parse($$"""
{"schema":1,"from":"{{Source}}","to":"{{Target}}"}
""")!;

    /// <summary>
    /// Returns false only when neither the config nor the plan mentions a migration. If either one
    /// does, both must match the policy exactly and point at Target. The plan's minimum_sequence
    /// must also be at least 7, otherwise this throws. A missing minimum_sequence compares as false
    /// and so throws.
    /// </summary>
    internal static bool Enabled(JsonNode config, JsonNode plan)
    {
        if (config["channel_migration"] == null && plan["channel_migration"] == null) return false;
        var pair = JsonNode.DeepEquals(config["channel_migration"], Policy) &&
            JsonNode.DeepEquals(plan["channel_migration"], Policy) &&
            (string?)config["channel_url"] == Target && (string?)plan["channel_url"] == Target &&
            ((int?)plan["minimum_sequence"]) >= MinimumSequence;
        if (!pair) throw new InvalidDataException("CHANNEL_MIGRATION");
        return true;
    }
    internal static bool PreviousAllowed(JsonNode config, JsonNode plan, string previous) =>
        Enabled(config, plan) && previous == Source;

    /// <summary>
    /// Accepts only a plain https base URL on one of the two known origins. User info, query or
    /// fragment are all rejected.
    /// </summary>
    static string Origin(JsonNode release)
    {
        var url = new Uri((string)release["base_url"]!);
        var origin = url.GetLeftPart(UriPartial.Authority);
        if (url.Scheme != "https" || url.UserInfo != "" || url.Query != "" || url.Fragment != "" ||
            origin is not ("https://203.0.113.10" or "https://patch.game.example"))
            throw new InvalidDataException("CHANNEL_MIGRATION");
        return origin;
    }

    internal static void CheckJournal(JsonNode config, JsonNode plan, JsonNode channel, string path)
    {
        if (!Enabled(config, plan) || !File.Exists(path)) return;
        // The journal is capped at 512 KiB before it is read into memory.
        if (new FileInfo(path).Length > 512 * 1024) throw new InvalidDataException("CHANNEL_MIGRATION");
        var envelope = JsonNode.Parse(File.ReadAllBytes(path))!;
        var raw = Convert.FromBase64String((string)envelope["channel"]!);
        // The old channel must carry a valid signature under the configured key before any of its
        // fields are trusted.
        Trust.Verify(raw, Convert.FromBase64String((string)envelope["signature"]!), (string)config["public_key"]!, (string)config["key_id"]!);
        var old = JsonNode.Parse(raw)!;
        var oldSequence = (int?)old["sequence"]; var newSequence = (int?)channel["sequence"];
        // A journal from the old origin needs a strictly newer sequence; an equal
        // sequence from the new origin must carry the same release.
        if ((int?)old["schema"] != 1 || oldSequence == null || oldSequence < 1 || newSequence == null || newSequence < oldSequence ||
            (Origin(old["release"]!) == "https://203.0.113.10" && newSequence <= oldSequence) ||
            (oldSequence == newSequence && !JsonNode.DeepEquals(old["release"], channel["release"])))
            throw new InvalidDataException("CHANNEL_MIGRATION");
    }
}

// Reuses a verified signature when the same channel bytes are read again.
sealed class ChannelSignatureCache
{
    sealed record Verified(string Url, string PublicKey, string KeyId, byte[] Raw, byte[] Signature);
    Verified? last;
    internal async Task<byte[]> Get(HttpClient http, string channelUrl, byte[] raw,
        string publicKey, string keyId) {
        // A cache hit requires the URL, key, key id and raw bytes to all match. A copy is returned
        // so the caller cannot alter the cached signature.
        if (last is { } p && p.Url == channelUrl && p.PublicKey == publicKey && p.KeyId == keyId &&
            raw.AsSpan().SequenceEqual(p.Raw)) return p.Signature.ToArray();
        var origin = new Uri(channelUrl).GetLeftPart(UriPartial.Authority);
        // The signature file is looked up by the SHA-256 hex of the raw bytes, on the channel's own
        // origin, with a 16 KiB cap.
        var sig = await Trust.Get(http, origin + "/signatures/" + Trust.Hex(raw) +
            ".json", 16 * 1024);
        Trust.Verify(raw, sig, publicKey, keyId);
        // Only a signature that passed verification is cached. Copies keep later caller changes
        // out of the cache.
        last = new(channelUrl, publicKey, keyId, raw.ToArray(), sig.ToArray());
        return sig;
    }
}
