/*
 * Stores the UI language as one volatile flag that is set through NormalizeLang, which maps null
 * or non-matching codes to the default language, and Pick returns its second argument when the
 * flag is set.
 */
using Resources;

namespace App;

static class Localizer
{
    static volatile bool _en;
    public static string Lang { get => _en ? Messages.Ge() : Messages.GE(); set => _en = NormalizeLang(value) == Messages.Ge(); }

    public static bool En => _en;

    public static string Pick(string fr, string en) => _en ? en : fr;

    public static string NormalizeLang(string? code) => code != null && code.Trim().StartsWith(Messages.Ge() , StringComparison.OrdinalIgnoreCase) ? Messages.Ge() : Messages.GE();
}
