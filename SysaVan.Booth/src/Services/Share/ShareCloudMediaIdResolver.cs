/*
 * Maps a local media key to its cloud media ID for sharing: the upload queue's record wins,
 * otherwise keys matching the variant key pattern are looked up in the variant repository, and
 * anything else yields null.
 */
using SysaVan.Booth.Services.Storage;
using SysaVan.Booth.Services.Variants;

namespace SysaVan.Booth.Services.Share;

internal static class ShareCloudMediaIdResolver
{
    public static string? Resolve(IUploadQueueRepository uploadRepo, IVariantMediaRepository variantRepo, string eventId, string localMediaKey)
    {
        var cloudId = uploadRepo.FindCloudMediaIdForKey(eventId, localMediaKey);

        if (cloudId is not null)
        {
            return cloudId;
        }

        if (VariantLocalMediaKeyConstants.Pattern.IsMatch(localMediaKey))
        {
            return variantRepo.TryGetByKey(eventId, localMediaKey)?.MediaId;
        }

        return null;
    }
}
