/*
 * Keeps an executable at the install root that matches a resource embedded in the launcher, byte
 * for byte, under an exclusive lock file. Ensure returns early when the file already has the
 * expected size and hash. Otherwise it checks the resource and replaces the file through a
 * temporary copy.
 */
using System.IO;
using System.Reflection;
using System.Security.Cryptography;

namespace ZENNEVIK.Launcher;

internal static class RootFallback
{
    internal const string Name = "GGEZRO（更新失敗時使用）.exe";
    internal const string Sha256 = "eb0d6621eb4b171de0469a2bb481a84e3b7b334e1c207682b9bd78a9c0b71e55";
    internal const long Size = 62464;

    internal static FileStream Guard(string root)
    {
        Directory.CreateDirectory(Trust.Safe(root, ".zennevik-launcher"));
        // FileShare.None makes a second concurrent opener fail, so calls to Ensure run one at a
        // time across processes. The caller owns the stream and must dispose it.
        return new FileStream(Trust.Safe(root, ".zennevik-launcher/fallback133.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    }

    internal static void Ensure(string root)
    {
        using var guard = Guard(root);
        // Nothing is written while LauncherUpdate reports a pending update.
        if (LauncherUpdate.Pending(root)) throw new IOException("BOOTSTRAP");
        string destination = Trust.Safe(root, Name);
        if (File.Exists(destination) && new FileInfo(destination).Length == Size)
            using (var current = File.OpenRead(destination))
                if (Convert.ToHexStringLower(SHA256.HashData(current)) == Sha256) return;
        using var input = Assembly.GetExecutingAssembly().GetManifestResourceStream("root-fallback133.exe")
            ?? throw new InvalidDataException("BOOTSTRAP");
        using var memory = new MemoryStream(); input.CopyTo(memory);
        byte[] data = memory.ToArray();
        if (data.Length != Size || Trust.Hex(data) != Sha256) throw new InvalidDataException("BOOTSTRAP");
        string temporary = Trust.Safe(root, ".zennevik-launcher/fallback133-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            { stream.Write(data); stream.Flush(true); }
            File.Move(temporary, destination, true);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }
}
