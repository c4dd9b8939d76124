using System.Text.Json;

namespace DriveArchiverGui.Core;

/// <summary>
/// What the program tells the user about creating new archives under the licence state that a
/// <c>license</c> event reports. Archives that already exist are never affected.
/// </summary>
public sealed record LicenceNotice(
    string Title,
    string Text,
    string PurchaseUrl,
    bool OffersInstall,
    bool BlocksNewArchives)
{
    /// <summary>A purchase is offered only when the engine named where to buy.</summary>
    public bool OffersPurchase => PurchaseUrl.Length > 0;

    /// <summary>
    /// Null when there is nothing to say (a valid licence that allows new archives). A null event,
    /// meaning the status could not be read, still gives a notice, so it replaces an earlier one.
    /// </summary>
    public static LicenceNotice? For(LicenseEvent? license)
    {
        if (license is null)
        {
            return new LicenceNotice(
                "Licence status unknown",
                "ArchiveHive could not check its licence. Creating a new archive may be refused until a check succeeds; archives you already have are not affected.",
                "", false, false);
        }

        if (license.Status == "valid" && license.AllowsNewArchive)
        {
            return null;
        }

        var purchaseUrl = license.Raw.ValueKind == JsonValueKind.Object
            && license.Raw.TryGetProperty("purchase_url", out var url)
            && url.ValueKind == JsonValueKind.String
                ? url.GetString() ?? ""
                : "";
        // An install can fix a missing or unusable licence file, not a build without a licence key.
        var offersInstall = license.Status is "missing" or "malformed" or "bad-signature"
            or "wrong-product" or "wrong-major-version";
        var title = license.AllowsNewArchive
            ? "Licence needs attention"
            : "A licence is needed to create new archives";
        var text = license.Status switch
        {
            "missing" => "No licence is installed.",
            "malformed" => "The installed licence file could not be read.",
            "bad-signature" => "The installed licence's signature did not match.",
            "wrong-product" => "The installed licence is for a different product.",
            "wrong-major-version" => "The installed licence is for a different major version.",
            "not-configured" => "This build has no licence key compiled in.",
            _ => $"Licence status: {license.Status}.",
        };
        text += license.AllowsNewArchive
            ? " New archives can still be created."
            : " Checking, repairing, copying and extracting existing archives still work.";
        return new LicenceNotice(title, text, purchaseUrl, offersInstall, !license.AllowsNewArchive);
    }
}
