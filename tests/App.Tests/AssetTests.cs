/*
 * Checks that the embedded encrypted archive opens and serves index.html whether it is asked for
 * with a leading slash, with a backslash or through a directory listing, while a missing file
 * reports no existence and no asset info.
 */
using App;
using Xunit;

public class AssetTests
{
    [Fact]
    public void TheEmbeddedEncryptedZipOpensAndServesTheStartPage()
    {
        var provider = EncryptedZipProvider.Open();
        Assert.True(provider.GetFileInfo("/index.html").Exists);
        Assert.Contains(provider.GetDirectoryContents(""), f => f.Name == "index.html");
        Assert.False(provider.GetFileInfo("missing.html").Exists);

        Assert.Contains("<html", AssetFiles.ReadText("\\index.html"));
        Assert.Null(AssetFiles.GetAssetInfo("missing.html"));
    }
}
