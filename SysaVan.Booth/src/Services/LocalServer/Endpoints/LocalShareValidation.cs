/*
 * Checks the local media keys of a share request and returns the first problem found as an error
 * message, or null when every key passes. The list must hold between 1 and 50 keys. Each key must
 * be non-empty and match either the original or the variant key pattern.
 */
using SysaVan.Booth.Services.LocalMediaKey;
using SysaVan.Booth.Services.Variants;

namespace SysaVan.Booth.Services.LocalServer.Endpoints;

internal static class LocalShareValidation
{
    private const int MaxKeysPerShareRequest = 50;

    public static string? ValidateKeys(IReadOnlyList<string>? keys)
    {
        if (keys is null || keys.Count == 0)
        {
            return "Missing localMediaKeys";
        }

        // The limit is inclusive: 50 keys pass and 51 are rejected.
        if (keys.Count > MaxKeysPerShareRequest)
        {
            return "Too many localMediaKeys";
        }

        foreach (var key in keys)
        {
            if (string.IsNullOrEmpty(key))
            {
                return "Malformed localMediaKey";
            }

            var isOriginal = LocalMediaKeyConstants.Pattern.IsMatch(key);
            var isVariant = VariantLocalMediaKeyConstants.Pattern.IsMatch(key);
            // A key fails only if it matches neither pattern.
            if (!isOriginal && !isVariant)
            {
                return "Malformed localMediaKey";
            }
        }

        return null;
    }
}
