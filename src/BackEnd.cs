/*
 * Routes requests by method name to one shared Servers instance and relays its events. FrontEnd
 * requests go through Call. Phone requests go through CallFromPhone, which forwards only listing,
 * logs and, with the "servers.control" permission, acting. Parameters must be JSON objects;
 * anything else is refused with a plain message. Remove and Act run as thread-pool tasks, while
 * the other methods finish before returning.
 */
using System.Text.Json;
using Bridge.Kit;
using Bridge.Kit.Ipc;
using Bridge.Kit.Packages;
using Bridge.Kit.Storage;
using Bridge.Server.Contracts;

namespace Bridge.Server;

/// The BackEnd: handle what the FrontEnd or a phone asks, and relay what a running server prints.
internal sealed class BackEnd : IMobileBackEnd
{
    /// <summary>
    /// Raised with a method name from Methods (ServerChanged or ServerLog) and the payload Servers
    /// supplied.
    /// </summary>
    public event Action<string, object?>? Notify;

    private readonly Servers _servers = new();

    public BackEnd()
    {
        // Notify is read at each raise, so with no subscriber the event is simply dropped.
        _servers.Changed += l => Notify?.Invoke(Methods.ServerChanged, l);
        _servers.Logged += l => Notify?.Invoke(Methods.ServerLog, l);
    }

    /// <summary>
    /// A missing parameter or a non-object such as an array throws Plain. So does an object that
    /// deserializes to null.
    /// </summary>
    private static T Read<T>(JsonElement? param) where T : class =>
        param is { ValueKind: JsonValueKind.Object } p
            ? JsonSerializer.Deserialize<T>(p, Rpc.Json) ?? throw new Plain("That couldn't be read. Try again.")
            : throw new Plain("That couldn't be read. Try again.");

    // From the FrontEnd. Anything can arrive, so this accepts what is known and no more.
    public Task<object?> Call(string method, JsonElement? param) => method switch
    {
        Methods.ServerList => Task.FromResult<object?>(_servers.List()),
        Methods.ServerSave => Task.FromResult<object?>(_servers.Save(Read<ServerConfig>(param))),
        Methods.ServerRemove => Remove(Read<GameId>(param).Id),
        Methods.ServerAct => Act(Read<ServerAct>(param)),
        Methods.ServerLogs => Task.FromResult<object?>(_servers.Logs(Read<GameId>(param).Id)),
        Methods.ServerClear => Task.FromResult(Clear(Read<GameId>(param).Id)),
        Methods.ServerSend => Task.FromResult<object?>(_servers.Send(Read<ServerSend>(param).Id, Read<ServerSend>(param).Text)),
        _ => throw new Plain("That isn't something Server does."),
    };

    // From a phone. Looking is allowed; acting on a server needs "servers.control".
    public Task<object?> CallFromPhone(string method, JsonElement? param, IReadOnlyList<string> permissions) => method switch
    {
        Methods.ServerList => Call(method, param),
        Methods.ServerLogs => Call(method, param),
        Methods.ServerAct => permissions.Contains("servers.control") ? Call(method, param) : throw new Plain("This phone can only look at your servers."),
        _ => throw new Plain("That is done in Server on your PC."),
    };

    /// <summary>
    /// Task.Run keeps the caller from waiting on the removal.
    /// </summary>
    private Task<object?> Remove(string id) => Task.Run<object?>(() => _servers.Remove(id));

    private Task<object?> Act(ServerAct act) => Task.Run<object?>(() => _servers.Act(act.Id, act.Action));

    /// <summary>
    /// Returns null so the result fits Call's object? result.
    /// </summary>
    private object? Clear(string id) { _servers.Clear(id); return null; }

    /// <summary>
    /// Ending the backend ends the Servers instance it owns.
    /// </summary>
    public void Dispose() => _servers.Dispose();
}
