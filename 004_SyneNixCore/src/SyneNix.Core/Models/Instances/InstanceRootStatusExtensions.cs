/*
 * Answers two questions about an instance root status: whether the launcher may modify that
 * instance, and which localized explanation to show the user. Both are pure switches over the enum
 * with no shared state.
 */
namespace SyneNix.Core.Models.Instances;

using SyneNix.Core.Localization;

public static class InstanceRootStatusExtensions
{
    /// <summary>
    /// Only Owned and LegacyUnmarked permit changes; every other status, Missing included, returns
    /// false.
    /// </summary>
    public static bool AllowsChanges(this InstanceRootStatus status)
        => status is InstanceRootStatus.Owned or InstanceRootStatus.LegacyUnmarked;

    /// <summary>
    /// Returns a localized message only for the five listed blocking statuses; Owned,
    /// LegacyUnmarked and any other value fall to the default arm and yield null, so callers must
    /// handle null.
    /// </summary>
    public static string? Describe(this InstanceRootStatus status)
        => status switch
        {
            InstanceRootStatus.OutsideInstancesFolder
                => Loc.T("Папка этой сборки находится вне каталога сборок. Лаунчер не запускает и не изменяет её, файлы остались на месте. Создайте новую сборку."),
            InstanceRootStatus.UnsafeFolder
                => Loc.T("Папка этой сборки — ссылка или имеет имя, которое Windows может понять иначе. Лаунчер не запускает и не изменяет её, файлы остались на месте. Создайте новую сборку."),
            InstanceRootStatus.SharedWithAnotherInstance
                => Loc.T("Эту папку использует ещё одна сборка из списка. Уберите одну из них из списка (файлы не удаляются) — оставшаяся снова будет запускаться."),
            InstanceRootStatus.OwnedByAnotherInstance
                => Loc.T("Папка этой сборки принадлежит другой сборке. Лаунчер не запускает и не изменяет её, файлы остались на месте."),
            InstanceRootStatus.Missing
                => Loc.T("Экземпляр не найден."),
            _ => null,
        };
}
