/*
 * Keeps the user's server configs in a JSON file under local app data and runs each one's program
 * as a child process with all three standard streams redirected. One lock guards the config list,
 * the running processes and the stored output lines. Changed and Logged are raised outside the
 * lock, and output and exits are handled on process event threads. The constructor loads the file
 * and starts servers marked StartWithBridge. A program that exits without Stop is dropped and,
 * with RestartOnCrash, started again.
 */
using System.Diagnostics;
using System.Text.Json;
using Bridge.Kit;
using Bridge.Kit.Storage;
using Bridge.Server.Contracts;

namespace Bridge.Server;

/// The servers the user set up, kept in the servers file, and the programs of those that run.
internal sealed class Servers : IDisposable
{
    /// DoNotVerify: the folder may not exist yet, and would come back as "".
    internal static string Root => Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "Bridge", "Server");

    internal static string FilePath => Path.Combine(Root, "servers.json");

    internal sealed class Saved { public List<ServerConfig> Servers { get; set; } = []; }

    public event Action<List<ServerState>>? Changed;
    public event Action<LogLine>? Logged;

    /// Process events come on other threads: this guards the list, the processes and their lines.
    private readonly object _gate = new();
    /// <summary>
    /// Holds the caller's own ServerConfig objects: Save stores the object passed in, and
    /// ServerState hands that same object back.
    /// </summary>
    private readonly List<ServerConfig> _list;
    private readonly Dictionary<string, Process> _running = [];
    private readonly Dictionary<string, List<string>> _logs = [];

    public Servers()
    {
        // With no file the list starts empty, and likewise when the file's JSON is null; invalid
        // JSON makes the deserializer throw out of the constructor.
        _list = File.Exists(FilePath) ? JsonSerializer.Deserialize<Saved>(File.ReadAllBytes(FilePath), AtomicFile.Json)?.Servers ?? [] : [];
        foreach (var server in _list.Where(s => s.StartWithBridge)) StartOrWarn(server);
    }

    public List<ServerState> List() { lock (_gate) return _list.Select(State).ToList(); }

    public ServerState Save(ServerConfig config)
    {
        if (string.IsNullOrWhiteSpace(config.Name) || string.IsNullOrWhiteSpace(config.Program))
            throw new Plain("A server needs a name and a program.");
        lock (_gate)
        {
            // An Id that matches nothing, including the empty Id of a new config, gets a fresh
            // 32-hex-digit Guid, so a caller can't choose Ids.
            var at = _list.FindIndex(s => s.Id == config.Id);
            if (at < 0) { config.Id = Guid.NewGuid().ToString("N"); _list.Add(config); }
            else _list[at] = config;
            // Replacing a config doesn't touch its running program, which keeps the old settings
            // until it is restarted.
            Write();
        }
        Raise();
        return State(config);
    }

    public List<ServerState> Remove(string id)
    {
        // Find runs first, so an unknown Id throws before anything changes. Stop runs outside the
        // lock because it waits for the exit.
        var server = Find(id);
        Stop(id);
        lock (_gate) { _list.Remove(server); _logs.Remove(id); Write(); }
        Raise();
        return List();
    }

    public ServerState Act(string id, string action)
    {
        var server = Find(id);
        switch (action)
        {
            case "start": Start(server); break;
            case "stop": Stop(id); break;
            case "restart": Stop(id); Start(server); break;
            default: throw new Plain("A server can be started, stopped or restarted.");
        }
        return State(server);
    }

    public List<string> Logs(string id) { lock (_gate) return [.. _logs.GetValueOrDefault(Find(id).Id, [])]; }

    public void Clear(string id) { lock (_gate) _logs.Remove(Find(id).Id); }

    public bool Send(string id, string text)
    {
        Process? process;
        // The process is looked up under the lock but written to outside it; the method returns
        // true whenever no exception is thrown.
        lock (_gate) process = _running.GetValueOrDefault(Find(id).Id);
        (process ?? throw new Plain("That server isn't running.")).StandardInput.WriteLine(text);
        return true;
    }

    public void Dispose() { foreach (var s in List()) Stop(s.Server.Id); }

    private ServerConfig Find(string id) { lock (_gate) return _list.Find(s => s.Id == id) ?? throw new Plain("There is no such server."); }

    private ServerState State(ServerConfig server) { lock (_gate) return new(server, _running.ContainsKey(server.Id)); }

    private void Raise() => Changed?.Invoke(List());

    private void Write() { Directory.CreateDirectory(Root); AtomicFile.Write(FilePath, new Saved { Servers = _list }); }

    private void Start(ServerConfig server)
    {
        // A relative program path resolves against this process's current folder, and the program
        // runs in its own folder: with current folder /a, srv/run.sh becomes /a/srv/run.sh, run in
        // /a/srv.
        var program = Path.GetFullPath(server.Program);
        var process = new Process { StartInfo = new(program) { WorkingDirectory = Path.GetDirectoryName(program) }, EnableRaisingEvents = true };
        process.StartInfo.RedirectStandardInput = process.StartInfo.RedirectStandardOutput = process.StartInfo.RedirectStandardError = true;
        // The handlers go on before Start so no line or exit is missed. Exited captures this exact
        // process so that Ended can tell it from a later one with the same Id.
        process.OutputDataReceived += (_, e) => Print(server.Id, e.Data);
        process.ErrorDataReceived += (_, e) => Print(server.Id, e.Data);
        process.Exited += (_, _) => Ended(server.Id, process);
        lock (_gate)
        {
            // The check is made under the lock so two starts can't both run; the unused Process is
            // then simply dropped.
            if (_running.ContainsKey(server.Id)) return;
            try { process.Start(); }
            catch (System.ComponentModel.Win32Exception) { throw new Plain($"{server.Name} couldn't be started. Check its program."); }
            _running[server.Id] = process;
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }
        Raise();
    }

    private void StartOrWarn(ServerConfig server) { try { Start(server); } catch (Plain e) { Log.Warn(e.Message); } }

    /// Not under the lock: waiting for the exit runs the Exited handler, which takes it.
    private void Stop(string id)
    {
        Process? process;
        // Taking the process out here is what makes Ended ignore this exit and skip the restart.
        lock (_gate) if (!_running.Remove(id, out process)) return;
        using (process) { process.Kill(true); process.WaitForExit(); }
        Raise();
    }

    /// A program that Stop ended is no longer in _running; any other ended by itself.
    private void Ended(string id, Process process)
    {
        ServerConfig? server;
        lock (_gate)
        {
            // The comparison is by reference: a process that Stop removed, or an older one
            // replaced by a restart, is ignored.
            if (_running.GetValueOrDefault(id) != process) return;
            _running.Remove(id);
            server = _list.Find(s => s.Id == id);
        }
        Raise();
        // The config is looked up again by Id, so the latest Save decides whether to restart; a
        // program that keeps exiting is restarted each time.
        if (server is { RestartOnCrash: true }) StartOrWarn(server);
    }

    private void Print(string id, string? line)
    {
        // Null Data marks the end of the stream, not an empty line.
        if (line is null) return;
        lock (_gate) (_logs.TryGetValue(id, out var lines) ? lines : _logs[id] = []).Add(line);
        Logged?.Invoke(new(id, line));
    }
}
