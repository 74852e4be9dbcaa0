/*
 * Stand-in for SQL Server: listens on 127.0.0.1 at the port given (default 14333) and prints one
 * line a call until it is stopped.
 */
namespace Stubs.SqlServer;

public static class Program
{
    public static void Main(string[] args)
    {
        using var server = new TdsServer(args.Length > 0 ? int.Parse(args[0]) : 14333, Console.Out);
        Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1,{server.Port}");
        Thread.Sleep(Timeout.Infinite);
    }
}
