/*
 * Wraps the outcome of an appearance operation: Ok carries the appearance and no error, while Fail
 * carries a code and message but no appearance.
 */
using SyneNix.Core.Models.Appearance;

namespace SyneNix.Core.Services.Appearance;

public sealed record AppearanceResult(
    bool Success,
    PlayerAppearance? Appearance,
    string? ErrorCode,
    string? ErrorMessage)
{
    public static AppearanceResult Ok(PlayerAppearance appearance) => new(true, appearance, null, null);
    public static AppearanceResult Fail(string code, string message) => new(false, null, code, message);
}
