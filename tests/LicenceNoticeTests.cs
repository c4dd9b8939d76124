/*
 * Checks LicenceNotice.For across licence statuses. A valid licence needs no notice, so For
 * returns null. Other statuses give a notice whose install, purchase and blocking flags follow the
 * status and allows_new_archive. A null event still gives a notice with a title.
 */
using DriveArchiverGui.Core;
using Xunit;

namespace DriveArchiverGui.Tests;

public class LicenceNoticeTests
{
    /// <summary>
    /// Parse is used instead of TryParse, and the cast fails the test unless a LicenseEvent comes
    /// back.
    /// </summary>
    private static LicenseEvent License(string json) => Assert.IsType<LicenseEvent>(CliEvent.Parse(json));

    [Fact]
    public void For_CoversEachStatusBranch()
    {
        Assert.Null(LicenceNotice.For(License("""{"e":"license","status":"valid","allows_new_archive":true}""")));

        var missing = LicenceNotice.For(License("""{"e":"license","status":"missing","allows_new_archive":false}"""))!;
        Assert.True(missing.BlocksNewArchives);
        Assert.True(missing.OffersInstall);
        Assert.False(missing.OffersPurchase);
        // Without a purchase_url, PurchaseUrl is an empty string and no purchase is offered.
        Assert.Equal("", missing.PurchaseUrl);

        // "not-configured" with a purchase URL offers purchase instead of install.
        var notConfigured = LicenceNotice.For(License("""{"e":"license","status":"not-configured","allows_new_archive":false,"purchase_url":"https://example.invalid/buy"}"""))!;
        Assert.False(notConfigured.OffersInstall);
        Assert.True(notConfigured.OffersPurchase);

        // Blocking follows allows_new_archive rather than the status: a malformed licence that
        // still allows new archives blocks nothing, yet install is still offered.
        var allowed = LicenceNotice.For(License("""{"e":"license","status":"malformed","allows_new_archive":true}"""))!;
        Assert.False(allowed.BlocksNewArchives);
        Assert.True(allowed.OffersInstall);

        var unknown = LicenceNotice.For(null)!;
        Assert.False(unknown.BlocksNewArchives || unknown.OffersInstall);
        Assert.NotEqual("", unknown.Title);
    }
}
