// A stand-in for SQL Server, which cannot run on these machines; not a database engine. It listens
// on 127.0.0.1, port 1433 unless a port is given as the first argument, speaks just enough TDS for
// System.Data.SqlClient with Encrypt=False, and applies the three stored procedures of
// src/Data/Schema.sql to the two tables that it keeps in memory. Any other request ends the connection.
namespace SqlServerStandIn;

internal static class Program
{
    private static void Main(string[] args)
    {
        var server = new TdsServer(new Database(), args.Length > 0 ? int.Parse(args[0]) : 1433);
        server.Start();
        Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{server.Port}");
        Thread.Sleep(Timeout.Infinite);
    }
}
