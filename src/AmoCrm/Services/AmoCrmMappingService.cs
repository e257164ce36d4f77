/*
 * Keeps a local SQLite store of links from an integer IdentId to an AmoCRM id, in two tables of
 * the same shape: one for contacts and one for receptions. The constructor points the connection
 * string at internal.db in the application's base directory and creates both tables, so later
 * calls can assume they exist. Each public method opens its own connection, runs one parameterized
 * statement and disposes the connection on return. IdentId is the primary key in both tables, so
 * each holds at most one AmoCRM id per IdentId, and the same IdentId can appear in both tables
 * independently.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Threading.Tasks;

namespace PriteNix.amocrm.Services
{
    public class AmoCrmMappingService
    {
        /// <summary>
        /// Built once in the constructor; Microsoft.Data.Sqlite creates the file on first open if
        /// it does not exist yet.
        /// </summary>
        private readonly string _connectionString;
        private readonly Logger _logger;

        /// <summary>
        /// The path is logged before the tables are created, so it still appears in the log if
        /// table creation throws.
        /// </summary>
        public AmoCrmMappingService(Logger logger)
        {
            _logger = logger;
            var baseDirectory = AppContext.BaseDirectory;
            var dbPath = System.IO.Path.Combine(baseDirectory, "internal.db");
            _connectionString = $"Data Source={dbPath}";
            _logger.DoLog($"ВНУТРЕННЯЯ БАЗА: {dbPath}", Logger.Types.INFO);
            InitializeDatabase();
        }
        /// <summary>
        /// Runs synchronously from the constructor. CREATE TABLE IF NOT EXISTS leaves existing
        /// tables and their rows untouched, so repeated construction is harmless.
        /// </summary>
        private void InitializeDatabase()
        {
            using var connection = new SqliteConnection(_connectionString);
            connection.Open();

            // Таблица для маппинга контактов
            var command = connection.CreateCommand();
            command.CommandText = @"
                CREATE TABLE IF NOT EXISTS ContactMappings (
                    IdentId INTEGER PRIMARY KEY,
                    AmoCrmId INTEGER NOT NULL,
                    CreatedAt DATETIME DEFAULT CURRENT_TIMESTAMP,
                    UpdatedAt DATETIME DEFAULT CURRENT_TIMESTAMP
                )";
            command.ExecuteNonQuery();

            // Таблица для маппинга приемов
            var command2 = connection.CreateCommand();
            command2.CommandText = @"
                CREATE TABLE IF NOT EXISTS ReceptionMappings (
                    IdentId INTEGER PRIMARY KEY,
                    AmoCrmId INTEGER NOT NULL,
                    CreatedAt DATETIME DEFAULT CURRENT_TIMESTAMP,
                    UpdatedAt DATETIME DEFAULT CURRENT_TIMESTAMP
                )";
            command2.ExecuteNonQuery();
        }

        /// <summary>
        /// Returns null when no row matches, because ExecuteScalarAsync yields null for an empty
        /// result. SQLite hands INTEGER columns back as Int64, so the value goes through
        /// Convert.ToInt64 before the cast.
        /// </summary>
        public async Task<int?> GetAmoCrmContactIdAsync(int identId)
        {
            using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync();

            var command = connection.CreateCommand();
            command.CommandText = "SELECT AmoCrmId FROM ContactMappings WHERE IdentId = @identId";
            command.Parameters.AddWithValue("@identId", identId);

            var result = await command.ExecuteScalarAsync();
            int? amoCrmId = result != null ? (int?)Convert.ToInt64(result) : null;
            return amoCrmId;
        }

        /// <summary>
        /// INSERT OR REPLACE on the IdentId key overwrites an existing link. SQLite deletes the old
        /// row and inserts a new one, and CreatedAt is not supplied, so it is reset to the current
        /// time along with UpdatedAt.
        /// </summary>
        public async Task SaveMappingAsync(int identId, int amoCrmId)
        {
            using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync();

            var command = connection.CreateCommand();
            command.CommandText = @"
                INSERT OR REPLACE INTO ContactMappings (IdentId, AmoCrmId, UpdatedAt) 
                VALUES (@identId, @amoCrmId, CURRENT_TIMESTAMP)";

            command.Parameters.AddWithValue("@identId", identId);
            command.Parameters.AddWithValue("@amoCrmId", amoCrmId);

           var rows = await command.ExecuteNonQueryAsync();
            _logger.DoLog($"МАППИНГ СОХРАНЕН: IdentId={identId}, AmoCrmId={amoCrmId}, строк затронуто: {rows}", Logger.Types.INFO);
        }


        /// <summary>
        /// Deleting an IdentId that has no mapping is not an error; the logged row count is simply
        /// 0.
        /// </summary>
        public async Task DeleteMappingAsync(int identId)
        {
            using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync();

            var command = connection.CreateCommand();
            command.CommandText = "DELETE FROM ContactMappings WHERE IdentId = @identId";
            command.Parameters.AddWithValue("@identId", identId);

            var rows = await command.ExecuteNonQueryAsync();
            _logger.DoLog($"МАППИНГ УДАЛЕН: IdentId={identId}, строк удалено: {rows}", Logger.Types.INFO);
        }


        /// <summary>
        /// Same lookup as GetAmoCrmContactIdAsync, but it reads ReceptionMappings, so contact ids
        /// never answer a reception query.
        /// </summary>
        public async Task<int?> GetAmoCrmReceptionIdAsync(int identId)
        {
            using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync();

            var command = connection.CreateCommand();
            command.CommandText = "SELECT AmoCrmId FROM ReceptionMappings WHERE IdentId = @identId";
            command.Parameters.AddWithValue("@identId", identId);

            var result = await command.ExecuteScalarAsync();
            int? amoCrmId = result != null ? (int?)Convert.ToInt64(result) : null;
            return amoCrmId;
        }

        /// <summary>
        /// Replace semantics match SaveMappingAsync, applied to ReceptionMappings.
        /// </summary>
        public async Task SaveReceptionMappingAsync(int identId, int amoCrmId)
        {
            using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync();

            var command = connection.CreateCommand();
            command.CommandText = @"
                INSERT OR REPLACE INTO ReceptionMappings (IdentId, AmoCrmId, UpdatedAt) 
                VALUES (@identId, @amoCrmId, CURRENT_TIMESTAMP)";

            command.Parameters.AddWithValue("@identId", identId);
            command.Parameters.AddWithValue("@amoCrmId", amoCrmId);

            var rows = await command.ExecuteNonQueryAsync();
            _logger.DoLog($"МАППИНГ ПРИЕМА СОХРАНЕН: IdentId={identId}, AmoCrmId={amoCrmId}, строк затронуто: {rows}", Logger.Types.INFO);
        }

        /// <summary>
        /// Removes only the reception link; a contact mapping with the same IdentId stays in place.
        /// </summary>
        public async Task DeleteReceptionMappingAsync(int identId)
        {
            using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync();

            var command = connection.CreateCommand();
            command.CommandText = "DELETE FROM ReceptionMappings WHERE IdentId = @identId";
            command.Parameters.AddWithValue("@identId", identId);

            var rows = await command.ExecuteNonQueryAsync();
            _logger.DoLog($"МАППИНГ ПРИЕМА УДАЛЕН: IdentId={identId}, строк удалено: {rows}", Logger.Types.INFO);
        }
    }
}
