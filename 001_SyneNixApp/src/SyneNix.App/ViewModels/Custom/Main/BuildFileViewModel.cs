namespace SyneNix.App.ViewModels.Custom.Main;

/// <summary>Файл мода или мир из папки сборки: имя и строка подробностей под ним.</summary>
public sealed record BuildFileViewModel(string Name, string Description);
