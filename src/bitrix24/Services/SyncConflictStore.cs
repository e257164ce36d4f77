/*
 * Records synchronisation failures in an SQLite file beside the application, keeping one row per
 * entity type and local id with a repeat counter and an open or resolved status. The constructor
 * creates the table and indexes, removes duplicate rows and adds a unique index, and logs failures
 * instead of throwing. Each method opens its own connection. Writers log errors as warnings and
 * swallow them, while CountAsync and GetPageAsync let exceptions reach the caller. Both readers
 * build their SQL through BuildSelect and AddStatusParameter, so an optional status filter adds a
 * matching WHERE clause and parameter.
 */
using Microsoft.Data.Sqlite;

namespace PriteNix.bitrix24.Services
{
    /// <summary>
    /// Локальное хранилище конфликтов синхронизации (таблица SyncConflicts во встроенной
    /// internal.db).
    /// </summary>
    public class SyncConflictStore
    {
        // Типы сущностей, попадающие в таблицу конфликтов.
        public const string EntityContact = "contact";
        public const string EntityReception = "reception";
        public const string EntityLead = "lead";

        /// <summary>
        /// The SQL below writes the literals 'open' and 'resolved' directly, so changing these
        /// constants alone would not change the stored values.
        /// </summary>
        public const string StatusOpen = "open";
        public const string StatusResolved = "resolved";

        /// <summary>
        /// Built once and shared by every method; no connection is kept open between calls.
        /// </summary>
        private readonly string _connectionString;
        private readonly Logger _logger;

        public SyncConflictStore(Logger logger)
        {
            _logger = logger;
            // The database path follows AppContext.BaseDirectory, so the file sits next to the
            // application binaries.
            var baseDir = AppContext.BaseDirectory;
            var dbPath = Path.Combine(baseDir, "internal.db");
            _connectionString = $"Data Source={dbPath}";
            // Schema setup runs synchronously in the constructor, and its failures are only
            // logged, so the object is always constructed even when the table is unusable.
            InitializeDatabase();
        }

        private void InitializeDatabase()
        {
            try
            {
                using var connection = new SqliteConnection(_connectionString);
                connection.Open();

                var command = connection.CreateCommand();
                // The UNIQUE clause only takes effect when the table is created here. IF NOT
                // EXISTS leaves an existing table with its earlier definition, and the dedupe and
                // unique index below bring such a table to the same rule.
                command.CommandText = @"
                    CREATE TABLE IF NOT EXISTS SyncConflicts (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        EntityType TEXT NOT NULL,
                        EntityId INTEGER NOT NULL,
                        CrmEntityId INTEGER NOT NULL DEFAULT 0,
                        ErrorMessage TEXT,
                        Status TEXT NOT NULL DEFAULT 'open',
                        Occurrences INTEGER NOT NULL DEFAULT 1,
                        FirstSeenAt TEXT NOT NULL,
                        LastSeenAt TEXT NOT NULL,
                        UNIQUE (EntityType, EntityId)
                    )";
                command.ExecuteNonQuery();

                var indexCommand = connection.CreateCommand();
                // Covers the status filter and the LastSeenAt ordering that CountAsync and
                // GetPageAsync use.
                indexCommand.CommandText = "CREATE INDEX IF NOT EXISTS IX_SyncConflicts_Status ON SyncConflicts(Status, LastSeenAt)";
                indexCommand.ExecuteNonQuery();

                try
                {
                    var dedupe = connection.CreateCommand();
                    // Keeps only the highest Id for each EntityType and EntityId pair. For
                    // example, rows 3 and 7 for contact/42 leave only row 7. This must run first,
                    // because creating a unique index fails while duplicates remain.
                    dedupe.CommandText = @"
                        DELETE FROM SyncConflicts
                         WHERE Id NOT IN (
                             SELECT MAX(Id) FROM SyncConflicts GROUP BY EntityType, EntityId
                         )";
                    dedupe.ExecuteNonQuery();

                    var unique = connection.CreateCommand();
                    unique.CommandText = "CREATE UNIQUE INDEX IF NOT EXISTS UX_SyncConflicts_Entity ON SyncConflicts(EntityType, EntityId)";
                    unique.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    // This failure is caught separately so that the table and status index created
                    // above are still kept and only the uniqueness step is reported.
                    _logger.DoLog($"SyncConflicts: не удалось привести схему к UNIQUE(EntityType, EntityId): {ex.Message}", Logger.Types.WARNING);
                }
            }
            catch (Exception ex)
            {
                _logger.DoLog($"SyncConflicts: не удалось создать таблицу: {ex.Message}", Logger.Types.WARNING);
            }
        }

