using System;
using System.Data;
using System.Linq;
using Microsoft.Data.SqlClient;
using static PriteNix.Logger;

namespace PriteNix.ident
{
    /// <summary>
    /// Each call opens its own connection and closes it on return. No connection or transaction is
    /// shared between calls.
    /// </summary>
    public class Database
    {
        private readonly string _connectionString;
        private readonly Logger _log;

        public Database(string connectionString, Logger logger)
        {
            _log = logger;
            _connectionString = connectionString ?? throw new ArgumentNullException(
                nameof(connectionString),
                "Строка подключения не может быть пустой.");
        }

        // Возвращает первое значение первой колонки (для COUNT(*))
        public int GetCount(string sql, params SqlParameter[] parameters)
        {
            using var conn = new SqlConnection(_connectionString);
            using var cmd = new SqlCommand(sql, conn);
            // The command gets 900 seconds, i.e. fifteen minutes, before it is cancelled.
            cmd.CommandTimeout = 900;

            if (parameters != null)
            {
                var clonedParams = CloneParameters(parameters);
                cmd.Parameters.AddRange(clonedParams);
            }

            try
            {
                conn.Open();
                object? result = cmd.ExecuteScalar();
                // Если запрос вернул пустой результат или NULL, возвращаем 0,
                // чтобы избежать исключения InvalidCastException при попытке конвертации DBNull.Value
                if (result == null || result == DBNull.Value)
                {
                    return 0;
                }
                // Convert.ToInt32 throws on values above int.MaxValue, and the catch below wraps
                // that error.
                return Convert.ToInt32(result);
            }
            catch (Exception ex)
            {
                _log.DoLog("Ошибка запроса GetCount к БД", Types.INFO);
                _log.DoLog(ex.ToString(), Types.INFO);
                // Every failure, whatever its type, reaches callers as a plain Exception with the
                // original in InnerException.
                throw new Exception("Ошибка запроса к БД", ex);
            }
        }

        // Метод для запросов, возвращающих таблицу данных
        public DataTable Query(string sql, params SqlParameter[] parameters)
        {
            using var conn = new SqlConnection(_connectionString);
            using var cmd = new SqlCommand(sql, conn);
            cmd.CommandTimeout = 900;

            if (parameters != null)
            {
                var clonedParams = CloneParameters(parameters);
                cmd.Parameters.AddRange(clonedParams);
            }

            try
            {
                conn.Open();

                var dataTable = new DataTable();

                // reader is declared after conn, so it is disposed first. Load reads every row
                // before either is closed, and the returned table needs no open connection.
                using var reader = cmd.ExecuteReader();
                dataTable.Load(reader);

                return dataTable;
            }
            catch (Exception ex)
            {
                _log.DoLog("Ошибка запроса Query к БД", Types.INFO);
                _log.DoLog(ex.ToString(), Types.INFO);

                throw new Exception("Ошибка запроса к БД", ex);
            }
        }

        // Вспомогательный метод для клонирования параметров, так как
        // SqlParameter нельзя добавить в две разные коллекции одновременно.
        // Поэтому создаём копии каждый раз перед вызовом.
        private SqlParameter[] CloneParameters(SqlParameter[] originalParams)
        {
            if (originalParams == null) return Array.Empty<SqlParameter>();

            // The copy keeps the parameter's type; dates go as datetime2, which also holds dates
            // before 1753 (DateTime.MinValue means "from the beginning").
            return originalParams
                .Select(p => new SqlParameter(p.ParameterName, p.Value is DateTime ? SqlDbType.DateTime2 : p.SqlDbType) { Value = p.Value })
                .ToArray();
        }
    }
}
