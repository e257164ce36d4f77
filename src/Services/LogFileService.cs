using System.Text;

namespace PriteNix.Services;

/// <summary>
/// Чтение лог-файлов для страницы просмотра логов.
///
/// Файлы log-*.log лежат в папке <see cref="Logger"/> и пишутся в UTF-8 (первая строка может нести BOM).
///
/// Читаем «с хвоста» крупными блоками - файл может быть большим, вычитывать его целиком
/// было бы накладно. Байт <c>\n</c> в UTF-8 не встречается ни в одном символе
/// многобайтового кодирования, так что посимвольное чтение не требуется - каждая строка
/// декодируется целиком.
/// </summary>
public class LogFileService
{
    /// <summary>Размер блока, читаемого с диска при поиске строк с конца файла.</summary>
    private const int BlockSize = 65536;

    /// <summary>
    /// Папка лог-файлов - та же, что у <see cref="Logger"/>.
    /// </summary>
    private readonly string _logDirectoryPath;
    private readonly ILogger<LogFileService> _logger;

    public LogFileService(Logger appLogger, ILogger<LogFileService> logger)
    {
        _logger            = logger;
        // The folder is taken from Logger itself, so the viewer reads exactly where the log files
        // are written.
        _logDirectoryPath  = appLogger._logDirectoryPath;
    }

    /// <summary>Папка, из которой читаются файлы - для панели «Папка».</summary>
    public string LogDirectoryPath => _logDirectoryPath;

    /// <summary>
    /// Список лог-файлов от нового к старому. Для каждого - имя, дата изменения и размер.
    /// Файлы, атрибуты которых прочитать не удалось (например, удалённые в этот момент),
    /// пропускаются без ошибки.
    /// </summary>
    public List<LogFileDescriptor> GetFiles()
    {
        List<LogFileDescriptor> result = new();

        if (!Directory.Exists(_logDirectoryPath))
        {
            return result;
        }

        foreach (string path in Directory.GetFiles(_logDirectoryPath, "log-*.log"))
        {
            try
            {
                FileInfo file = new FileInfo(path);
                result.Add(new LogFileDescriptor
                {
                    Name         = file.Name,
                    // «log-20260517.log» -> «20260517»
                    DisplayName  = file.Name.Replace("log-", "").Replace(".log", ""),
                    Size         = file.Length,
                    SizeText     = FormatFileSize(file.Length),
                    LastModified = file.LastWriteTime.ToString("dd.MM.yyyy HH:mm"),
                    FullPath     = file.FullName
                });
            }
            catch
            {
                // файл исчез между GetFiles и чтением его атрибутов - без него список всё равно верный
            }
        }

        // Sorting is by file name, not by LastWriteTime. With log-yyyyMMdd names, the descending
        // ordinal order puts the newest day first.
        result.Sort(
            (LogFileDescriptor a, LogFileDescriptor b) =>
                string.Compare(b.Name, a.Name, StringComparison.OrdinalIgnoreCase));

        return result;
    }

