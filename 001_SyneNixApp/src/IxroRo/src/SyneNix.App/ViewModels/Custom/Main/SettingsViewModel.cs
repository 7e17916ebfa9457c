using Avalonia;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SyneNix.App.Services.Dialogs;
using SyneNix.App.Services.PageHeader;
using SyneNix.App.ViewModels.Components.Settings;
using SyneNix.Core.Localization;
using SyneNix.Core.Models.Settings;
using SyneNix.Core.Services.Diagnostics;
using SyneNix.Core.Services.Instances;
using SyneNix.Core.Services.Servers;
using SyneNix.Core.Services.Settings;
using SyneNix.Presentation.Mvvm;
using System.Text.Json;

namespace SyneNix.App.ViewModels.Custom.Main;

public sealed record SettingDescriptor(string Property, SettingsCategory Category, SettingPresentation Presentation, SettingEffect Effect, string Label);

public sealed record SettingValueRow(string Label, string Value);
