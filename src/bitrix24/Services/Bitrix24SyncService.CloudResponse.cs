/*
 * Plain data classes for a response carrying a status, an optional token, optional nested
 * authentication data and optional error text; no logic runs here.
 */
using System.Net.Http.Json;
using Newtonsoft.Json;
using PriteNix.bitrix24.Models;

namespace PriteNix.bitrix24.Services;

public partial class Bitrix24SyncService : BackgroundService
{
}

public class BitrixCloudResponse
{
    /// <summary>
    /// Status and the three BitrixAuthData strings start as empty strings, so they are not null
    /// unless something later sets them to null.
    /// </summary>
    public string Status { get; set; } = "";
    public string? Token { get; set; }
    public BitrixAuthData? Bitrix { get; set; }
    public string? Error_Text { get; set; }
}

public class BitrixAuthData
{
    public string AccessToken { get; set; } = "";
    public string RefreshToken { get; set; } = "";
    public string Domain { get; set; } = "";
}
