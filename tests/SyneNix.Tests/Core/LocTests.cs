/*
 * Checks that Loc translates Russian source text to English and falls back to the source text, and
 * how a saved language choice resolves to a shipped culture.
 */
using System.Globalization;
using SyneNix.Core.Localization;

namespace SyneNix.Tests.Core;

// Switching the interface language is process-wide: this runs alone, after the parallel tests.
[Collection(nameof(LocTests))]
[CollectionDefinition(nameof(LocTests), DisableParallelization = true)]
public sealed class LocTests
{
    [Fact]
    public void EnglishTranslatesKnownTextAndFallsBackToTheRussianSource()
    {
        try
        {
            Loc.Use(Loc.English);

            Assert.Equal("Instance not found.", Loc.T("Экземпляр не найден."));
            // Text with no translation comes back unchanged.
            Assert.Equal("Строка, которой нет в переводе", Loc.T("Строка, которой нет в переводе"));
            // F translates the format before filling in the argument, and the English form uses
            // straight quotes.
            Assert.Equal("Instance \"Vanilla\" created.", Loc.F("Сборка «{0}» создана.", "Vanilla"));

            Loc.Use(Loc.Russian);
            Assert.Equal("Экземпляр не найден.", Loc.T("Экземпляр не найден."));
        }
        finally
        {
            Loc.Use(Loc.Russian);
        }
    }

    /// <summary>
    /// With system, the UI culture decides: ru gives Russian and de gives English. An explicit
    /// choice ignores the UI culture, so en-GB gives English and uk-UA gives Russian.
    /// </summary>
    [Theory]
    [InlineData("system", "ru", Loc.Russian)]
    [InlineData("system", "de", Loc.English)]
    [InlineData("en-GB", "ru", Loc.English)]
    [InlineData("uk-UA", "de", Loc.Russian)]
    public void ResolvesTheSavedChoiceToAShippedCulture(string choice, string uiCulture, string expected) =>
        Assert.Equal(expected, Loc.Resolve(choice, CultureInfo.GetCultureInfo(uiCulture)));
}
