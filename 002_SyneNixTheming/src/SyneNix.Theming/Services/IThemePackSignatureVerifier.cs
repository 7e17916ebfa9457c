/*
 * Asynchronously checks a theme pack's signature, answering a plain true or false.
 */
using SyneNix.Theming.Models;

namespace SyneNix.Theming.Services;

public interface IThemePackSignatureVerifier
{
    Task<bool> VerifyAsync(
        ThemePack themePack,
        CancellationToken cancellationToken);
}
