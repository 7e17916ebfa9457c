using SyneNix.Infrastructure.Services.Minecraft.Launching;

namespace SyneNix.App.ViewModels.Custom.Main;

/// <summary>Одна строка проверки сборки: что проверено, как прошло и что с этим делать.</summary>
public sealed class BuildCheckViewModel(BuildCheck check)
{
    public BuildCheck Check { get; } = check;

    public string Title => Check.Title;

    public string Message => Check.Message;

    public DiagnosticLevel Level => Check.Level;

    /// <summary>
    /// The three flags let the view pick a style per level. Any other level leaves all three false.
    /// </summary>
    public bool IsOk => Level == DiagnosticLevel.Ok;

    public bool IsWarning => Level == DiagnosticLevel.Warning;

    public bool IsProblem => Level == DiagnosticLevel.Problem;
}
