/*
 * Checks GraphicsMode's static helpers. Mode names are matched after trimming and without regard
 * to case, and null or unknown names fall back to M.EO(). Each mode, including an unknown one,
 * maps to its browser argument string.
 */
using App;
using Xunit;
using M = Resources.Messages;

public class GraphicsModeTests
{
    [Fact]
    public void ModesNormaliseAndMapToBrowserArguments()
    {
        Assert.Equal(M.ek(), GraphicsMode.NormalizeMode(" " + M.ek().ToUpperInvariant() + " "));
        Assert.Equal(M.eL(), GraphicsMode.NormalizeMode(M.eL()));
        Assert.Equal(M.EO(), GraphicsMode.NormalizeMode(null!));
        Assert.Equal(M.EO(), GraphicsMode.NormalizeMode("unknown"));

        Assert.Equal(M.el(), GraphicsMode.GetBrowserArguments(M.ek()));
        Assert.Equal(M.eM(), GraphicsMode.GetBrowserArguments(M.eL()));
        Assert.Equal(M.em(), GraphicsMode.GetBrowserArguments("unknown"));
    }

    [Fact]
    public void TheModeFlagTakesTheFirstValueAndIgnoresATrailingFlag()
    {
        // Trace: the flag is matched regardless of case and only its first occurrence counts, so
        // M.eL() wins over M.ek(). A flag with nothing after it, or no arguments, gives null.
        Assert.Equal(M.eL(), GraphicsMode.ParseModeArgument(["x", M.eN().ToUpperInvariant(), M.eL(), M.eN(), M.ek()]));
        Assert.Null(GraphicsMode.ParseModeArgument(["x", M.eN()]));
        Assert.Null(GraphicsMode.ParseModeArgument([]));
    }
}