    /// <summary>
    /// Последние <paramref name="take"/> строк файла. <paramref name="endOffset"/> задаёт,
    /// до какого места файла ещё смотреть (0 и меньше - ничего не читается) - так
    /// кнопка «Показать ещё» просто передаёт <see cref="TailResult.Offset"/> прошлого
    /// ответа обратно, а не ведёт счётчик смещения на клиенте.
    /// </summary>
    public TailResult ReadBlock(string fileName, int take, long endOffset)
    {
        TailResult result = new TailResult();

        if (string.IsNullOrEmpty(fileName) || take <= 0)
        {
            return result;
        }

        string path = Path.Combine(_logDirectoryPath, fileName);
        if (!File.Exists(path))
        {
            return result;
        }

        try
        {
            using FileStream fs = new FileStream(
                path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);

            long fileLength   = fs.Length;
            result.FileLength = fileLength;

            // An offset beyond the end, for example after the file was truncated, is clamped to
            // the current length.
            if (endOffset > fileLength)
            {
                endOffset = fileLength;
            }

            if (endOffset <= 0)
            {
                return result;
            }

            // отсюда идём назад по байтам и считаем переводы строки:
            // (take + 1), потому что последний \n завершает последнюю строку,
            // а перед take строками нужен ещё один
            long start      = endOffset;
            int linesFound  = 0;
            long blockStart = -1;
            byte[] buffer   = new byte[BlockSize];
            // Example: with "a\nb\nc\nd\n" and take = 2, the scan counts the \n after d, c and b.
            // The block starts after b's \n, giving the lines c and d.
            int needed      = take + 1;

            while (start > 0 && linesFound < needed)
            {
                // At most 64 KB are read per step, moving the window back toward offset 0.
                int read = (int)Math.Min(BlockSize, start);
                start -= read;

                fs.Seek(start, SeekOrigin.Begin);
                int actual = fs.Read(buffer, 0, read);
                if (actual <= 0)
                {
                    break;
                }

                // идём с конца блока к началу: как только набрали (take + 1) перевод строки - стоп
                for (int i = actual - 1; i >= 0; i--)
                {
                    if (buffer[i] == (byte)'\n')
                    {
                        linesFound++;
                        if (linesFound == needed)
                        {
                            blockStart = start + i + 1; // позиция, с которой начинается строка сразу после этого \n
                            break;
                        }
                    }
                }
            }

            if (linesFound < needed)
            {
                blockStart = 0; // в файле просто меньше строк - читаем с самого начала
            }

            if (blockStart < 0)
            {
                blockStart = 0;
            }

            if (blockStart >= endOffset)
            {
                // показывать нечего
                result.Offset  = endOffset;
                result.HasMore = false;
                return result;
            }

            // The clamp keeps the cast valid; a region beyond int.MaxValue bytes would be cut.
            int toRead    = (int)Math.Min(endOffset - blockStart, int.MaxValue);
            byte[] region = ReadBytes(fs, blockStart, toRead);

            List<LogLine> lines = new List<LogLine>();
            long lineStart      = blockStart;
            int lineBeginIndex  = 0;

            // в список попадают только строки, завершённые \n: недописанный хвост пропускается
            for (int i = 0; i < region.Length; i++)
            {
                if (region[i] == (byte)'\n')
                {
                    int lineByteLength = i - lineBeginIndex;
                    // Each Offset is the byte position where the line starts in the file. Only the
                    // line at offset 0 can carry the BOM.
                    lines.Add(new LogLine { Text = DecodeLine(region, lineBeginIndex, lineByteLength, lineStart == 0), Offset = lineStart });// Skip BOM on file start
                    lineStart += lineByteLength + 1;
                    lineBeginIndex = i + 1;
                }
            }

            lines.Reverse(); // самые свежие - наверху
            result.Lines        = lines;
            result.Offset       = blockStart;
            // Passing Offset back as endOffset returns the lines just above this page. HasMore is
            // false once the page reaches the start of the file.
            result.HasMore      = blockStart > 0;
            // Bytes after the last \n, a line still being written, are not counted here. ReadDelta
            // therefore picks that line up once it is complete.
            result.ResumeOffset = lineStart; // с этого места «Обновить» дочитает новые строки

            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Не удалось прочитать блок лога {File}", fileName);
            return result;
        }
    }

    /// <summary>
    /// Read may return fewer bytes than asked, hence the loop. If the file shrank meanwhile, only
    /// the bytes actually read are returned.
    /// </summary>
    private static byte[] ReadBytes(FileStream fs, long offset, int length)
    {
        byte[] buffer = new byte[length];
        fs.Seek(offset, SeekOrigin.Begin);

        int total = 0;
        while (total < length)
        {
            int read = fs.Read(buffer, total, length - total);
            if (read <= 0)
            {
                break;
            }
            total += read;
        }

        if (total == length)
        {
            return buffer;
        }

        byte[] exact = new byte[total];
        System.Array.Copy(buffer, exact, total);
        return exact;
    }

    private static string DecodeLine(byte[] bytes, int start, int length, bool skipBom)
    {
        if (length <= 0)
        {
            return "";
        }

        // BOM может стоять только в начале первой строки файла
        if (skipBom && length >= 3 && bytes[start] == 0xEF && bytes[start + 1] == 0xBB && bytes[start + 2] == 0xBF)
        {
            start  += 3;
            length -= 3;
        }

        // отбрасываем \r от перевода строки \r\n
        if (length > 0 && bytes[start + length - 1] == 0x0D)
        {
            length--;
        }

        if (length <= 0)
        {
            return "";
        }

        return Encoding.UTF8.GetString(bytes, start, length);
    }

