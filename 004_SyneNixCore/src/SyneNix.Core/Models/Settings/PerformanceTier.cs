namespace SyneNix.Core.Models.Settings;

/// <summary>
/// Режимы производительности, которые игрок выбирает вместо ручной
/// конфигурации.
/// </summary>
public enum PerformanceTier
{
    /// <summary>
    /// First member is zero, so default(PerformanceTier) is Low.
    /// </summary>
    Low,
    Medium,
    High,
}
