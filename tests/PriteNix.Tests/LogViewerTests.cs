/*
 * Writes three marked lines at INFO, WARNING and ERROR into a Logger, registers that logger and a
 * LogFileService in a bUnit container, and renders the LogViewer page against them. Typing the
 * mark into the search box narrows the list to this test's lines, so the checks hold whatever else
 * is in the log; the level buttons and a longer text search are then tried on the same page.
 */
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using PriteNix.Components.Pages;
using PriteNix.Services;

namespace PriteNix.Tests;

public class LogViewerTests
{
    [Fact]
    public void Lines_written_at_each_level_are_listed_newest_first_and_filtered_by_level_and_text()
    {
        // The program's log, where the other tests write too: this test's lines carry a mark.
        var logger = new Logger();
        // The "N" format gives 32 hex digits with no dashes, so the mark is a single search token
        // that no other line is likely to contain.
        string mark = Guid.NewGuid().ToString("N");
        logger.DoLog(mark + " первая строка");
        logger.DoLog(mark + " вторая строка", Logger.Types.WARNING);
        logger.DoLog(mark + " третья строка", Logger.Types.ERROR);

        using var ctx = new BunitContext();
        ctx.Services.AddSingleton(logger);
        ctx.Services.AddSingleton<ILogger<LogFileService>>(NullLogger<LogFileService>.Instance);
        ctx.Services.AddSingleton<LogFileService>();

        var page = ctx.Render<LogViewer>();
        page.Find("input.log-search").Input(mark);
        var lines = page.FindAll(".log-line").Select(e => e.TextContent).ToList();
        Assert.Equal(3, lines.Count);
        // The ERROR line was written last and is expected at index 0, so the page lists lines
        // newest first; the unleveled line shows under [INFO].
        Assert.Contains("[ERROR] " + mark + " третья строка", lines[0]);
        Assert.Contains("[WARNING] " + mark + " вторая строка", lines[1]);
        Assert.Contains("[INFO] " + mark + " первая строка", lines[2]);

        page.FindAll("button").First(b => b.TextContent == "ERROR").Click();
        Assert.Contains("третья строка", Assert.Single(page.FindAll(".log-line")).TextContent);

        page.FindAll("button").First(b => b.TextContent == "Все").Click();
        page.Find("input.log-search").Input(mark + " вторая");
        Assert.Contains("[WARNING] " + mark + " вторая строка", Assert.Single(page.FindAll(".log-line")).TextContent);
    }
}