        /// <summary>
        /// Записать конфликт. Повторная фиксация той же записи (тот же EntityType+EntityId)
        /// увеличивает счётчик и снова открывает конфликт вместо того, чтобы порождать дубликат.
        /// </summary>
        public async Task RecordAsync(string entityType, int entityId, string errorMessage, int crmEntityId = 0)
        {
            // An empty type or a non-positive id returns silently, with nothing written or logged.
            if (string.IsNullOrWhiteSpace(entityType) || entityId <= 0)
            {
                return;
            }

            try
            {
                // The zero-padded year-first text sorts in time order as a string, which the
                // LastSeenAt ordering in GetPageAsync depends on. It is local time with no offset.
                var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

                await using var connection = new SqliteConnection(_connectionString);
                await connection.OpenAsync();

                var command = connection.CreateCommand();
                // The unique constraint allows at most one row per key, and LIMIT 1 picks a single
                // row even if that constraint is absent.
                command.CommandText = "SELECT Id FROM SyncConflicts WHERE EntityType = @entityType AND EntityId = @entityId LIMIT 1";
                command.Parameters.AddWithValue("@entityType", entityType);
                command.Parameters.AddWithValue("@entityId", entityId);
                var existing = await command.ExecuteScalarAsync();

                if (existing != null && existing != DBNull.Value)
                {
                    var update = connection.CreateCommand();
                    // The CASE keeps the stored CRM id when the caller passes 0 or less. With 15
                    // stored, a call with 0 keeps 15 and a call with 20 stores 20. Status is
                    // forced back to open, so a resolved conflict reopens. FirstSeenAt is left
                    // unchanged.
                    update.CommandText = @"
                        UPDATE SyncConflicts SET
                            ErrorMessage = @errorMessage,
                            CrmEntityId = CASE WHEN @crmEntityId > 0 THEN @crmEntityId ELSE CrmEntityId END,
                            Occurrences = Occurrences + 1,
                            LastSeenAt = @now,
                            Status = 'open'
                          WHERE Id = @id";
                    // A null message is stored as an empty string, so reads rarely meet NULL here.
                    update.Parameters.AddWithValue("@errorMessage", errorMessage ?? string.Empty);
                    update.Parameters.AddWithValue("@crmEntityId", crmEntityId);
                    update.Parameters.AddWithValue("@now", now);
                    // SQLite returns integer scalars as Int64, and this narrows the value to int
                    // for the parameter.
                    update.Parameters.AddWithValue("@id", Convert.ToInt32(existing));
                    await update.ExecuteNonQueryAsync();
                }
                else
                {
                    // A new row starts with Occurrences 1 and equal FirstSeenAt and LastSeenAt.
                    var insert = connection.CreateCommand();
                    insert.CommandText = @"
                        INSERT INTO SyncConflicts
                            (EntityType, EntityId, CrmEntityId, ErrorMessage, Status, Occurrences, FirstSeenAt, LastSeenAt)
                        VALUES
                            (@entityType, @entityId, @crmEntityId, @errorMessage, 'open', 1, @now, @now)";
                    insert.Parameters.AddWithValue("@entityType", entityType);
                    insert.Parameters.AddWithValue("@entityId", entityId);
                    insert.Parameters.AddWithValue("@crmEntityId", crmEntityId);
                    insert.Parameters.AddWithValue("@errorMessage", errorMessage ?? string.Empty);
                    insert.Parameters.AddWithValue("@now", now);
                    await insert.ExecuteNonQueryAsync();
                }
            }
            catch (Exception ex)
            {
                // Nothing is rethrown, so callers cannot tell whether the conflict was stored.
                _logger.DoLog($"SyncConflicts: не удалось записать {entityType}/{entityId}: {ex.Message}", Logger.Types.WARNING);
            }
        }

