/*
 * Keeps a SQLite file that maps IdentId keys to Bitrix24 ids: deals, timeline activities,
 * comments, leads and products. The constructor builds the connection string and creates or
 * extends the five tables synchronously, so every table exists before any async method runs. Each
 * public method opens its own short-lived connection and runs one parameterised statement or one
 * transaction. The only state shared between calls is therefore the connection string and the
 * logger. Lookups return null when no row matches, the Save methods write one row per IdentId, and
 * deletes remove whole rows.
 */
using System.Data;
using Microsoft.Data.Sqlite;

namespace PriteNix.bitrix24.Services;

public class Bitrix24MappingService
{
    private readonly string _connectionString;
    private readonly Logger _logger;

    public Bitrix24MappingService(Logger logger)
    {
        _logger = logger;
        // AppContext.BaseDirectory is the folder the application runs from, not the current
        // working directory, so the database location does not depend on how the process was
        // started.
        var baseDirectory = AppContext.BaseDirectory;
        var dbPath = Path.Combine(baseDirectory, "internal.db");
        _connectionString = $"Data Source={dbPath}";
        _logger.DoLog($"ВНУТРЕННЯЯ БАЗА: {dbPath}", Logger.Types.INFO);

        // Runs synchronously inside the constructor, so if the file cannot be opened or created
        // the exception leaves the constructor and no instance is produced.
        InitializeDatabase();
    }

    /// <summary>
    /// Every CREATE uses IF NOT EXISTS, and every later column goes through EnsureColumnExists.
    /// Running this against an existing file changes nothing, while a new file gets all five tables
    /// with their extra columns.
    /// </summary>
    private void InitializeDatabase()
    {
        using var connection = new SqliteConnection(_connectionString);
        connection.Open();

        var activityCommand = connection.CreateCommand();
        // Because IdentId is the primary key, each table holds at most one row per IdentId, and
        // the ON CONFLICT(IdentId) upserts below depend on that key.
        activityCommand.CommandText = @"
                CREATE TABLE IF NOT EXISTS BitrixReceptionActivities (
                    IdentId INTEGER PRIMARY KEY,
                    ActivityId INTEGER NOT NULL,
                    CreatedAt DATETIME DEFAULT CURRENT_TIMESTAMP,
                    UpdatedAt DATETIME DEFAULT CURRENT_TIMESTAMP
                )";
        activityCommand.ExecuteNonQuery();
        // CommentId is not in the CREATE statement, so on a fresh file this call always adds it.
        // Rows that existed before the column was added hold NULL there, which ToNullableInt turns
        // into null.
        EnsureColumnExists(connection, "BitrixReceptionActivities", "CommentId", "INTEGER");

        var mappingCommand = connection.CreateCommand();
        mappingCommand.CommandText = @"
                CREATE TABLE IF NOT EXISTS BitrixReceptionMappings (
                    IdentId INTEGER PRIMARY KEY,
                    BitrixDealId INTEGER NOT NULL,
                    CreatedAt DATETIME DEFAULT CURRENT_TIMESTAMP,
                    UpdatedAt DATETIME DEFAULT CURRENT_TIMESTAMP
                )";
        mappingCommand.ExecuteNonQuery();
        // IsPrimary is added the same way; SaveReceptionMappingAsync writes it as 0 or 1, but no
        // method here reads it back.
        EnsureColumnExists(connection, "BitrixReceptionMappings", "IsPrimary", "INTEGER");

        var leadMappingCommand = connection.CreateCommand();
        leadMappingCommand.CommandText = @"
                CREATE TABLE IF NOT EXISTS BitrixLeadMappings (
                    IdentId INTEGER PRIMARY KEY,
                    BitrixLeadId INTEGER NOT NULL,
                    CreatedAt DATETIME DEFAULT CURRENT_TIMESTAMP,
                    UpdatedAt DATETIME DEFAULT CURRENT_TIMESTAMP
                )";
        leadMappingCommand.ExecuteNonQuery();

        var receptionLeadMappingCommand = connection.CreateCommand();
        receptionLeadMappingCommand.CommandText = @"
                CREATE TABLE IF NOT EXISTS BitrixReceptionLeadMappings (
                    IdentId INTEGER PRIMARY KEY,
                    BitrixLeadId INTEGER NOT NULL,
                    CreatedAt DATETIME DEFAULT CURRENT_TIMESTAMP,
                    UpdatedAt DATETIME DEFAULT CURRENT_TIMESTAMP
                )";
        receptionLeadMappingCommand.ExecuteNonQuery();

        var productMappingCommand = connection.CreateCommand();
        productMappingCommand.CommandText = @"
                CREATE TABLE IF NOT EXISTS BitrixProductMappings (
                    IdentId INTEGER PRIMARY KEY,
                    BitrixProductId INTEGER NOT NULL,
                    CreatedAt DATETIME DEFAULT CURRENT_TIMESTAMP,
                    UpdatedAt DATETIME DEFAULT CURRENT_TIMESTAMP
                )";
        productMappingCommand.ExecuteNonQuery();
    }

