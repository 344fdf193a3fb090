/*
 * Hands the app host a BackEnd factory and one Backup, returning its exit code.
 */
using Bridge.Kit;
using Bridge.Kit.Packages;

namespace Bridge.Server;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args) => AppHost.Run(args,
        () => new BackEnd(),
        new Backup());
}
