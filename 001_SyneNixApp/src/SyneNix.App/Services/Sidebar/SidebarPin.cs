namespace SyneNix.App.Services.Sidebar;

/// <summary>
/// Объект главной страницы, закрепленный пользователем в левом меню.
/// </summary>
public sealed record SidebarPin(SidebarPinKind Kind, string TargetId, string Title);
