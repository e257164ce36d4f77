/*
 * Shows a paged list of sync conflict records read from a store, filtered by status, and lets the
 * user retry sending a record's entity to Bitrix24 or mark the record resolved. Every action first
 * changes the filter, page or page size and then calls LoadAsync, which re-counts, clamps the page
 * and fetches one page. Failures are shown as a notice instead of being thrown, and busyId allows
 * only one retry at a time.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using PriteNix.bitrix24.Services;

namespace PriteNix.Components.Pages;

[Authorize]
[Route("/conflicts")]
public partial class SyncConflicts : ComponentBase
{
    [Inject] private Bitrix24SyncService SyncService { get; set; } = default!;
    [Inject] private SyncConflictStore Store { get; set; } = default!;

    private List<SyncConflictRecord> items = new();
    private int total;
    private string statusFilter = "open";
    private int page = 1;
    private int pageSize = 20;
    private bool loading;
    private string? notice;
    private bool noticeIsError;
    private int? busyId;

    /// <summary>
    /// Ceiling division with a floor of 1, so an empty list still has one page: total 41 with
    /// pageSize 20 gives (41+19)/20 = 3.
    /// </summary>
    private int totalPages => Math.Max(1, (total + pageSize - 1) / pageSize);

    protected override async Task OnInitializedAsync() => await LoadAsync();

    private async Task LoadAsync()
    {
        loading = true;
        try
        {
            // An empty filter is passed to the store as null.
            var status = string.IsNullOrEmpty(statusFilter) ? null : statusFilter;
            total = await Store.CountAsync(status);
            // The clamp runs after the fresh count because resolving rows can shrink the list
            // below the current page; page 3 at size 20 then skips 40 rows.
            if (page > totalPages) page = totalPages;
            if (page < 1) page = 1;
            items = await Store.GetPageAsync(status, pageSize, (page - 1) * pageSize);
        }
        catch (Exception ex)
        {
            SetNotice($"Не удалось прочитать очередь конфликтов: {ex.Message}", isError: true);
        }
        finally
        {
            loading = false;
        }
    }

    private async Task SetFilter(string filter)
    {
        statusFilter = filter;
        page = 1;
        await LoadAsync();
    }

    private async Task PrevPage()
    {
        if (page <= 1) return;
        page--;
        await LoadAsync();
    }

    private async Task NextPage()
    {
        if (page >= totalPages) return;
        page++;
        await LoadAsync();
    }

    /// <summary>
    /// No range check is needed here because LoadAsync clamps the target.
    /// </summary>
    private async Task GoTo(int target)
    {
        page = target;
        await LoadAsync();
    }

    private async Task ChangePageSize(ChangeEventArgs e)
    {
        // Sizes that are not numbers, or are zero or negative, are ignored and nothing reloads.
        if (int.TryParse(e.Value?.ToString(), out var size) && size > 0)
        {
            pageSize = size;
            page = 1;
            await LoadAsync();
        }
    }

    /// <summary>
    /// Yields a window of up to seven page numbers near the current page, shifted back at the end:
    /// page 10 of 12 gives start 7 and end 12, then start 6, so 6..12.
    /// </summary>
    private IEnumerable<int> PageNumbers()
    {
        var start = Math.Max(1, page - 3);
        var end = Math.Min(totalPages, start + 6);
        start = Math.Max(1, end - 6);
        for (var p = start; p <= end; p++)
            yield return p;
    }

    private async Task RetryAsync(SyncConflictRecord row)
    {
        if (busyId != null) return;
        busyId = row.Id;
        // Forces a re-render before the await so the row shows as busy while the retry runs.
        StateHasChanged();
        try
        {
            var result = row.IsContact
                ? await SyncService.RetryContactAsync(row.EntityId)
                : await SyncService.RetryReceptionAsync(row.EntityId);
            // A null result means the send succeeded; any other string is shown as an error.
            SetNotice(result == null
                ? $"{EntityLabel(row)} {row.EntityId}: отправлено в Bitrix24 успешно"
                : $"{EntityLabel(row)} {row.EntityId}: {result}", isError: result != null);
            await LoadAsync();
        }
        catch (Exception ex)
        {
            SetNotice($"Повторная отправка не удалась: {ex.Message}", isError: true);
        }
        finally
        {
            busyId = null;
        }
    }

    private async Task MarkResolvedAsync(SyncConflictRecord row)
    {
        try
        {
            await Store.ResolveAsync(row.Id);
            await LoadAsync();
        }
        catch (Exception ex)
        {
            SetNotice($"Не удалось обновить строку: {ex.Message}", isError: true);
        }
    }

    private static string EntityLabel(SyncConflictRecord row) => row.IsContact ? "Контакт пациента" : "Приём";

    private void SetNotice(string text, bool isError)
    {
        notice = text;
        noticeIsError = isError;
    }
}
