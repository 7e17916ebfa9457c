using System.IO.Compression;

namespace SyneNix.Core.Services.Instances;

/// <summary>
/// Информация об одном бэкапе конфигурационных файлов инстанса.
/// </summary>
public sealed record InstanceBackup(
    string Path,
    DateTimeOffset CreatedAtUtc,
    string Reason,
    long SizeBytes);
