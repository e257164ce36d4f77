/*
 * A Blazor page at /logs, open only to authorized users, that lists log files from LogFileService
 * and shows lines of the selected file with level and text filters. On load it picks the first
 * file and reads a tail block of PageSize lines. A three-second timer then pulls appended text
 * through ReadDelta and inserts it at the front of the buffer, while LoadMore appends older blocks
 * at the back. The offsets bufferStartOffset and deltaOffset are the state shared by these reads.
 * Every change to the buffer or to a filter ends in ApplyFilter, which rebuilds filteredLines, the
 * list the markup actually renders.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using PriteNix.Services;
using static PriteNix.Services.LogFileService;

namespace PriteNix.Components.Pages
{
    [Authorize]
    [Route("/logs")]
    public class LogViewer : ComponentBase, IDisposable
    {
        /// <summary>
        /// Number of lines asked of ReadBlock for the initial tail and for each LoadMore; the
        /// load-more button label also shows it.
        /// </summary>
        private const int PageSize = 200;
        /// <summary>
        /// Upper bound enforced by TrimBuffer, which only RefreshLog calls; LoadMore appends
        /// without trimming.
        /// </summary>
        private const int MaxBufferedLines = 5000;
        /// <summary>
        /// Added as a valueless attribute to every element and inline markup string, so that
        /// selectors from the component's scoped stylesheet keyed on it match this hand-built tree.
        /// </summary>
        private const string ScopeId = "b-v99x15dx0j";

        [Inject]
        private LogFileService LogFiles { get; set; } = default!;

        /// <summary>
        /// Reloaded on every timer tick, so new files and changed sizes show up while the page
        /// stays open.
        /// </summary>
        private List<LogFileDescriptor> logFiles = [];
        private string selectedFile = "";
        private long selectedSize;

        /// <summary>
        /// Ordered so that delta lines from RefreshLog go to index 0, LoadMore results go to the
        /// end, and TrimBuffer drops from the end.
        /// </summary>
        private readonly List<LogLine> lines = [];
        /// <summary>
        /// Offset passed to the next LoadMore read; set from each ReadBlock result, and after a
        /// trim it becomes the Offset of the last kept line.
        /// </summary>
        private long bufferStartOffset;
        private long fileLength;
        /// <summary>
        /// Start position for the next ReadDelta: taken from ResumeOffset after a tail read, then
        /// moved to the reported FileLength after each delta.
        /// </summary>
        private long deltaOffset;

        private string levelFilter = "";
        private string searchText = "";
        private bool isAutoRefresh = true;
        /// <summary>
        /// Starts true so the first render of an empty buffer shows the loading text rather than
        /// the no-data text; LoadTail clears it, as does startup when no files exist.
        /// </summary>
        private bool loading = true;
        private bool hasMore;
        private bool loadingMore;

        /// <summary>
        /// Snapshot of lines after both filters; it must be rebuilt through ApplyFilter whenever
        /// lines, levelFilter or searchText change, or the view goes stale.
        /// </summary>
        private List<LogLine> filteredLines = [];

        private System.Threading.Timer? refreshTimer;
        /// <summary>
        /// Set by Dispose and checked by the timer callback, so a tick already in progress when the
        /// page closes returns without refreshing.
        /// </summary>
        private bool disposed;

        /// <summary>
        /// Sequence numbers are fixed per call site, and the loops reuse the same numbers on every
        /// iteration, which is what the render diff expects; renumbering in code order must keep
        /// each number unique to its call site.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, nameof(PageTitle.ChildContent), (RenderFragment)(title => title.AddContent(2, "Журнал")));
            builder.CloseComponent();

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "container-fluid");
            builder.AddAttribute(5, ScopeId);
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "row");
            builder.AddAttribute(8, ScopeId);

            // file list
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "col-md-3");
            builder.AddAttribute(11, ScopeId);
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "card");
            builder.AddAttribute(14, ScopeId);
            builder.AddMarkupContent(15, $"<div class=\"card-header\" {ScopeId}><h5 {ScopeId}>Файлы логов</h5></div>");
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "card-body");
            builder.AddAttribute(18, ScopeId);
            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "list-group");
            builder.AddAttribute(21, ScopeId);
            foreach (var logFile in logFiles)
            {
                // Copied into a local so that the click closure is bound to this entry's name.
                var name = logFile.Name;
                builder.OpenElement(22, "button");
                builder.AddAttribute(23, "type", "button");
                // Highlights the entry whose Name equals selectedFile; clicking it again is
                // ignored by SelectLogFile.
                builder.AddAttribute(24, "class", "list-group-item list-group-item-action " + (selectedFile == name ? "active" : ""));
                builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectLogFile(name)));
                builder.AddAttribute(26, ScopeId);
                builder.OpenElement(27, "div");
                builder.AddAttribute(28, "class", "d-flex w-100 justify-content-between");
                builder.AddAttribute(29, ScopeId);
                builder.OpenElement(30, "h6");
                builder.AddAttribute(31, "class", "mb-1");
                builder.AddAttribute(32, ScopeId);
                builder.AddContent(33, logFile.DisplayName);
                builder.CloseElement();
                builder.OpenElement(34, "small");
                builder.AddAttribute(35, ScopeId);
                builder.AddContent(36, logFile.SizeText);
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(37, "small");
                builder.AddAttribute(38, ScopeId);
                builder.AddContent(39, logFile.LastModified);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // log panel
            builder.OpenElement(40, "div");
            builder.AddAttribute(41, "class", "col-md-9");
            builder.AddAttribute(42, ScopeId);
            builder.OpenElement(43, "div");
            builder.AddAttribute(44, "class", "card");
            builder.AddAttribute(45, ScopeId);

            builder.OpenElement(46, "div");
            builder.AddAttribute(47, "class", "card-header d-flex justify-content-between align-items-center flex-wrap gap-2");
            builder.AddAttribute(48, ScopeId);
            builder.OpenElement(49, "h5");
            builder.AddAttribute(50, "class", "mb-0");
            builder.AddAttribute(51, ScopeId);
            builder.AddContent(52, selectedFile);
            builder.CloseElement();

            builder.OpenElement(53, "div");
            builder.AddAttribute(54, "class", "d-flex align-items-center gap-2 flex-wrap");
            builder.AddAttribute(55, ScopeId);

            builder.OpenElement(56, "div");
            builder.AddAttribute(57, "class", "btn-group");
            builder.AddAttribute(58, "role", "group");
            builder.AddAttribute(59, ScopeId);
            builder.OpenElement(60, "button");
            builder.AddAttribute(61, "type", "button");
            // Each button is marked active by comparing levelFilter with the exact string that
            // button passes to SetLevelFilter; the empty string means all levels.
            builder.AddAttribute(62, "class", "btn btn-sm " + (levelFilter == "" ? "btn-dark" : "btn-outline-secondary"));
            builder.AddAttribute(63, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetLevelFilter("")));
            builder.AddAttribute(64, ScopeId);
            builder.AddContent(65, "Все");
            builder.CloseElement();
            builder.OpenElement(66, "button");
            builder.AddAttribute(67, "type", "button");
            builder.AddAttribute(68, "class", "btn btn-sm " + (levelFilter == "ERROR" ? "btn-danger" : "btn-outline-secondary"));
            builder.AddAttribute(69, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetLevelFilter("ERROR")));
            builder.AddAttribute(70, ScopeId);
            builder.AddContent(71, "ERROR");
            builder.CloseElement();
            builder.OpenElement(72, "button");
            builder.AddAttribute(73, "type", "button");
            builder.AddAttribute(74, "class", "btn btn-sm " + (levelFilter == "WARNING" ? "btn-warning" : "btn-outline-secondary"));
            builder.AddAttribute(75, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetLevelFilter("WARNING")));
            builder.AddAttribute(76, ScopeId);
            builder.AddContent(77, "WARNING");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(78, "input");
            builder.AddAttribute(79, "type", "search");
            builder.AddAttribute(80, "class", "form-control form-control-sm log-search");
            builder.AddAttribute(81, "placeholder", "Поиск…");
            builder.AddAttribute(82, "value", searchText);
            // Bound to oninput, so the filter is reapplied on every keystroke instead of when the
            // field loses focus.
            builder.AddAttribute(83, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnSearchChanged));
            builder.AddAttribute(84, ScopeId);
            builder.CloseElement();

            builder.OpenElement(85, "button");
            builder.AddAttribute(86, "type", "button");
            builder.AddAttribute(87, "class", "btn btn-sm " + (isAutoRefresh ? "btn-success" : "btn-outline-secondary"));
            builder.AddAttribute(88, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleAutoRefresh));
            builder.AddAttribute(89, "title", "Автообновление");
            builder.AddAttribute(90, ScopeId);
            builder.OpenElement(91, "i");
            builder.AddAttribute(92, "class", "bi " + (isAutoRefresh ? "bi-pause" : "bi-play"));
            builder.AddAttribute(93, ScopeId);
            builder.CloseElement();
            builder.AddContent(94, " ");
            builder.AddContent(95, isAutoRefresh ? "Пауза" : "Авто");
            builder.CloseElement();

            builder.OpenElement(96, "button");
            builder.AddAttribute(97, "type", "button");
            builder.AddAttribute(98, "class", "btn btn-sm btn-outline-primary");
            builder.AddAttribute(99, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RefreshLog));
            builder.AddAttribute(100, "title", "Обновить");
            builder.AddAttribute(101, ScopeId);
            builder.AddMarkupContent(102, $"<i class=\"bi bi-arrow-clockwise\" {ScopeId}></i>");
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(103, "div");
            builder.AddAttribute(104, "class", "card-body p-0");
            builder.AddAttribute(105, ScopeId);
            builder.OpenElement(106, "div");
            builder.AddAttribute(107, "class", "log-container");
            builder.AddAttribute(108, ScopeId);
            // Three states: nothing read yet or an empty file, lines present but none passing the
            // filters, or the filtered lines themselves.
            if (lines.Count == 0)
            {
                builder.OpenElement(109, "div");
                builder.AddAttribute(110, "class", "p-3 log-empty");
                builder.AddAttribute(111, ScopeId);
                builder.AddContent(112, loading ? "Загрузка…" : "Нет данных");
                builder.CloseElement();
            }
            else if (filteredLines.Count == 0)
            {
                builder.AddMarkupContent(113, $"<div class=\"p-3 log-empty\" {ScopeId}>Нет строк, подходящих под фильтр</div>");
            }
            else
            {
                foreach (var line in filteredLines)
                {
                    builder.OpenElement(114, "div");
                    // Color class comes from the line text, independent of the level filter
                    // currently chosen.
                    builder.AddAttribute(115, "class", "log-line " + LevelClass(line.Text));
                    builder.AddAttribute(116, ScopeId);
                    builder.AddContent(117, line.Text);
                    builder.CloseElement();
                }
            }
            builder.CloseElement();

            // hasMore comes from the last ReadBlock result and goes false once a read reports no
            // older data.
            if (hasMore)
            {
                builder.OpenElement(118, "div");
                builder.AddAttribute(119, "class", "p-2 text-center border-top");
                builder.AddAttribute(120, ScopeId);
                builder.OpenElement(121, "button");
                builder.AddAttribute(122, "type", "button");
                builder.AddAttribute(123, "class", "btn btn-sm btn-outline-secondary");
                builder.AddAttribute(124, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadMore));
                // Disabled while a LoadMore call is running, matching the reentry guard inside
                // LoadMore.
                builder.AddAttribute(125, "disabled", loadingMore);
                builder.AddAttribute(126, ScopeId);
                if (loadingMore)
                {
                    builder.AddMarkupContent(127, $"<span class=\"spinner-border spinner-border-sm me-1\" {ScopeId}></span>");
                }
                builder.AddContent(128, "Показать ещё (");
                builder.AddContent(129, PageSize);
                builder.AddContent(130, " строк)");
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Picks logFiles[0], whichever file GetFiles lists first, and reads its tail before the
        /// first render completes.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            LoadLogFiles();

            if (logFiles.Count > 0)
            {
                selectedFile = logFiles[0].Name;
                selectedSize = logFiles[0].Size;
                await LoadTail();
            }
            else
            {
                loading = false;
            }

            // Started even when no file exists, so later ticks still call LoadLogFiles and newly
            // created files appear in the list.
            StartAutoRefresh();
        }

        private void LoadLogFiles()
        {
            logFiles = LogFiles.GetFiles();
        }

        /// <summary>
        /// Clicking the already selected file returns at once and keeps the buffer and offsets.
        /// </summary>
        private async Task SelectLogFile(string fileName)
        {
            if (selectedFile == fileName)
                return;

            selectedFile = fileName;
            // Size falls back to 0 when the name is no longer in the current list.
            selectedSize = logFiles.FirstOrDefault(f => f.Name == fileName)?.Size ?? 0;
            // All offsets and buffers are reset before LoadTail, so no position from the previous
            // file leaks into reads of the new one.
            lines.Clear();
            filteredLines.Clear();
            hasMore = false;
            bufferStartOffset = 0;
            fileLength = 0;
            deltaOffset = 0;
            loading = true;
            await LoadTail();
        }

        /// <summary>
        /// Replaces the buffer with the newest PageSize lines and records the offsets that later
        /// LoadMore and RefreshLog calls resume from.
        /// </summary>
        private async Task LoadTail()
        {
            if (string.IsNullOrEmpty(selectedFile)) return;

            // long.MaxValue goes in the same argument slot where LoadMore passes
            // bufferStartOffset; no offset from an earlier read is used.
            var result = LogFiles.ReadBlock(selectedFile, PageSize, long.MaxValue);

            lines.Clear();
            lines.AddRange(result.Lines);
            bufferStartOffset = result.Offset;
            fileLength = result.FileLength;
            deltaOffset = result.ResumeOffset;
            hasMore = result.HasMore;
            loading = false;

            ApplyFilter();
            // The work above is synchronous; awaiting a completed task only lets the method keep
            // its Task signature.
            await Task.CompletedTask;
        }

        private async Task LoadMore()
        {
            // Guards against a second click while a load runs, against reading past the oldest
            // block, and against running with no file selected.
            if (loadingMore || !hasMore || string.IsNullOrEmpty(selectedFile))
                return;

            loadingMore = true;
            try
            {
                var result = LogFiles.ReadBlock(selectedFile, PageSize, bufferStartOffset);
                lines.AddRange(result.Lines);
                bufferStartOffset = result.Offset;
                hasMore = result.HasMore;
                ApplyFilter();
            }
            finally
            {
                loadingMore = false;
            }

            await Task.CompletedTask;
        }

        /// <summary>
        /// Used both by the refresh button and by the timer, so it reads from deltaOffset forward
        /// rather than reloading the whole tail.
        /// </summary>
        private async Task RefreshLog()
        {
            if (string.IsNullOrEmpty(selectedFile))
                return;

            var result = LogFiles.ReadDelta(selectedFile, deltaOffset);

            // When the service signals Reset, the incremental position is dropped and the view is
            // rebuilt from a fresh tail read.
            if (result.Reset)
            {
                lines.Clear();
                fileLength = 0;
                bufferStartOffset = 0;
                deltaOffset = 0;
                hasMore = false;
                await LoadTail();
                return;
            }

            // Moves the next delta start to the file length reported by this read, even when that
            // read returned no lines.
            deltaOffset = result.FileLength;

            if (result.Lines.Count > 0)
            {
                // New lines go to the front of the buffer; filteredLines is rebuilt only when
                // something arrived.
                lines.InsertRange(0, result.Lines);
                TrimBuffer();
                ApplyFilter();
            }
        }

        /// <summary>
        /// Drops the oldest entries at the end of the buffer. For example, 5030 lines give excess
        /// 30, indices 5000 to 5029 are removed, and 5000 lines remain.
        /// </summary>
        private void TrimBuffer()
        {
            if (lines.Count <= MaxBufferedLines)
                return;

            var excess = lines.Count - MaxBufferedLines;
            lines.RemoveRange(lines.Count - excess, excess);
            // Pointing bufferStartOffset at the last kept line makes the next LoadMore resume from
            // the trimmed edge rather than past the dropped lines.
            if (lines.Count > 0)
                bufferStartOffset = lines[^1].Offset;
        }

        private void StartAutoRefresh()
        {
            // Prevents a second timer when auto-refresh is switched on while one already exists.
            if (refreshTimer != null)
                return;

            // First tick after three seconds, then every three seconds. The callback runs on a
            // thread-pool thread, so the refresh is marshaled through InvokeAsync onto the
            // component's dispatcher before it touches state or calls StateHasChanged.
            refreshTimer = new System.Threading.Timer(async _ =>
            {
                if (disposed || !isAutoRefresh)
                    return;

                // The lambda is async void, so any exception is caught and discarded here instead
                // of escaping the timer callback.
                try
                {
                    await InvokeAsync(async () =>
                    {
                        await RefreshLog();
                        LoadLogFiles();
                        StateHasChanged();
                    });
                }
                catch
                {
                }
            }, null, TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(3));
        }

        private void StopAutoRefresh()
        {
            // Disposing the timer does not wait for a tick already running; the disposed and
            // isAutoRefresh checks in the callback cover that case.
            refreshTimer?.Dispose();
            refreshTimer = null;
        }

        /// <summary>
        /// Turning auto-refresh off disposes the timer rather than leaving it ticking; turning it
        /// on creates a new one.
        /// </summary>
        private void ToggleAutoRefresh()
        {
            isAutoRefresh = !isAutoRefresh;
            if (isAutoRefresh)
                StartAutoRefresh();
            else
                StopAutoRefresh();
        }

        private void SetLevelFilter(string level)
        {
            levelFilter = level;
            ApplyFilter();
        }

        private void OnSearchChanged(ChangeEventArgs e)
        {
            searchText = e.Value?.ToString() ?? "";
            ApplyFilter();
        }

        /// <summary>
        /// The filters combine with AND. For example, levelFilter "WARNING" and search " timeout "
        /// keep only lines containing "[WARNING]" and "timeout", ignoring case.
        /// </summary>
        private void ApplyFilter()
        {
            IEnumerable<LogLine> filtered = lines;

            // The level must appear in brackets, so a word such as ERROR outside brackets does not
            // match.
            if (!string.IsNullOrEmpty(levelFilter))
            {
                filtered = filtered.Where(l => l.Text.Contains($"[{levelFilter}]", StringComparison.OrdinalIgnoreCase));
            }

            if (!string.IsNullOrWhiteSpace(searchText))
            {
                // Whitespace-only input is skipped by the check above; otherwise the search term
                // is trimmed before matching.
                var needle = searchText.Trim();
                filtered = filtered.Where(l => l.Text.Contains(needle, StringComparison.OrdinalIgnoreCase));
            }

            // Materialized so that rendering does not rerun the query over lines.
            filteredLines = filtered.ToList();
        }

        /// <summary>
        /// Checks run in order and the first match wins, so a line holding both "[ERROR]" and
        /// "[INFO]" gets log-error; a line with none of these tags gets no class.
        /// </summary>
        private static string LevelClass(string text)
        {
            if (text.Contains("[ERROR]", StringComparison.OrdinalIgnoreCase)) return "log-error";
            if (text.Contains("[WARNING]", StringComparison.OrdinalIgnoreCase)) return "log-warning";
            if (text.Contains("[INFO]", StringComparison.OrdinalIgnoreCase)) return "log-info";
            if (text.Contains("[DEBUG]", StringComparison.OrdinalIgnoreCase)) return "log-debug";
            return "";
        }

        /// <summary>
        /// The flag is set before the timer is disposed, so a tick that starts during disposal sees
        /// it and returns.
        /// </summary>
        public void Dispose()
        {
            disposed = true;
            StopAutoRefresh();
        }
    }
}