    /// <summary>
    /// Строки, дописавшиеся в <paramref name="fileName"/> после <paramref name="knownOffset"/>
    /// - для кнопки «Обновить». <see cref="DeltaResult.Reset"/> выставляется, когда смещение
    /// отрицательно или файл стал короче известного смещения - тогда файл надо читать заново.
    ///
    /// За один вызов читается не больше 1 МБ; недописанная последняя строка (без \n)
    /// не возвращается и будет прочитана в следующий раз.
    /// </summary>
    public DeltaResult ReadDelta(string fileName, long knownOffset)
    {
        DeltaResult result = new DeltaResult();

        if (string.IsNullOrEmpty(fileName))
        {
            return result;
        }

        string path = Path.Combine(_logDirectoryPath, fileName);
        if (!File.Exists(path) || new FileInfo(path).Length == 0)
        {
            return result;
        }

        try
        {
            using FileStream fs = new FileStream(
                path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);

            long currentLength = fs.Length;
            // An offset beyond the current length means the file was truncated or replaced. The
            // client must then reload through ReadBlock.
            if (knownOffset < 0 || knownOffset > currentLength)
            {
                result.Reset      = true;
                result.FileLength = currentLength;
                return result;
            }
            if (currentLength == knownOffset)
            {
                result.FileLength = currentLength; // тишина. ничего не пишется
                return result;
            }

            // At most 1 MB per call; anything left over is read on the next call, starting from
            // the returned FileLength.
            byte[] region = ReadBytes(fs, knownOffset, (int)Math.Min(currentLength - knownOffset, 1048576L));
            int end = Array.LastIndexOf(region, (byte)'\n');
            if (end < 0)
            {
                // Here FileLength is the offset to pass next time, not the real file length.
                result.FileLength = knownOffset; // пишется кусок строки, а просмотру нужны строки целиком - прочитаем его в следующий раз
                return result;
            }

            List<LogLine> lines = new List<LogLine>();

            long lineOffset = knownOffset;
            int lineStart   = 0;
            for (int i = 0; i <= end; ++i)
            {
                if (region[i] == (byte)'\n')
                {
                    int length = i - lineStart;
                    lines.Add(new LogLine { Text = DecodeLine(region, lineStart, length, false), Offset = lineOffset });
                    lineOffset += length + 1;
                    lineStart   = i + 1;
                }
            }

            // Example: with knownOffset 1000 and the last \n at region index 49, the next call
            // starts at 1050.
            result.FileLength = knownOffset + (end + 1);
            // Newest first, the same order as TailResult.Lines.
            lines.Reverse();
            result.Lines = lines;
            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Не удалось прочитать дельту лога {File}", fileName);
            return result;
        }
    }

    /// <summary>
    /// Человекочитаемый размер файла - 12.0 KB вместо 12288.
    /// </summary>
    public static string FormatFileSize(long bytes)
    {
        if (bytes < 1024)
        {
            return $"{bytes} B";
        }

        if (bytes < 1024 * 1024)
        {
            return $"{bytes / 1024.0:F1} KB";
        }

        return $"{bytes / (1024.0 * 1024.0):F1} MB";
    }

    public sealed class LogFileDescriptor
    {
        public string Name { get; set; }        = "";
        public string DisplayName { get; set; } = "";
        public long Size { get; set; }
        public string SizeText { get; set; }    = "";
        public string LastModified { get; set; } = "";
        public string FullPath { get; set; }    = "";
    }

    public sealed class LogLine
    {
        public long Offset { get; set; }
        public string Text { get; set; } = "";
    }

    public sealed class TailResult
    {
        /// <summary>Строки от свежей к старой - страница выводит их сверху вниз как есть.</summary>
        public List<LogLine> Lines { get; set; } = new List<LogLine>();
        public bool HasMore { get; set; }
        public long Offset { get; set; }
        /// <summary>
        /// Смещение конца последней прочитанной целой строки - с него кнопка «Обновить»
        /// продолжает чтение.
        /// </summary>
        public long ResumeOffset { get; set; }
        /// <summary>Полная длина файла в байтах.</summary>
        public long FileLength { get; set; }
    }

    public sealed class DeltaResult
    {
        public List<LogLine> Lines { get; set; } = new();
        public long FileLength { get; set; }
        public bool Reset { get; set; }
    }
}
