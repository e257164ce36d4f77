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
        string dir = Path.Combine(Path.GetTempPath(), "pritenix-logs-" + Guid.NewGuid().ToString("N"));
        var logger = new Logger(dir);
        logger.DoLog("первая строка");
        logger.DoLog("вторая строка", Logger.Types.WARNING);
        logger.DoLog("третья строка", Logger.Types.ERROR);

        using var ctx = new BunitContext();
        ctx.Services.AddSingleton(logger);
        ctx.Services.AddSingleton<ILogger<LogFileService>>(NullLogger<LogFileService>.Instance);
        ctx.Services.AddSingleton<LogFileService>();

        var page = ctx.Render<LogViewer>();
        var lines = page.FindAll(".log-line").Select(e => e.TextContent).ToList();
        Assert.Equal(3, lines.Count);
        Assert.Contains("[ERROR] третья строка", lines[0]);
        Assert.Contains("[WARNING] вторая строка", lines[1]);
        Assert.Contains("[INFO] первая строка", lines[2]);

        page.FindAll("button").First(b => b.TextContent == "ERROR").Click();
        Assert.Contains("третья строка", Assert.Single(page.FindAll(".log-line")).TextContent);

        page.FindAll("button").First(b => b.TextContent == "Все").Click();
        page.Find("input.log-search").Input("вторая");
        Assert.Contains("[WARNING] вторая строка", Assert.Single(page.FindAll(".log-line")).TextContent);

        Directory.Delete(dir, true);
    }
}
