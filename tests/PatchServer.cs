using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;

namespace ZENNEVIK.Launcher.Tests;

[CollectionDefinition("patch server")]
public sealed class PatchServerCollection : ICollectionFixture<PatchServer> { }

/// <summary>
/// Runs the stand-in patch server (stubs/patch_server.py) on port 8443, where the shipped config's
/// channel_url points, and publishes signed releases to the folder it serves.
/// </summary>
public sealed class PatchServer : IDisposable
{
    internal static readonly string Stubs = Path.Combine(FindRepo(), "stubs");
    internal static readonly string Certificate = Path.Combine(Stubs, "localhost.pem");
    internal const string Origin = "https://localhost:8443";
    internal readonly string Folder = Directory.CreateTempSubdirectory("patch-server").FullName;
    readonly Process server;

    public PatchServer()
    {
        var start = new ProcessStartInfo("python3") { RedirectStandardOutput = true };
        foreach (string argument in new[] { Path.Combine(Stubs, "patch_server.py"), Folder, "8443" }) start.ArgumentList.Add(argument);
        server = Process.Start(start)!;
        // The server prints one line once it listens.
        if (server.StandardOutput.ReadLine() is null) throw new InvalidOperationException("patch server did not start");
    }

    public void Dispose() { server.Kill(); server.Dispose(); Directory.Delete(Folder, true); }

    static string FindRepo()
    {
        var folder = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(folder.FullName, "stubs"))) folder = folder.Parent!;
        return folder.FullName;
    }

    internal static HttpClient Http()
    {
        var trusted = X509Certificate2.CreateFromPem(File.ReadAllText(Certificate));
        return new HttpClient(new HttpClientHandler
        {
            AllowAutoRedirect = false,
            ServerCertificateCustomValidationCallback = (_, certificate, _, _) => certificate?.RawData.AsSpan().SequenceEqual(trusted.RawData) == true
        });
    }

    /// <summary>A copy of stubs/install, run bits kept, as the launcher's install folder.</summary>
    internal static string Install()
    {
        string source = Path.Combine(Stubs, "install"), target = Directory.CreateTempSubdirectory("install").FullName;
        foreach (string file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            string copy = Path.Combine(target, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            // File.Copy keeps the run bits of the stand-in runtime and settings tool.
            File.Copy(file, copy);
        }
        return target;
    }

    internal static Engine Engine(string install) => new(install, null!, Http(), Certificate);

    internal static JsonObject Row(string path, byte[] bytes) => new() { ["path"] = path, ["size"] = bytes.Length, ["sha256"] = Trust.Hex(bytes) };

    /// <summary>Writes a manifest and its payload under releases/; returns (base_url, manifest_sha256).</summary>
    internal (string BaseUrl, string ManifestSha256) Release(JsonObject manifest, IReadOnlyDictionary<string, byte[]> payload)
    {
        string id = "releases/" + Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(Path.Combine(Folder, id));
        foreach (var (path, bytes) in payload)
        {
            string file = Path.Combine(Folder, id, "payload", path);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllBytes(file, bytes);
        }
        byte[] raw = Encoding.UTF8.GetBytes(manifest.ToJsonString());
        File.WriteAllBytes(Path.Combine(Folder, id, "manifest.json"), raw);
        return (Origin + "/" + id, Trust.Hex(raw));
    }

    /// <summary>
    /// Publishes a game release as channel.json with its signature sidecar. The game manifest has
    /// the stand-in plan's profile and compatibility pair. <paramref name="signed"/> replaces the
    /// bytes the signature covers, for a channel whose signature does not verify.
    /// </summary>
    internal byte[] Publish(int sequence, string version, IReadOnlyDictionary<string, byte[]> game, string status = "online", Action<JsonObject>? change = null, byte[]? signed = null)
    {
        var files = new JsonArray();
        foreach (var (path, bytes) in game) files.Add(Row(path, bytes));
        var (baseUrl, pin) = Release(new JsonObject { ["version"] = version, ["profile"] = "elrefen-ro", ["pair"] = new JsonObject { ["server_protocol"] = 1 }, ["files"] = files }, game);
        var channel = new JsonObject
        {
            ["schema"] = 1, ["sequence"] = sequence, ["server_status"] = status, ["notice"] = "Release " + version,
            ["release"] = new JsonObject { ["version"] = version, ["base_url"] = baseUrl, ["manifest_sha256"] = pin }
        };
        change?.Invoke(channel);
        byte[] raw = Encoding.UTF8.GetBytes(channel.ToJsonString());
        File.WriteAllBytes(Path.Combine(Folder, "channel.json"), raw);
        Directory.CreateDirectory(Path.Combine(Folder, "signatures"));
        File.WriteAllBytes(Path.Combine(Folder, "signatures", Trust.Hex(raw) + ".json"), Sign(raw, signed ?? raw));
        return raw;
    }

    /// <summary>The publisher's sidecar, as Trust.Verify checks it, made with the stand-in key.</summary>
    internal static byte[] Sign(byte[] raw, byte[] signed)
    {
        using var rsa = RSA.Create();
        rsa.ImportFromPem(File.ReadAllText(Path.Combine(Stubs, "channel-signing-key.pem")));
        byte[] message = Encoding.ASCII.GetBytes("ZENNEVIK/channel/v1\n").Concat(signed).ToArray();
        return Encoding.UTF8.GetBytes(new JsonObject
        {
            ["schema"] = 1, ["algorithm"] = "rsa-pss-sha256", ["key_id"] = Trust.Hex(rsa.ExportSubjectPublicKeyInfo()), ["channel_sha256"] = Trust.Hex(raw),
            ["signature"] = Convert.ToBase64String(rsa.SignData(message, HashAlgorithmName.SHA256, RSASignaturePadding.Pss))
        }.ToJsonString());
    }
}
