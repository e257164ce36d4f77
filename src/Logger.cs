using System.Text;

namespace PriteNix;

/// <summary>
/// Журнал программы: строки «дата [УРОВЕНЬ] текст» в UTF-8, по файлу log-yyyyMMdd.log в день,
/// в папке <see cref="_logDirectoryPath"/>. Их читает <see cref="Services.LogFileService"/>.
/// </summary>
public class Logger
{
    public enum Types { INFO, WARNING, ERROR }

    public readonly string _logDirectoryPath = Path.Combine(AppContext.BaseDirectory, "logs");
    private readonly object _lock = new();

    public void DoLog(string msg, Types type = Types.INFO)
    {
        DateTime now = DateTime.Now;
        string line = $"{now:yyyy-MM-dd HH:mm:ss.fff} [{type}] {msg}{Environment.NewLine}";
        try
        {
            lock (_lock)
            {
                Directory.CreateDirectory(_logDirectoryPath);
                File.AppendAllText(Path.Combine(_logDirectoryPath, $"log-{now:yyyyMMdd}.log"), line, new UTF8Encoding(false));
            }
        }
        catch (IOException)
        {
            // журнал недоступен для записи - работа программы от этого не зависит
        }
    }
}
