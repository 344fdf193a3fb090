// A stand-in for the app's kit (Bridge.Kit), which can't be had here: only what src/ calls. AppHost
// does the host app's part: backup commands, and one JSON object a line on standard input and output.
using System.Text.Json;
using Bridge.Kit.Ipc;
using Bridge.Kit.Packages.PackageHooks;

namespace Bridge.Kit
{
    /// An error whose message goes to the user as it is.
    public class Plain(string message) : Exception(message);

    /// To standard error, since standard output is the channel.
    public static class Log
    {
        public static void Info(string text) => Console.Error.WriteLine("info: " + text);
        public static void Warn(string text) => Console.Error.WriteLine("warn: " + text);
    }
}

namespace Bridge.Kit.Ipc
{
    public class Methods { protected Methods() { } }

    public static class Rpc { public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web); }
}

namespace Bridge.Kit.Storage
{
    public static class AtomicFile
    {
        public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

        public static void Write<T>(string file, T value)
        {
            File.WriteAllBytes(file + ".tmp", JsonSerializer.SerializeToUtf8Bytes(value, Json));
            File.Move(file + ".tmp", file, true);
        }
    }
}

namespace Bridge.Kit.Packages.PackageHooks
{
    public interface IMoreData { void ExportTo(string folder); void ImportFrom(string folder); void Reset(); }
}

namespace Bridge.Kit.Packages
{
    public interface IMobileBackEnd : IDisposable
    {
        event Action<string, object?>? Notify;
        Task<object?> Call(string method, JsonElement? param);
        Task<object?> CallFromPhone(string method, JsonElement? param, IReadOnlyList<string> permissions);
    }

    public static class AppHost
    {
        private sealed record Request(JsonElement? Id, string Method, JsonElement? Params, List<string>? Phone);

        public static int Run(string[] args, Func<IMobileBackEnd> makeBackEnd, IMoreData backup)
        {
            switch (args)
            {
                case ["export", var dir]: backup.ExportTo(dir); return 0;
                case ["import", var dir]: backup.ImportFrom(dir); return 0;
                case ["reset"]: backup.Reset(); return 0;
            }
            void Send(object line) { var text = JsonSerializer.Serialize(line, Rpc.Json); lock (Console.Out) Console.WriteLine(text); }
            using var backEnd = makeBackEnd();
            backEnd.Notify += (method, payload) => Send(new { method, @params = payload });
            var due = new List<Task>();
            while (Console.ReadLine() is { } line) due.Add(Answer(backEnd, line, Send));
            Task.WaitAll(due);
            return 0;
        }

        private static async Task Answer(IMobileBackEnd backEnd, string line, Action<object> send)
        {
            JsonElement? id = null;
            try
            {
                var request = JsonSerializer.Deserialize<Request>(line, Rpc.Json)!;
                id = request.Id;
                var result = await (request.Phone is { } phone
                    ? backEnd.CallFromPhone(request.Method, request.Params, phone) : backEnd.Call(request.Method, request.Params));
                send(new { id, result });
            }
            catch (Plain e) { send(new { id, error = e.Message }); }
            catch (Exception e) { Log.Warn("a request failed: " + e.GetType().Name); send(new { id, error = "Something went wrong." }); }
        }
    }
}
