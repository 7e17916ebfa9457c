using System.Collections.Generic;

namespace SyneNix.App.Core.Paging;

/// <summary>
/// Страница данных с непрозрачным курсором продолжения.
/// </summary>
/// <typeparam name="T">Тип элементов на странице.</typeparam>
/// <param name="Items">Элементы текущей страницы.</param>
/// <param name="NextCursor">
/// Курсор следующей страницы или <see langword="null" />, если страницы больше нет.
/// </param>
public sealed record CursorPage<T>(IReadOnlyList<T> Items, string? NextCursor);
