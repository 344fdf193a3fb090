/*
 * Drives the back end through Call and CallFromPhone, checking saving, actions, pushed and kept
 * output, input sent to a program, phone permissions, and start-up and backup behaviour. A static
 * constructor points XDG_DATA_HOME, which .NET on Unix uses for local app data, at a temp folder
 * and writes the shell script every server runs. Dispose resets the data after each test.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Bridge.Kit;
using Bridge.Server;
using Bridge.Server.Contracts;
using Xunit;

/// One class, so the tests run one at a time in a data folder of their own.
public sealed class ServerTests : IDisposable
{
    static readonly string Data = Directory.CreateTempSubdirectory().FullName, Echo = Data + "/echo.sh";
    readonly BackEnd _back = new();
    readonly ConcurrentQueue<string> _told = [];

    static ServerTests()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data);
        // The script prints up, waits for one line, prints got followed by that line, then exits
        // by itself.
        File.WriteAllText(Echo, "#!/bin/sh\necho up; read l; echo \"got $l\"");
        // Binary 111 101 101 is the mode rwxr-xr-x, so the script can be executed.
        File.SetUnixFileMode(Echo, (UnixFileMode)0b111_101_101);
    }

    /// <summary>
    /// Each notification is stored as the method name plus the payload's ToString, which for a
    /// record such as LogLine lists its members.
    /// </summary>
    public ServerTests() => _back.Notify += (method, payload) => _told.Enqueue(method + payload);

    public void Dispose() { _back.Dispose(); new Backup().Reset(); }

    dynamic Call(string method, object? param, string[]? phone = null)
    {
        var json = JsonSerializer.SerializeToElement(param);
        // GetResult rethrows the task's own exception rather than an AggregateException, so
        // Refused can expect Plain. An empty phone array still makes a phone call.
        return (phone is null ? _back.Call(method, json) : _back.CallFromPhone(method, json, phone)).GetAwaiter().GetResult()!;
    }

    void Refused(string method, object? param, string[]? phone = null) => Assert.Throws<Plain>(() => Call(method, param, phone));

    string Saved(bool startWithBridge = false, bool restartOnCrash = false) =>
        Call(Methods.ServerSave, new { name = "A", program = Echo, startWithBridge, restartOnCrash }).Server.Id;

    dynamic Act(string id, string action) => Call(Methods.ServerAct, new { id, action });

    List<string> Logs(string id) => Call(Methods.ServerLogs, new { id });

    [Fact]
    public void Save_adds_and_changes_a_server_and_remove_takes_it_out_of_the_file()
    {
        var id = Saved();
        Call(Methods.ServerSave, new { id, name = "B", program = Echo });
        Assert.Equal("B", Assert.Single(Call(Methods.ServerList, null)).Server.Name);
        Refused(Methods.ServerSave, new { program = Echo });
        Call(Methods.ServerRemove, new { id });
        // A fresh Servers reads the file, so this checks that the removal was written.
        Assert.Empty(new Servers().List());
    }

    [Fact]
    public void Act_starts_stops_and_refuses_other_actions()
    {
        var id = Saved();
        Assert.True(Act(id, "start").Running);
        Assert.False(Act(id, "stop").Running);
        Refused(Methods.ServerAct, new { id, action = "pause" });
    }

    [Fact]
    public void Printed_lines_are_pushed_and_kept_until_cleared()
    {
        var id = Saved();
        Act(id, "start");
        // Lines arrive on another thread, hence the wait of up to five seconds.
        Assert.True(SpinWait.SpinUntil(() => _told.Contains(Methods.ServerLog + new LogLine(id, "up")), 5000));
        Assert.Contains(_told, t => t.StartsWith(Methods.ServerChanged));
        Call(Methods.ServerClear, new { id });
        Assert.Empty(Logs(id));
    }

    [Fact]
    public void A_line_sent_reaches_the_program_and_one_that_ends_by_itself_runs_again()
    {
        var id = Saved(restartOnCrash: true);
        Act(id, "start");
        Call(Methods.ServerSend, new { id, text = "hi" });
        // The lines expected are one up from the first run, got hi before it exits, and a second
        // up after the restart; they are sorted before comparing.
        Assert.True(SpinWait.SpinUntil(() => Logs(id).Order().SequenceEqual(["got hi", "up", "up"]), 5000));
    }

    [Fact]
    public void A_phone_looks_and_acts_only_with_control_and_other_calls_are_refused()
    {
        var act = new { id = Saved(), action = "start" };
        Assert.Single(Call(Methods.ServerList, null, []));
        Refused(Methods.ServerAct, act, []);
        Assert.True(Call(Methods.ServerAct, act, ["servers.control"]).Running);
        Refused(Methods.ServerSave, act, ["servers.control"]);
        Refused("server.stop", null);
        Refused(Methods.ServerLogs, new[] { 1 });
    }

    [Fact]
    public void A_server_that_starts_with_the_app_runs_and_comes_back_switched_off_from_reset_and_restore()
    {
        var id = Saved(true, true);
        using (var servers = new Servers()) Assert.True(Assert.Single(servers.List()).Running);
        new Backup().ExportTo(Data);
        new Backup().Reset();
        Assert.False(Directory.Exists(Servers.Root));
        var before = Saved();
        new Backup().ImportFrom(Data);
        // Import keeps the file it replaces beside it, with a .before-import suffix.
        Assert.Contains(before, File.ReadAllText(Servers.FilePath + ".before-import"));
        File.WriteAllText(Data + "/more/servers.json", "{");
        new Backup().ImportFrom(Data);
        // After a second import from a folder holding invalid servers JSON, the list holds only
        // the exported server, with its Id and both flags false.
        Assert.Equivalent(new { Id = id, StartWithBridge = false, RestartOnCrash = false }, Assert.Single(new Servers().List()).Server);
        // Here 202 configs, one default and 201 copies of a named one, give 200.
        Assert.Equal(200, Backup.SwitchedOff([new(), .. Enumerable.Repeat(new ServerConfig { Name = "S", Program = Echo }, 201)]).Count);
    }
}
