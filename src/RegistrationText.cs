/*
 * Installs three registration text files by staging embedded resources in a cache folder and
 * running a bundled Python helper over them. Package checks the embedded manifest against the pin
 * in the config and checks each resource against its manifest record before staging it.
 * ApplyIfRequired runs the helper only when the signed game manifest's hashes fit the package,
 * while Recover runs it whenever the feature is enabled.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json.Nodes;

namespace ZENNEVIK.Launcher;

internal static class RegistrationText
{
    static readonly (string Path, string Resource)[] Files =
    {
        ("安裝說明.txt","registration-text.notes"),
        ("Game/README-EP19.txt","registration-text.readme"),
        ("Game/data/msgstringtable.csv","registration-text.csv"),
    };
    /// <summary>
    /// Only a registration_text_version of exactly 1 enables the feature. A missing or different
    /// value turns Recover and ApplyIfRequired into no-ops.
    /// </summary>
    static bool Enabled(JsonNode config) => (int?)config["registration_text_version"] == 1;

    static byte[] Resource(string name)
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name)
            ?? throw new InvalidDataException("REGISTRATION_TEXT_RESOURCE");
        using var data = new MemoryStream(); stream.CopyTo(data); return data.ToArray();
    }

    static (string Directory,string Manifest,JsonNode Document) Package(string install, JsonNode config)
    {
        if (LauncherUpdate.Layout(config) != "game-subdir") throw new InvalidDataException("REGISTRATION_TEXT_LAYOUT");
        byte[] manifestBytes = Resource("registration-text.manifest.json");
        string pin = (string)config["registration_text_manifest_sha256"];
        if (pin == null || Trust.Hex(manifestBytes) != pin) throw new InvalidDataException("REGISTRATION_TEXT_RESOURCE");
        var manifest = JsonNode.Parse(manifestBytes)!;
        if ((int?)manifest["schema"] != 7
            || (string)manifest["profile"] != "elrefen-registration-text-v1")
            throw new InvalidDataException("REGISTRATION_TEXT_RESOURCE");
        // Naming the cache folder after the pin gives each manifest version its own staging area.
        string root = Trust.Safe(install, "Game/.zennevik-launcher/cache/registration-text/" + pin);
        void Store(string relative, byte[] data)
        {
            string destination = Trust.Safe(root, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            // The write is skipped when the staged file already has identical content.
            if (File.Exists(destination) && Trust.Hex(File.ReadAllBytes(destination)) == Trust.Hex(data)) return;
            string temporary = Trust.Safe(root, relative + "." + Guid.NewGuid().ToString("N") + ".tmp");
            // Writing a uniquely named temporary file and moving it over the destination keeps the
            // staged file from being left half-written. The finally removes the temporary file if
            // the move never ran.
            try { File.WriteAllBytes(temporary, data); File.Move(temporary, destination, true); }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
        Store("manifest.json", manifestBytes);
        foreach (var file in Files)
        {
            // Single throws unless exactly one manifest record has this path.
            var record = manifest["files"]!.AsArray().Single(row => (string)row!["path"] == file.Path)!;
            byte[] data = Resource(file.Resource);
            if (Trust.Hex(data) != (string)record["sha256"] || data.Length != (int?)record["size"])
                throw new InvalidDataException("REGISTRATION_TEXT_RESOURCE");
            Store("payload/" + file.Path, data);
        }
        return (root, pin, manifest);
    }

    static async Task Run(string install,string package,string pin,bool recover)
    {
        string runtime = Trust.Safe(install, "Game/.zennevik-launcher");
        var start = new ProcessStartInfo(Trust.Safe(runtime,"runtime/python.exe"))
        {
            WorkingDirectory=runtime,UseShellExecute=false,CreateNoWindow=true,
            RedirectStandardOutput=true,RedirectStandardError=true,
            StandardOutputEncoding=Encoding.UTF8,StandardErrorEncoding=Encoding.UTF8,
        };
        // -I isolates Python from user site packages and PYTHON variables, -B stops bytecode files
        // being written, and -X utf8 forces UTF-8 mode.
        foreach (string value in new[]{"-I","-B","-X","utf8","-m","client_update",
            recover?"registration-text-recover":"registration-text","--client",install,
            "--package",package,"--manifest-sha256",pin})
            start.ArgumentList.Add(value);
        // Removes inherited variables that could redirect module lookup, the interpreter home,
        // startup scripts or certificate locations.
        foreach (string variable in new[]{"PYTHONPATH","PYTHONHOME","PYTHONSTARTUP","SSL_CERT_FILE","SSL_CERT_DIR"})
            start.Environment.Remove(variable);
        using var process = Process.Start(start)!;
        // Both pipes are drained at the same time before the wait for exit, so a full output
        // buffer cannot stall the child.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        string stdout = await output, stderr = await error;
        if (process.ExitCode != 0) throw new IOException("REGISTRATION_TEXT: " + stderr);
        // Stdout must be JSON whose status is one of four values. Invalid JSON throws from Parse.
        string status = (string?)JsonNode.Parse(stdout)?["status"];
        if (status is not ("checked" or "recovered" or "committed" or "up_to_date"))
            throw new InvalidDataException("REGISTRATION_TEXT_RESULT");
    }

    internal static async Task Recover(string install, JsonNode config)
    {
        if (!Enabled(config)) return;
        var package = Package(install, config);
        await Run(install, package.Directory, package.Manifest, true);
    }

    static bool PurchaseCsvCompatible(JsonNode config, JsonNode manifest, string expected)
    {
        var allowed = config["purchase_csv_hashes"]?.AsArray();
        // Exactly two allowed hashes must be configured, otherwise compatibility is refused.
        if (allowed is null || allowed.Count != 2) return false;
        bool Allowed(string hash)
            => hash is not null && allowed.Any(v => (string)v == hash);
        // Passes when the game manifest already requires an allowed CSV hash. Otherwise the
        // manifest's own CSV entry must go from the expected hash or an allowed hash to an allowed
        // one.
        if (Allowed((string)manifest["requires"]?["data/msgstringtable.csv"])) return true;
        var entry = manifest["files"]?.AsArray()
            .SingleOrDefault(v => (string?)v?["path"] == "data/msgstringtable.csv");
        string before = (string)entry?["before_sha256"];
        return entry is not null && (before == expected || Allowed(before))
            && Allowed((string)entry["sha256"]);
    }

    internal static async Task ApplyIfRequired(string install, JsonNode config, JsonNode signedGameManifest)
    {
        if (!Enabled(config)) return;
        var package = Package(install, config);
        var requires = signedGameManifest["requires"];
        // Skip(1) leaves out the notes file, so only the README and the CSV are compared.
        foreach (var file in Files.Skip(1))
        {
            var record = package.Document["files"]!.AsArray().Single(row => (string)row!["path"] == file.Path)!;
            // Keys in requires drop the Game/ prefix, so Game/data/msgstringtable.csv is looked up
            // as data/msgstringtable.csv.
            string current = (string)requires?[file.Path["Game/".Length..]];
            // A mismatch ends the call quietly without running the helper. The CSV can still pass
            // through PurchaseCsvCompatible.
            if (current != (string)record["sha256"]
                && (file.Path != "Game/data/msgstringtable.csv"
                    || !PurchaseCsvCompatible(config, signedGameManifest, (string)record["sha256"])))
                return;
        }
        await Run(install, package.Directory, package.Manifest, false);
    }
}
