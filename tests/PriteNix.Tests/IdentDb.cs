/*
 * Creates a uniquely named PostgreSQL database per instance, loads schema.sql into it, and starts
 * a TdsServer on a free loopback port that serves that database under the sa login. Tests seed
 * rows with Exec over Npgsql and read them back through ConnectionString, a SqlClient connection
 * string for that TDS server. Dispose stops the server, clears SqlClient pools and drops the
 * database.
 */
using System.Net;
using IdentSql;
using Npgsql;
using PriteNix.ident;

namespace PriteNix.Tests;

/// <summary>
/// A fresh PostgreSQL database with the IDENT schema, served to SqlClient by the IDENT SQL Server
/// stand-in. The PostgreSQL server comes from IDENT_PG (default: the one .ci/run starts).
/// </summary>
public sealed class IdentDb : IDisposable
{
    public static readonly string AdminConnectionString =
        Environment.GetEnvironmentVariable("IDENT_PG") ?? "Host=127.0.0.1;Port=55432;Username=postgres;Database=postgres";

    /// <summary>
    /// A GUID in N format has only hex digits, so the name is usable unquoted in CREATE and DROP
    /// DATABASE.
    /// </summary>
    private readonly string _name = "ident_" + Guid.NewGuid().ToString("N");
    private readonly TdsServer _server;
    public string PgConnectionString { get; }
    public string ConnectionString { get; }
    public Logger Logger { get; } = new();

    public IdentDb()
    {
        Admin($"CREATE DATABASE {_name}");
        // Pooling is off, so each Exec opens and closes its own server connection.
        PgConnectionString = new NpgsqlConnectionStringBuilder(AdminConnectionString) { Database = _name, Pooling = false }.ConnectionString;
        Exec(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "schema.sql")));
        // Port 0 lets the server pick a free port, which is read back from _server.Port for the
        // connection string.
        _server = new TdsServer(IPAddress.Loopback, 0, PgConnectionString, "sa", "Test_Pw1", _name);
        _server.Start();
        ConnectionString = $"Data Source=127.0.0.1,{_server.Port};Initial Catalog={_name};User ID=sa;Password=Test_Pw1;TrustServerCertificate=True";
    }

    public Database Database => new(ConnectionString, Logger);

    public void Exec(string sql)
    {
        using var connection = new NpgsqlConnection(PgConnectionString);
        connection.Open();
        using var command = new NpgsqlCommand(sql, connection);
        command.ExecuteNonQuery();
    }

    private static void Admin(string sql)
    {
        using var connection = new NpgsqlConnection(AdminConnectionString);
        connection.Open();
        using var command = new NpgsqlCommand(sql, connection);
        command.ExecuteNonQuery();
    }

    public void Dispose()
    {
        _server.Dispose();
        // Pools are cleared after the server stops and before the drop. FORCE ends any sessions
        // still attached to the database.
        Microsoft.Data.SqlClient.SqlConnection.ClearAllPools();
        Admin($"DROP DATABASE IF EXISTS {_name} WITH (FORCE)");
    }
}
