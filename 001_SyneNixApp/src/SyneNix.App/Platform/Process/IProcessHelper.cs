namespace SyneNix.Platform.Process;

/// <summary>Открывает внешние ресурсы средствами системы.</summary>
public interface IProcessHelper
{
    /// <summary>Открывает http(s)-адрес в браузере по умолчанию. Другие схемы отклоняются
    /// <see cref="InvalidOperationException"/>; отсутствие системного открывателя даёт
    /// <see cref="System.ComponentModel.Win32Exception"/>.</summary>
    Task OpenUrlAsync(Uri url, CancellationToken cancellationToken = default);
}
