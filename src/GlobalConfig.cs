namespace PriteNix;

/// <summary>Конфигурация приложения для кода, которому её не передают через DI; задаётся в Program.</summary>
public static class GlobalConfig
{
    public static IConfiguration? configuration;
}
