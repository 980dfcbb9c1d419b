/*
 * Bundles an access token with a UUID, name and expiry time.
 */
using System.Text.Json;
using DalneTec.Shared;

namespace DalneTec.Minecraft;

/// <summary>
/// Record equality compares all four values.
/// </summary>
public sealed record MinecraftSession(
    string AccessToken,
    string Uuid,
    string Name,
    DateTimeOffset ExpiresAt);
