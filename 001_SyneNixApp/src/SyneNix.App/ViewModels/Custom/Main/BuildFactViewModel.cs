namespace SyneNix.App.ViewModels.Custom.Main;

/// <summary>Один факт карточки «подпись — значение»: на страницах сборки, сервера, мода, набора и друга.</summary>
public sealed record BuildFactViewModel(string Label, string Value);
