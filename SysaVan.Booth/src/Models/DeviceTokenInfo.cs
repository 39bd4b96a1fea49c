/*
 * Immutable record holding a paired device's id, company, name, token and pairing time.
 */
namespace SysaVan.Booth.Models;

public sealed record DeviceTokenInfo(string DeviceId, string CompanyId, string DeviceName, string Token, DateTimeOffset PairedAt);
