// Stand-in for the clinic's IDENT SQL Server (see README): a TDS endpoint on a loopback port that
// runs the program's T-SQL on PostgreSQL. Usage:
//   dotnet run --project stubs/IdentSql -- --pg "Host=127.0.0.1;Port=55432;Username=postgres;Database=ident"
//       [--port 15000] [--user sa] [--password Ident_Stand_In1] [--database ident] [--schema]
// --schema loads schema.sql (the IDENT tables) into the PostgreSQL database before listening.
using System.Net;
using IdentSql;
using Npgsql;

var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
for (int i = 0; i < args.Length; i++)
{
    if (!args[i].StartsWith("--")) continue;
    options[args[i][2..]] = i + 1 < args.Length && !args[i + 1].StartsWith("--") ? args[++i] : "true";
}

string pg = options.GetValueOrDefault("pg") ?? "Host=127.0.0.1;Port=55432;Username=postgres;Database=ident";
if (options.ContainsKey("schema"))
{
    await using var connection = new NpgsqlConnection(pg);
    await connection.OpenAsync();
    await using var command = new NpgsqlCommand(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "schema.sql")), connection);
    await command.ExecuteNonQueryAsync();
}

using var server = new TdsServer(IPAddress.Loopback, int.Parse(options.GetValueOrDefault("port") ?? "15000"), pg,
    options.GetValueOrDefault("user") ?? "sa", options.GetValueOrDefault("password") ?? "Ident_Stand_In1",
    options.GetValueOrDefault("database") ?? new NpgsqlConnectionStringBuilder(pg).Database ?? "ident");
server.Start();
Console.WriteLine($"IDENT SQL Server stand-in listening on 127.0.0.1:{server.Port}");
await Task.Delay(Timeout.Infinite);
