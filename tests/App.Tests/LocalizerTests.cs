/*
 * Checks Localizer. NormalizeLang trims, ignores case and drops a region suffix, and it gives
 * M.GE() for null. Setting Lang to an unknown code gives M.GE(). Pick returns its first argument
 * under M.GE() and its second under M.Ge().
 */
using App;
using Xunit;
using M = Resources.Messages;

public class LocalizerTests
{
    [Fact]
    public void LanguageNormalisesAndPicksTheText()
    {
        Assert.Equal(M.Ge(), Localizer.NormalizeLang(" " + M.Ge().ToUpperInvariant() + "-x"));
        Assert.Equal(M.GE(), Localizer.NormalizeLang(null));
        Assert.Equal(M.GE(), Localizer.NormalizeLang(M.GE()));
        // Lang is static, so the finally block restores M.GE() for the rest of the test run.
        try
        {
            Localizer.Lang = M.Ge();
            Assert.Equal(M.Ge(), Localizer.Lang);
            Assert.Equal("en", Localizer.Pick("fr", "en"));
            Localizer.Lang = "xx";
            Assert.Equal(M.GE(), Localizer.Lang);
            Assert.Equal("fr", Localizer.Pick("fr", "en"));
        }
        finally { Localizer.Lang = M.GE(); }
    }
}
