/*
 * Declares the settings enums: the category a setting belongs to, when a change to it takes
 * effect, and how the setting is presented.
 */
namespace SyneNix.App.ViewModels.Custom.Main;

public enum SettingsCategory
{
    General,
    Appearance,
    Account,
    GameJava,
    DownloadsStorage,
    Performance,
    Updates,
    PrivacyDiagnostics,
    Advanced
}

public enum SettingEffect
{
    None,
    Immediate,
    NextGameLaunch,
    NextOperation,
    AfterSignIn,
    AfterRestart
}

public enum SettingPresentation
{
    Editable,
    Secret,
    ReadOnly,
    Internal
}
