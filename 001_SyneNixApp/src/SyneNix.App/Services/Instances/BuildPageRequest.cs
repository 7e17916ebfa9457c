namespace SyneNix.App.Services.Instances;

/// <summary>
/// One-shot request for the «Сборка» page: which instance to open and which section
/// (tab) to show first — used by the «Играть» page's missing-component popup to
/// deep-link the right place.
/// </summary>
public sealed class BuildPageRequest
{
    public const string Route = "build";

    /// <summary>
    /// Null until Set is first called.
    /// </summary>
    public Guid? InstanceId { get; private set; }

    public void Set(Guid instanceId, string section)
    {
        InstanceId = instanceId;
        // A blank or whitespace section falls back to "overview", so Section is never empty. Other
        // values are not checked against the known keys.
        Section = string.IsNullOrWhiteSpace(section) ? "overview" : section;
    }

    /// <summary>Section key: overview | engine | handlers | mods.</summary>
    public string Section { get; private set; } = "overview";
}