    private void EnsureColumnExists(SqliteConnection connection, string table, string column, string type)
    {
        using var pragmaCommand = connection.CreateCommand();
        pragmaCommand.CommandText = $"PRAGMA table_info({table})";
        using (var reader = pragmaCommand.ExecuteReader())
        {
            while (reader.Read())
            {
                if (string.Equals(reader.GetString(1), column, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
            }
        }

        using var alterCommand = connection.CreateCommand();
        alterCommand.CommandText = $"ALTER TABLE {table} ADD COLUMN {column} {type}";
        alterCommand.ExecuteNonQuery();
        _logger.DoLog($"Маппинг: в таблице {table} добавлена колонка {column}", Logger.Types.INFO);
    }

    /// <summary>
    /// Normalises ExecuteScalar output: null means no row matched, and DBNull means the row exists
    /// but the column is NULL; both become null. SQLite returns integers as long, so 4512L becomes
    /// 4512 through the cast, and Convert.ToInt32 handles any other stored type, such as the text
    /// "12".
    /// </summary>
    private static int? ToNullableInt(object? result)
    {
        if (result == null || result is DBNull)
            return null;

        return result switch
        {
            long l => (int)l,
            int i => i,
            _ => Convert.ToInt32(result)
        };
    }
    /// <summary>
    /// Returns the deal id written by SaveReceptionMappingAsync for this IdentId, or null when none
    /// is mapped.
    /// </summary>
    public async Task<int?> GetReceptionDealIdAsync(int identId)
    {
        using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();

        var command = connection.CreateCommand();
        command.CommandText = "SELECT BitrixDealId FROM BitrixReceptionMappings WHERE IdentId = @identId";
        command.Parameters.AddWithValue("@identId", identId);

        var result = await command.ExecuteScalarAsync();
        return ToNullableInt(result);
    }

    public async Task SaveReceptionMappingAsync(int identId, int bitrixDealId, bool isPrimary)
    {
        using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();

        var command = connection.CreateCommand();
        // INSERT OR REPLACE deletes a conflicting row and inserts a fresh one, so unlike the ON
        // CONFLICT upserts elsewhere, CreatedAt is reset to the time of this call. IsPrimary goes
        // in as 1 or 0 because SQLite has no boolean type.
        command.CommandText = @"
                INSERT OR REPLACE INTO BitrixReceptionMappings (IdentId, BitrixDealId, IsPrimary, UpdatedAt)
                VALUES (@identId, @dealId, @isPrimary, CURRENT_TIMESTAMP)";
        command.Parameters.AddWithValue("@identId", identId);
        command.Parameters.AddWithValue("@dealId", bitrixDealId);
        command.Parameters.AddWithValue("@isPrimary", isPrimary ? 1 : 0);

        var rowsAffected = await command.ExecuteNonQueryAsync();
        _logger.DoLog($"МАППИНГ ПРИЕМА СОХРАНЕН: IdentId={identId}, BitrixDealId={bitrixDealId}, первичный={isPrimary}, строк затронуто: {rowsAffected}", Logger.Types.INFO);
    }

    /// <summary>
    /// An IdentId with no row is not an error; the log then reports 0 rows deleted.
    /// </summary>
    public async Task DeleteReceptionMappingAsync(int identId)
    {
        using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();

        var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM BitrixReceptionMappings WHERE IdentId = @identId";
        command.Parameters.AddWithValue("@identId", identId);

        var rowsAffected = await command.ExecuteNonQueryAsync();
        _logger.DoLog($"МАППИНГ ПРИЕМА УДАЛЕН: IdentId={identId}, строк удалено: {rowsAffected}", Logger.Types.INFO);
    }

    /// <summary>
    /// ActivityId shares a row with CommentId. A row first created by SaveReceptionCommentIdAsync
    /// holds the placeholder 0, so this returns 0 rather than null until
    /// SaveReceptionActivityIdAsync stores a real id.
    /// </summary>
    public async Task<int?> GetReceptionActivityIdAsync(int identId)
    {
        using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();

        var command = connection.CreateCommand();
        command.CommandText = "SELECT ActivityId FROM BitrixReceptionActivities WHERE IdentId = @identId";
        command.Parameters.AddWithValue("@identId", identId);

        var result = await command.ExecuteScalarAsync();
        return ToNullableInt(result);
    }

    /// <summary>
    /// Writes to the same row as SaveReceptionCommentIdAsync, so the two may run in either order
    /// without losing each other's value.
    /// </summary>
    public async Task SaveReceptionActivityIdAsync(int identId, int activityId)
    {
        using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();

        var command = connection.CreateCommand();
        // The upsert changes only ActivityId and UpdatedAt, so an existing CommentId and CreatedAt
        // survive.
        command.CommandText = @"
                INSERT INTO BitrixReceptionActivities (IdentId, ActivityId, UpdatedAt)
                VALUES (@identId, @activityId, CURRENT_TIMESTAMP)
                ON CONFLICT(IdentId) DO UPDATE SET
                    ActivityId = @activityId,
                    UpdatedAt = CURRENT_TIMESTAMP";
        command.Parameters.AddWithValue("@identId", identId);
        command.Parameters.AddWithValue("@activityId", activityId);

        var rowsAffected = await command.ExecuteNonQueryAsync();
        _logger.DoLog($"МАППИНГ ТАЙМЛАЙНА СОХРАНЕН: IdentId={identId}, ActivityId={activityId}, строк затронуто: {rowsAffected}", Logger.Types.INFO);
    }
    /// <summary>
    /// Deletes the whole BitrixReceptionActivities row, so the stored CommentId for this IdentId
    /// goes too, and GetReceptionCommentIdAsync returns null afterwards.
    /// </summary>
    public async Task DeleteReceptionActivityIdAsync(int identId)
    {
        using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();

        var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM BitrixReceptionActivities WHERE IdentId = @identId";
        command.Parameters.AddWithValue("@identId", identId);

        var rowsAffected = await command.ExecuteNonQueryAsync();
        _logger.DoLog($"ЗАПИСЬ ТАЙМЛАЙНА УДАЛЕНА ИЗ МАППИНГА: приём {identId}, строк удалено: {rowsAffected}", Logger.Types.INFO);
    }

    /// <summary>
    /// Returns null both when the IdentId has no row and when the row exists but its CommentId is
    /// still NULL.
    /// </summary>
    public async Task<int?> GetReceptionCommentIdAsync(int identId)
    {
        using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();

        var command = connection.CreateCommand();
        command.CommandText = "SELECT CommentId FROM BitrixReceptionActivities WHERE IdentId = @identId";
        command.Parameters.AddWithValue("@identId", identId);

        var result = await command.ExecuteScalarAsync();
        return ToNullableInt(result);
    }

    public async Task SaveReceptionCommentIdAsync(int identId, int commentId)
    {
        using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();

        var command = connection.CreateCommand();
        // ActivityId is NOT NULL, so a new row needs a value and 0 fills it. On conflict only
        // CommentId and UpdatedAt change, so an existing ActivityId such as 871 stays 871.
        command.CommandText = @"
                INSERT INTO BitrixReceptionActivities (IdentId, ActivityId, CommentId, UpdatedAt)
                VALUES (@identId, 0, @commentId, CURRENT_TIMESTAMP)
                ON CONFLICT(IdentId) DO UPDATE SET
                    CommentId = @commentId,
                    UpdatedAt = CURRENT_TIMESTAMP";
        command.Parameters.AddWithValue("@identId", identId);
        command.Parameters.AddWithValue("@commentId", commentId);

        var rowsAffected = await command.ExecuteNonQueryAsync();
        _logger.DoLog($"КОММЕНТАРИЙ ТАЙМЛАЙНА СОХРАНЁН: приём {identId} → комментарий {commentId}", Logger.Types.INFO);
    }

    /// <summary>
    /// Reads BitrixLeadMappings, a table separate from BitrixReceptionLeadMappings, so the same
    /// IdentId number can map to different leads in each.
    /// </summary>
    public async Task<int?> GetLeadIdAsync(int identId)
    {
        using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();

        var command = connection.CreateCommand();
        command.CommandText = "SELECT BitrixLeadId FROM BitrixLeadMappings WHERE IdentId = @identId";
        command.Parameters.AddWithValue("@identId", identId);

        var result = await command.ExecuteScalarAsync();
        return ToNullableInt(result);
    }

    public async Task SaveLeadMappingAsync(int identId, int bitrixLeadId)
    {
        using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();

        var command = connection.CreateCommand();
        // On conflict only BitrixLeadId and UpdatedAt change, so CreatedAt keeps the time of the
        // first insert.
        command.CommandText = @"
                INSERT INTO BitrixLeadMappings (IdentId, BitrixLeadId, UpdatedAt)
                VALUES (@identId, @leadId, CURRENT_TIMESTAMP)
                ON CONFLICT(IdentId) DO UPDATE SET
                    BitrixLeadId = @leadId,
                    UpdatedAt = CURRENT_TIMESTAMP";
        command.Parameters.AddWithValue("@identId", identId);
        command.Parameters.AddWithValue("@leadId", bitrixLeadId);

        var rowsAffected = await command.ExecuteNonQueryAsync();
        _logger.DoLog($"МАППИНГ ЛИДА СОХРАНЕН: IdentId={identId}, BitrixLeadId={bitrixLeadId}, строк затронуто: {rowsAffected}", Logger.Types.INFO);
    }

    public async Task DeleteLeadMappingAsync(int identId)
    {
        using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();

        var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM BitrixLeadMappings WHERE IdentId = @identId";
        command.Parameters.AddWithValue("@identId", identId);

        var rowsAffected = await command.ExecuteNonQueryAsync();
        _logger.DoLog($"ЛИД УДАЛЕН ИЗ МАППИНГА: обращение {identId}, строк удалено: {rowsAffected}", Logger.Types.INFO);
    }

    /// <summary>
    /// Reverse lookup by lead id. BitrixLeadId is not unique, and ExecuteScalar takes the first row
    /// returned. If two IdentIds map to one lead, the query does not fix which of them comes back.
    /// </summary>
    public async Task<int?> GetTicketIdByLeadIdAsync(int bitrixLeadId)
    {
        using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();

        var command = connection.CreateCommand();
        command.CommandText = "SELECT IdentId FROM BitrixLeadMappings WHERE BitrixLeadId = @leadId";
        command.Parameters.AddWithValue("@leadId", bitrixLeadId);

        var result = await command.ExecuteScalarAsync();
        return ToNullableInt(result);
    }

    /// <summary>
    /// Same shape as GetLeadIdAsync, but reads BitrixReceptionLeadMappings.
    /// </summary>
    public async Task<int?> GetReceptionLeadIdAsync(int identId)
    {
        using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();

        var command = connection.CreateCommand();
        command.CommandText = "SELECT BitrixLeadId FROM BitrixReceptionLeadMappings WHERE IdentId = @identId";
        command.Parameters.AddWithValue("@identId", identId);

        var result = await command.ExecuteScalarAsync();
        return ToNullableInt(result);
    }

    /// <summary>
    /// Keeps one lead per IdentId in this table; saving again for the same IdentId overwrites the
    /// lead id and keeps CreatedAt.
    /// </summary>
    public async Task SaveReceptionLeadMappingAsync(int identId, int bitrixLeadId)
    {
        using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();

        var command = connection.CreateCommand();
        command.CommandText = @"
                INSERT INTO BitrixReceptionLeadMappings (IdentId, BitrixLeadId, UpdatedAt)
                VALUES (@identId, @leadId, CURRENT_TIMESTAMP)
                ON CONFLICT(IdentId) DO UPDATE SET
                    BitrixLeadId = @leadId,
                    UpdatedAt = CURRENT_TIMESTAMP";
        command.Parameters.AddWithValue("@identId", identId);
        command.Parameters.AddWithValue("@leadId", bitrixLeadId);

        var rowsAffected = await command.ExecuteNonQueryAsync();
        _logger.DoLog($"МАППИНГ ЛИДА ПРИЁМА СОХРАНЁН: приём {identId} → лид {bitrixLeadId}, строк затронуто: {rowsAffected}", Logger.Types.INFO);
    }

    /// <summary>
    /// Reverse lookup on BitrixReceptionLeadMappings, with the same first-row rule as
    /// GetTicketIdByLeadIdAsync.
    /// </summary>
    public async Task<int?> GetReceptionIdByLeadIdAsync(int bitrixLeadId)
    {
        using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();

        var command = connection.CreateCommand();
        command.CommandText = "SELECT IdentId FROM BitrixReceptionLeadMappings WHERE BitrixLeadId = @leadId";
        command.Parameters.AddWithValue("@leadId", bitrixLeadId);

        var result = await command.ExecuteScalarAsync();
        return ToNullableInt(result);
    }
    /// <summary>
    /// Touches only BitrixReceptionLeadMappings; a lead stored for the same IdentId in
    /// BitrixLeadMappings stays.
    /// </summary>
    public async Task DeleteReceptionLeadMappingAsync(int identId)
    {
        using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();

        var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM BitrixReceptionLeadMappings WHERE IdentId = @identId";
        command.Parameters.AddWithValue("@identId", identId);

        var rowsAffected = await command.ExecuteNonQueryAsync();
        _logger.DoLog($"ЛИД ПРИЁМА УДАЛЁН ИЗ МАППИНГА: приём {identId}, строк удалено: {rowsAffected}", Logger.Types.INFO);
    }

    /// <summary>
    /// Loads the whole product table into memory, keyed by IdentId, and an empty table gives an
    /// empty dictionary. Keys cannot repeat because IdentId is the primary key, and both columns
    /// are NOT NULL, so GetInt32 never meets a NULL.
    /// </summary>
    public async Task<Dictionary<int, int>> GetProductMapAsync()
    {
        using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();

        var map = new Dictionary<int, int>();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT IdentId, BitrixProductId FROM BitrixProductMappings";
        using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
            map[reader.GetInt32(0)] = reader.GetInt32(1);

        return map;
    }

    /// <summary>
    /// Merges the given pairs into the table. Existing IdentIds get a new BitrixProductId and
    /// UpdatedAt, new ones are inserted, and rows absent from the dictionary are left as they are.
    /// An empty dictionary returns before any connection is opened.
    /// </summary>
    public async Task SaveProductMappingsAsync(Dictionary<int, int> mappings)
    {
        if (mappings.Count == 0)
            return;

        using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();
        // All upserts share one transaction. If a statement throws, Commit is never reached, and
        // disposing the transaction rolls back the rows already written.
        using var transaction = connection.BeginTransaction();

        foreach (var (identId, productId) in mappings)
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = @"
                    INSERT INTO BitrixProductMappings (IdentId, BitrixProductId, UpdatedAt)
                    VALUES (@identId, @productId, CURRENT_TIMESTAMP)
                    ON CONFLICT(IdentId) DO UPDATE SET
                        BitrixProductId = @productId,
                        UpdatedAt = CURRENT_TIMESTAMP";
            command.Parameters.AddWithValue("@identId", identId);
            command.Parameters.AddWithValue("@productId", productId);
            await command.ExecuteNonQueryAsync();
        }

        transaction.Commit();
        _logger.DoLog($"Карта товаров: сохранено записей {mappings.Count}", Logger.Types.INFO);
    }

    /// <summary>
    /// Makes the table hold exactly the given pairs by running the delete and all inserts in one
    /// transaction, so a failure before Commit leaves the previous map in place. Unlike
    /// SaveProductMappingsAsync, it does not skip an empty dictionary: the table is simply cleared.
    /// </summary>
    public async Task ReplaceProductMapAsync(Dictionary<int, int> mappings)
    {
        using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();
        using var transaction = connection.BeginTransaction();

        using (var delete = connection.CreateCommand())
        {
            delete.Transaction = transaction;
            delete.CommandText = "DELETE FROM BitrixProductMappings";
            await delete.ExecuteNonQueryAsync();
        }

        foreach (var (identId, productId) in mappings)
        {
            using var insert = connection.CreateCommand();
            insert.Transaction = transaction;
            // A plain INSERT is enough because the table was just emptied and dictionary keys are
            // unique. UpdatedAt is omitted, so both timestamps take the CURRENT_TIMESTAMP default,
            // and every row gets a new CreatedAt.
            insert.CommandText = @"
                    INSERT INTO BitrixProductMappings (IdentId, BitrixProductId)
                    VALUES (@identId, @productId)";
            insert.Parameters.AddWithValue("@identId", identId);
            insert.Parameters.AddWithValue("@productId", productId);
            await insert.ExecuteNonQueryAsync();
        }

        // Without this Commit, disposing the transaction when the method ends would discard both
        // the delete and the inserts.
        transaction.Commit();
        _logger.DoLog($"Карта товаров: полная замена, записей {mappings.Count}", Logger.Types.INFO);
    }
}
