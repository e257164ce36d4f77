/*
 * Turns reception service lines into a JObject of named activity blocks. Each non-blank service
 * among the first MaxServices gets a withTitle block, and any services past that limit get one
 * text block with their count. The object then ends with either a bold total line or a "no
 * services" notice. The total sums every service in the list, including blank ones and ones past
 * the limit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace PriteNix.bitrix24.Services;

/// <summary>
/// Рендер списка услуг приёма в блоки активности.
/// Каждая услуга — свой блок withTitle: название услуги в заголовке, детали — текстом.
/// </summary>
public static class ReceptionActivityBlocks
{
    /// <summary>
    /// Максимум блоков услуг; остаток не показывается отдельными блоками,
    /// а выводится одним текстовым блоком с количеством непоказанных услуг.
    /// </summary>
    public const int MaxServices = 18;

    public const string ServicesTitle = "Состав и стоимость";

    public static JObject Build(IReadOnlyList<ReceptionServiceLine> services)
    {
        var blocks = new JObject();
        decimal total = 0;
        foreach (var s in services)
            total += s.Total;

        // Keys run s1, s2 and so on without gaps, because the counter only advances when a block
        // is written; a skipped blank service leaves no hole.
        int i = 1;
        foreach (var s in services.Take(MaxServices))
        {
            // A service with both name and detail blank gets no block, but it still counts in the
            // total and in the list count used for rest.
            if (string.IsNullOrWhiteSpace(s.Name) && string.IsNullOrWhiteSpace(s.Detail))
                continue;
            blocks["s" + i++] = new JObject
            {
                ["type"] = "withTitle",
                ["properties"] = new JObject
                {
                    ["title"] = s.Name, // только Name; сумма — отдельной строкой ниже
                    ["block"] = new JObject
                    {
                        ["type"] = "text",
                        ["properties"] = new JObject
                        {
                            ["value"] = s.Detail,
                            ["multiline"] = true
                        }
                    }
                }
            };
        }

        // Example: 25 services give rest = 25 - 18 = 7, while 10 services give 0 and no rest
        // block. Blank services inside the first 18 are skipped, not replaced from the tail.
        int rest = services.Count - Math.Min(services.Count, MaxServices);
        if (rest > 0)
        {
            blocks["rest"] = new JObject
            {
                ["type"] = "text",
                ["properties"] = new JObject
                {
                    ["value"] = $"и ещё услуг: {rest}. Итого услуг: {services.Count}.",
                    ["multiline"] = true
                }
            };
        }

        // Count is zero for an empty list, or when at most MaxServices services are given and all
        // are blank. Then the notice replaces the total, even if the blank services carry a
        // non-zero sum.
        if (blocks.Count > 0)
        {
            blocks["total"] = new JObject
            {
                ["type"] = "text",
                ["properties"] = new JObject
                {
                    ["value"] = $"{ServicesTitle}: {total:F2} руб.",
                    ["bold"] = true,
                    ["multiline"] = true
                }
            };
        }
        else
        {
            blocks["noservices"] = new JObject
            {
                ["type"] = "text",
                ["properties"] = new JObject
                {
                    ["value"] = "Услуги не указаны",
                    ["multiline"] = true
                }
            };
        }

        return blocks;
    }
}
