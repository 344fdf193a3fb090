namespace Bridge.Server.Contracts;

/// A server the user set up; Program is the path of its program.
public sealed class ServerConfig
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Program { get; set; } = "";
    public bool StartWithBridge { get; set; }
    public bool RestartOnCrash { get; set; }
}

public sealed record GameId(string Id);

public sealed record ServerAct(string Id, string Action);

public sealed record ServerSend(string Id, string Text);

public sealed record ServerState(ServerConfig Server, bool Running);

public sealed record LogLine(string Id, string Line);
