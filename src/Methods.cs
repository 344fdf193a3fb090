using Bridge.Kit.Ipc;

namespace Bridge.Server;

/// <summary>The words the FrontEnd and the BackEnd say to each other.</summary>
public sealed class Methods : Bridge.Kit.Ipc.Methods
{
    /// <summary>
    /// These strings are what travels between the FrontEnd and the BackEnd; renaming one breaks
    /// whichever side still uses the old text.
    /// </summary>
    public const string ServerList = "server.list";
    public const string ServerSave = "server.save";
    public const string ServerRemove = "server.remove";
    public const string ServerAct = "server.act";
    public const string ServerLogs = "server.logs";
    public const string ServerClear = "server.clear";
    public const string ServerSend = "server.send";

    // Things Server says without being asked.
    public const string ServerChanged = "server.changed";
    /// <summary>
    /// Pushed for every line a running server prints.
    /// </summary>
    public const string ServerLog = "server.log";

    /// <summary>
    /// Private so the class only holds names and is never created.
    /// </summary>
    private Methods() { }
}