        /// <summary>
        /// Помечает все открытые конфликты указанной сущности как решённые.
        /// </summary>
        public async Task ResolveByEntityAsync(string entityType, int entityId)
        {
            // This uses the same guard as RecordAsync: invalid keys are ignored without logging.
            if (string.IsNullOrWhiteSpace(entityType) || entityId <= 0)
            {
                return;
            }

            try
            {
                await using var connection = new SqliteConnection(_connectionString);
                await connection.OpenAsync();

                var command = connection.CreateCommand();
                // Rows that are already resolved are skipped, so repeated calls do not move their
                // LastSeenAt. On resolved rows, LastSeenAt therefore holds the time of resolution.
                command.CommandText = @"
                    UPDATE SyncConflicts
                       SET Status = 'resolved', LastSeenAt = @now
                     WHERE EntityType = @entityType AND EntityId = @entityId AND Status <> 'resolved'";
                command.Parameters.AddWithValue("@entityType", entityType);
                command.Parameters.AddWithValue("@entityId", entityId);
                command.Parameters.AddWithValue("@now", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                await command.ExecuteNonQueryAsync();
            }
            catch (Exception ex)
            {
                _logger.DoLog($"SyncConflicts: не удалось закрыть {entityType}/{entityId}: {ex.Message}", Logger.Types.WARNING);
            }
        }

        /// <summary>
        /// Пометить конфликт решённым.
        /// </summary>
        public async Task<bool> ResolveAsync(int id)
        {
            try
            {
                await using var connection = new SqliteConnection(_connectionString);
                await connection.OpenAsync();

                var command = connection.CreateCommand();
                // There is no status filter here, unlike in ResolveByEntityAsync, so resolving an
                // already resolved row still counts as success and refreshes LastSeenAt.
                command.CommandText = @"
                    UPDATE SyncConflicts
                       SET Status = 'resolved', LastSeenAt = @now
                     WHERE Id = @id";
                command.Parameters.AddWithValue("@id", id);
                command.Parameters.AddWithValue("@now", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                var affected = await command.ExecuteNonQueryAsync();
                // Returns true whenever a row with this Id exists, and false for an unknown Id or
                // after a logged failure.
                return affected > 0;
            }
            catch (Exception ex)
            {
                _logger.DoLog($"SyncConflicts: не удалось закрыть строку {id}: {ex.Message}", Logger.Types.WARNING);
                return false;
            }
        }

        /// <summary>
        /// A null or whitespace status counts every row. Connection and SQL errors propagate to the
        /// caller because there is no catch.
        /// </summary>
        public async Task<int> CountAsync(string? status)
        {
            await using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync();

            var command = connection.CreateCommand();
            command.CommandText = BuildSelect("COUNT(*)", status);
            AddStatusParameter(command, status);

            var result = await command.ExecuteScalarAsync();
            // COUNT(*) comes back as Int64 and is narrowed to int.
            return Convert.ToInt32(result);
        }

        /// <summary>
        /// Returns rows with the newest LastSeenAt first, and Id breaks ties so paging stays
        /// stable. The offset counts rows: limit 20 with offset 40 yields the third page. Errors
        /// propagate.
        /// </summary>
        public async Task<List<SyncConflictRecord>> GetPageAsync(string? status, int limit, int offset)
        {
            var result = new List<SyncConflictRecord>();

            await using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync();

            var command = connection.CreateCommand();
            command.CommandText = BuildSelect(
                    "Id, EntityType, EntityId, CrmEntityId, ErrorMessage, Status, Occurrences, FirstSeenAt, LastSeenAt",
                    status)
                + " ORDER BY LastSeenAt DESC, Id DESC LIMIT @limit OFFSET @offset";
            AddStatusParameter(command, status);
            command.Parameters.AddWithValue("@limit", limit);
            command.Parameters.AddWithValue("@offset", offset);

            await using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // Integer columns are read through GetValue and Convert because SQLite yields
                // Int64. A NULL ErrorMessage becomes an empty string, and unparsable timestamps
                // become null.
                result.Add(new SyncConflictRecord
                {
                    Id = reader.GetInt32(0),
                    EntityType = reader.GetString(1),
                    EntityId = Convert.ToInt32(reader.GetValue(2)),
                    CrmEntityId = Convert.ToInt32(reader.GetValue(3)),
                    ErrorMessage = reader.IsDBNull(4) ? string.Empty : reader.GetString(4),
                    Status = reader.GetString(5),
                    Occurrences = Convert.ToInt32(reader.GetValue(6)),
                    FirstSeenAt = ParseDateTime(reader.GetString(7)),
                    LastSeenAt = ParseDateTime(reader.GetString(8)),
                });
            }

            return result;
        }

        /// <summary>
        /// The columns text is concatenated into the SQL as is, and only status travels as a
        /// parameter. Both callers here pass fixed column lists.
        /// </summary>
        private static string BuildSelect(string columns, string? status)
        {
            var sql = "SELECT " + columns + " FROM SyncConflicts";
            if (!string.IsNullOrWhiteSpace(status))
            {
                sql += " WHERE Status = @status";
            }

            return sql;
        }

        private static void AddStatusParameter(SqliteCommand command, string? status)
        {
            if (!string.IsNullOrWhiteSpace(status))
            {
                command.Parameters.AddWithValue("@status", status);
            }
        }

        /// <summary>
        /// Returns null instead of throwing when the stored text is not a recognisable date.
        /// </summary>
        private static DateTime? ParseDateTime(string? raw)
        {
            return DateTime.TryParse(raw, out var value) ? value : null;
        }
    }

    /// <summary>
    /// One SyncConflicts row as read by GetPageAsync. The timestamps are nullable because
    /// ParseDateTime may fail.
    /// </summary>
    public class SyncConflictRecord
    {
        public int Id { get; set; }
        public string EntityType { get; set; } = string.Empty;
        public int EntityId { get; set; }
        public int CrmEntityId { get; set; }
        public string ErrorMessage { get; set; } = string.Empty;
        public string Status { get; set; } = SyncConflictStore.StatusOpen;
        public int Occurrences { get; set; }
        public DateTime? FirstSeenAt { get; set; }
        public DateTime? LastSeenAt { get; set; }

        /// <summary>
        /// The comparison is ordinal and case-sensitive, so "Contact" does not match.
        /// </summary>
        public bool IsContact => string.Equals(EntityType, SyncConflictStore.EntityContact, StringComparison.Ordinal);
    }
}
