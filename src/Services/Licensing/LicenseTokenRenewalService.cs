namespace PriteNix.Services.Licensing;

using PriteNix.amocrm.Services;

/// <summary>
/// Фоновая служба для периодического обновления (продления) 
/// лицензионного токена доступа.
/// </summary>
public class LicenseTokenRenewalService : IHostedService, IDisposable
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly Logger _logger;
    private Timer _timer;
    private const int RenewalIntervalMinutes = 30;
    
    /// <summary>
    /// Создаёт службу обновления токена (вызывается DI).
    /// </summary>
    /// <param name="scopeFactory">Фабрика областей видимости служб, используемая для получения TokenService.</param>
    /// <param name="logger">Сервис логирования (Logger).</param>
    public LicenseTokenRenewalService(IServiceScopeFactory scopeFactory, Logger logger)
    {
        _scopeFactory = scopeFactory;
        _logger       = logger;
    }

    /// <summary>
    /// Вызывается при запуске основной службы. Настраивает и запускает 
    /// периодический таймер для фонового обновления токена.
    /// </summary>
    /// <param name="cancellationToken">Токен отмены для запуска.</param>
    /// <returns><see cref="Task.CompletedTask"/>, быстро возвращает.</returns>
    public Task StartAsync(CancellationToken cancellationToken)
    {
        _logger.DoLog($"License Token Renewal Service запущен. Интервал: {RenewalIntervalMinutes} минут.", Logger.Types.INFO);
        
        // Время: начать через 5 минут, повторять каждые RenewalIntervalMinutes
        _timer = new Timer(
            DoWork, 
            null, 
            TimeSpan.FromMinutes(5),
            TimeSpan.FromMinutes(RenewalIntervalMinutes));
        
        return Task.CompletedTask;
    }

    /// <summary>
    /// Рабочий метод, вызываемый по таймеру. Создает область видимости DI, 
    /// получает ключ лицензии и пытается обновить токен, вызывая TokenService.
    /// </summary>
    /// <param name="state">Состояние таймера (null для этого метода).</param>
    private async void DoWork(object state)
    {
        // A new scope is created for each tick so that TokenService and AmoCrmSettingsService are
        // resolved from it. The scope stays alive until this method finishes, including after the
        // await.
        using var scope = _scopeFactory.CreateScope();

        try
        {
            var tokenService    = scope.ServiceProvider.GetRequiredService<TokenService>();
            var amoSettings     = scope.ServiceProvider.GetRequiredService<AmoCrmSettingsService>();

            string licenseToken = amoSettings.GetKey();

            // An empty key skips renewal and leaves whatever token state TokenService already
            // holds.
            if (!string.IsNullOrEmpty(licenseToken))
            {
                _logger.DoLog("Попытка фонового обновления лицензионного токена.", Logger.Types.INFO);
                await tokenService.RenewTokenAsync(licenseToken);
                
                // RenewTokenAsync reports nothing and swallows its own errors, so the outcome is
                // judged by the token state afterwards.
                if (tokenService.IsHardExpired())
                {
                    _logger.DoLog("Не удалось получить действительный лицензионный токен. Ключ недействителен или API недоступен.", Logger.Types.INFO);
                }
                else
                {
                    _logger.DoLog("Фоновое обновление токена успешно завершено.", Logger.Types.INFO);
                }
            }
            else
            {
                _logger.DoLog("Фоновое обновление токена: Ключ лицензии отсутствует в настройках.", Logger.Types.INFO);
            }
        }
        catch (Exception ex)
        {
            _logger.DoLog($"Критическая ошибка в рабочем цикле. Детали: {ex.Message}", Logger.Types.ERROR);
        }
    }

    /// <summary>
    /// Вызывается при остановке основной службы. Останавливает таймер и фоновое обновление.
    /// </summary>
    /// <param name="cancellationToken">Токен отмены для остановки.</param>
    /// <returns><see cref="Task.CompletedTask"/>, быстро возвращает.</returns>
    public Task StopAsync(CancellationToken cancellationToken)
    {
        _logger.DoLog("License Token Renewal Service остановлен.", Logger.Types.INFO);
        // This only stops future ticks; a tick already running finishes on its own. The timer
        // itself is released in Dispose.
        _timer?.Change(Timeout.Infinite, 0);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Освобождает ресурсы, удерживаемые фоновой службой.
    /// </summary>
    public void Dispose()
    {
        _timer?.Dispose();
    }
}
