/*
 * Stores when onboarding was completed, as a timestamp with offset; Defaults leaves it null.
 */
using System.Text.Json.Serialization;

namespace SysaVan.Booth.Models;

public sealed record OnboardingSettings
{
    [JsonPropertyName("completedAt")]
    public DateTimeOffset? CompletedAt { get; init; }

    public static OnboardingSettings Defaults => new();
}
