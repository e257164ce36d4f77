/*
 * Reports whether the selected CRM integration and its SQL database can be reached, as objects
 * holding a connected flag and a text message. Both public methods first ask the AmoCRM settings
 * service which CRM is selected, then branch: the AmoCRM path uses the AmoCRM settings and API
 * services, and the Bitrix24 path uses the Bitrix24 settings service. Most failures become a
 * message instead of an exception, but the settings lookups placed before a try block in
 * GetDBSyncStatusAsync can still throw to the caller.
 */
using Microsoft.Data.SqlClient;
using PriteNix.amocrm.Models;
using PriteNix.amocrm.Services;
using PriteNix.bitrix24.Models;
using PriteNix.bitrix24.Services;
using PriteNix.Models;

namespace PriteNix.Services;

public class SyncStatusService
{
    private readonly AmoCrmSettingsService _amoSettings;
    private readonly Bitrix24SettingsService _bitrixSettings;
    /// <summary>
    /// Used only to pass into the AmoCRM token lookup, so that lookup can call the AmoCRM API.
    /// </summary>
    private readonly AmoCrmApiService _amoApi;
    
    public SyncStatusService(
        AmoCrmSettingsService amoSettings,
        Bitrix24SettingsService bitrixSettings,
        AmoCrmApiService amoApi)
    {
        _amoSettings = amoSettings;
        _bitrixSettings = bitrixSettings;
        _amoApi = amoApi;
    }
    
    /// <summary>
    /// Picks the branch from the selected CRM type, and any exception inside turns into a
    /// disconnected status whose message is the exception text.
    /// </summary>
    public async Task<SyncStatus> GetSyncStatusAsync()
    {
        try
        {
            CrmType crmType = await _amoSettings.GetSelectedCrmTypeAsync();
            
            if (crmType == CrmType.AmoCRM)
            {
                AmoCrmIntegration amoIntegration = await _amoSettings.GetIntegrationAsync();
                
                // The null-conditional lets a missing integration and a blank AccountId both count
                // as not configured.
                if (string.IsNullOrEmpty(amoIntegration?.AccountId))
                {
                    return new SyncStatus { IsConnected = false, Message = "AmoCRM: Не настроена" };
                }
                
                // Пытаемся получить токен без показа ошибок
                string? token = await _amoSettings.GetValidAccessTokenAsync(_amoApi);
                
                // A non-empty token is the only test of an AmoCRM connection, so the flag and the
                // message both depend on that one value.
                return new SyncStatus 
                { 
                    IsConnected = !string.IsNullOrEmpty(token),
                    Message = !string.IsNullOrEmpty(token) ? "AmoCRM: Активна" : "AmoCRM: Ошибка токена"
                };
            }
            else if (crmType == CrmType.Bitrix24)
            {
                Bitrix24Integration? bitrixIntegration = await _bitrixSettings.GetIntegrationAsync();
                
                if (bitrixIntegration == null || string.IsNullOrEmpty(bitrixIntegration.AccessToken))
                {
                    return new SyncStatus { IsConnected = false, Message = "Bitrix24: AccessToken не установлен" };
                }
                
                // Проверяем истечение без показа ошибок
                if (bitrixIntegration.AccessTokenExpiresAt <= DateTime.Now)
                {
                    // Проверяем cloud-токен
                    (bool valid, _) = await _bitrixSettings.ValidateCloudTokenAsync(bitrixIntegration.CloudToken);
                    
                    // Once the access token's expiry time has passed, the integration still counts
                    // as active if the cloud token validates. The second value of the validation
                    // result is discarded.
                    if (!valid)
                    {
                        return new SyncStatus { IsConnected = false, Message = "Bitrix24: Токен истек" };
                    }
                    else
                    {
                        return new SyncStatus { IsConnected = true, Message = "Bitrix24: Активна" };
                    }
                }
                
                // An unexpired access token is reported as active without any remote call.
                return new SyncStatus { IsConnected = true, Message = "Bitrix24: Активна" };
            }
            
            // Reached for any CRM type other than AmoCRM or Bitrix24.
            return new SyncStatus { IsConnected = false, Message = "CRM не выбрана" };
        }
        catch (Exception ex)
        {
            return new SyncStatus { IsConnected = false, Message = $"Ошибка CRM: {ex.Message}" };
        }
    }
    
