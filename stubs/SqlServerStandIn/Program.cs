// Stand-in for Microsoft SQL Server (see README): a small TDS server answering from a seed file.
// Usage: SqlServerStandIn PORT SEED.xml; it listens on 127.0.0.1:PORT until killed.
namespace SqlServerStandIn;

internal static class Program
{
    private static void Main(string[] args)
    {
        using var server = StandInServer.Start(int.Parse(args[0]), args[1]);
        Console.WriteLine($"SqlServerStandIn listening on 127.0.0.1:{server.Port} (seed {args[1]})");
        Thread.Sleep(Timeout.Infinite);
    }
}
