using System.IO;
using System.Text.Json;
using Bridge.Kit;
using Bridge.Kit.Packages;
using Bridge.Kit.Packages.PackageHooks;
using Bridge.Kit.Storage;
using Bridge.Server.Contracts;

namespace Bridge.Server;

/// <summary>
/// What a backup takes of Server is the list of servers (the servers file).
///
/// What comes back is switched off. Whoever restores the backup chose which servers exist in
/// it, not that they start with Bridge or get restarted when they stop.
/// </summary>
internal sealed class Backup : IMoreData
{
    /// <summary>
    /// The file name inside the backup's "more" folder, read back by ImportFrom under the same
    /// name.
    /// </summary>
    private const string Name = "servers.json";
    /// <summary>
    /// At most 200 servers come back from one restore; any after the first 200 valid ones are
    /// dropped.
    /// </summary>
    internal const int Most = 200;   // a restore file is not to be trusted

    public void ExportTo(string folder)
    {
        // With no servers file yet there is nothing to export.
        if (!File.Exists(Servers.FilePath)) return;
        Directory.CreateDirectory(Path.Combine(folder, "more"));
        File.Copy(Servers.FilePath, Path.Combine(folder, "more", Name), true);
    }

    public void ImportFrom(string folder)
    {
        var file = Path.Combine(folder, "more", Name);
        // Nothing happens if the file is missing or larger than 4 MiB.
        if (!File.Exists(file) || new FileInfo(file).Length > 4 * 1024 * 1024) return;
        Servers.Saved saved;
        try { saved = JsonSerializer.Deserialize<Servers.Saved>(File.ReadAllBytes(file), AtomicFile.Json) ?? new Servers.Saved(); }
        catch (JsonException) { Log.Warn("backup: the servers in it are damaged; none were restored"); return; }
        var servers = SwitchedOff(saved.Servers);
        Directory.CreateDirectory(Servers.Root);
        // The current list is kept as ".before-import" before it is replaced, and each import
        // overwrites that copy.
        if (File.Exists(Servers.FilePath)) File.Copy(Servers.FilePath, Servers.FilePath + ".before-import", true);
        AtomicFile.Write(Servers.FilePath, new Servers.Saved { Servers = servers });
        Log.Info($"backup: {servers.Count} servers restored, all switched off");
    }

    // What a restore gives back: the servers and nothing about them deciding to start.
    internal static List<ServerConfig> SwitchedOff(List<ServerConfig> servers)
    {
        // Servers without a name or program are left out before counting, so they never use up one
        // of the 200 places.
        var list = (servers ?? []).Where(s => s is not null && !string.IsNullOrWhiteSpace(s.Name) && !string.IsNullOrWhiteSpace(s.Program)).Take(Most).ToList();
        foreach (var s in list) { s.StartWithBridge = false; s.RestartOnCrash = false; }
        return list;
    }

    public void Reset()
    {
        // A reset that can't delete the folder is logged by exception type only and does not fail.
        try { if (Directory.Exists(Servers.Root)) Directory.Delete(Servers.Root, true); }
        catch (IOException e) { Log.Warn("reset: the servers folder: " + e.GetType().Name); }
        catch (UnauthorizedAccessException e) { Log.Warn("reset: the servers folder: " + e.GetType().Name); }
    }
}