    public async Task<DBSyncStatus> GetDBSyncStatusAsync()
    {
        // Each branch fills this object in. If neither branch runs, it is returned with
        // IsConnected false and an empty Message.
        DBSyncStatus syncStatus = new DBSyncStatus();
        
        CrmType crmType = await _amoSettings.GetSelectedCrmTypeAsync();
        
        if (crmType == CrmType.AmoCRM)
        {
            try
            {
                string? connectionString = await _amoSettings.GetSqlConnectionStringAsync();
                if (string.IsNullOrWhiteSpace(connectionString))
                {
                    return new DBSyncStatus()
                    {
                        IsConnected = false,
                        Message = "SQL: Строка пуста (проверьте настройки)"
                    };
                }
                
                using SqlConnection connection = new SqlConnection(connectionString);
                
                // Проверочное подключение с тайм-аутом 5 секунд
                SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(connectionString);
                // Caps the wait in OpenAsync at 5 seconds. The builder parses the stored string,
                // so a malformed string throws while it is parsed and is caught by the outer
                // catch.
                builder.ConnectTimeout = 5;
                
                using SqlConnection quickConn = new SqlConnection(builder.ConnectionString);
                    
                try
                {
                    // Only opens the connection and runs no query. The connection is disposed at
                    // the end of the try scope.
                    await quickConn.OpenAsync();
                    syncStatus.IsConnected = true;
                    syncStatus.Message = "IDENT: Соединение установлено";
                }
                catch (Exception connEx)
                {
                    syncStatus.IsConnected = false;
                    syncStatus.Message = $"IDENT: {connEx.Message}";
                }
            }
            catch (Exception ex)
            {
                syncStatus.IsConnected = false;
                syncStatus.Message = $"IDENT: {ex.Message}";
            }
        }
        else if (crmType == CrmType.Bitrix24)
        {
            // This path uses the stored string unchanged, so the connect timeout is whatever the
            // string sets or the driver default.
            string? sqlServer = await _bitrixSettings.GetSqlConnectionStringAsync();

            if(string.IsNullOrWhiteSpace(sqlServer))
            {
                return new DBSyncStatus()
                {
                    IsConnected = false,
                    Message = "SQL: Строка пуста (проверьте настройки)"
                };
            }

            try
            {
                using SqlConnection quickConn = new SqlConnection(sqlServer);
                using (var connection = new SqlConnection(sqlServer))
                {
                    await connection.OpenAsync();
                    syncStatus.IsConnected = true;
                    syncStatus.Message = "IDENT: Соединение установлено";
                }
            }
            catch (SqlException sex)
            {
                syncStatus.IsConnected = false;
                // A SqlException adds the server's error number to the message. Other exceptions
                // fall through to the general catch below.
                syncStatus.Message = $"Ошибка №{sex.Number}: {sex.Message}";
            }
            catch(Exception ex)
            {
                syncStatus.IsConnected = false;
                syncStatus.Message = $"IDENT: {ex.Message}";
            }
        }


        return syncStatus;
    }
}

/// <summary>
/// Result of the database check. Message starts as an empty string, not null.
/// </summary>
public class DBSyncStatus
{
    public bool IsConnected { get; set; }

    public string Message { get; set; } = "";
}

/// <summary>
/// Result of the CRM check, with the same shape as DBSyncStatus.
/// </summary>
public class SyncStatus
{
    public bool IsConnected { get; set; }

    public string Message { get; set; } = "";
}
