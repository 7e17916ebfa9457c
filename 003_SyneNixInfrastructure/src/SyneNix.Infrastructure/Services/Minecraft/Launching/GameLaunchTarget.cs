using System;
using System.Collections.Generic;
using SyneNix.Core.Models.Mods;

namespace SyneNix.Infrastructure.Services.Minecraft.Launching
{
    /// <summary>
    ///     Target payload describing the instance to launch.
    /// </summary>
    public sealed record GameLaunchTarget(
        Guid InstanceId,
        string Name,
        string MinecraftVersion,
        string Loader,
        string LoaderVersion,
        string InstanceDirectory,
        IReadOnlyList<(string Key, string Kind, string FileName)> RequiredContent,
        string ServerAddress = null,
        string FtServerKey = null,
        IReadOnlyList<ModGroupEntry> ModEntries = null,
        SyneNix.Core.Services.Launching.SafeLaunchOptions SafeMode = null,
        IReadOnlyDictionary<string, string> ContentVersions = null);
}
