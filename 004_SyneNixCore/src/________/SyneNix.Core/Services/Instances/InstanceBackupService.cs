using System.IO.Compression;
using SyneNix.Core.Logging;
using SyneNix.Core.Services.FileSystem;

namespace SyneNix.Core.Services.Instances;

/// <summary>
/// Информация об одном бэкапе конфигурационных файлов инстанса.
/// </summary>
public sealed record InstanceBackup(
    string Path,
    DateTimeOffset CreatedAtUtc,
    string Reason,
    long SizeBytes);
