using SyneNix.Core.Localization;

namespace SyneNix.App.ViewModels.Custom.Main;

/// <summary>
/// Доменная модель элемента в избранном лаунчера.
/// </summary>
/// <param name="Id">ID объекта на бекенде.</param>
/// <param name="Name">Название объекта на бекенде.</param>
/// <param name="PlayersText">Текст с информацией о том, сколько игроков уже в игре на этом сервере.</param>
/// <param name="IsOnline">Флаг на то, доступен ли сервер для подключения.</param>
public sealed record FavoriteServerItem(
    string Id,
    string Name,
    string PlayersText,
    bool IsOnline)
{
    /// <summary>
    /// Свойство возвращает локализованную строку для использования  
    /// в программе названия кнопки для подключения к серверу.
    /// </summary>
    public string PlayName =>
        Loc.F("Играть на сервере {0}", Name);
}
