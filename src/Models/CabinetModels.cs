/*
 * Data shapes for the account cabinet and device list. AccountInfo, PlanInfo and ReferralInfo are
 * bound from snake_case JSON through JsonPropertyName attributes. CabinetData, DevicesData,
 * DeviceInfo and ActionResult carry no attributes: they hold values assembled in code, and
 * CabinetData nests the three JSON-bound types.
 */
using System.Text.Json.Serialization;

namespace CyviFen.Client.Models;

/// <summary>Аккаунт /api/me: срок доступа + статус подписки в провайдере.</summary>
public sealed class AccountInfo
{
    [JsonPropertyName("id")] public long Id { get; set; }
    [JsonPropertyName("email")] public string Email { get; set; }
    [JsonPropertyName("telegram_id")] public long? TelegramId { get; set; }
    [JsonPropertyName("username")] public string? Username { get; set; }
    [JsonPropertyName("is_active")] public bool IsActive { get; set; }
    [JsonPropertyName("is_banned")] public bool IsBanned { get; set; }
    [JsonPropertyName("telegram_linked")] public bool TelegramLinked { get; set; }
    /// <summary>
    /// ExpiresAt and NextChargeAt stay as raw strings and are not parsed into dates here, so any
    /// formatting or comparison is left to the code that reads them.
    /// </summary>
    [JsonPropertyName("expires_at")] public string? ExpiresAt { get; set; }
    [JsonPropertyName("expires_label")] public string? ExpiresLabel { get; set; }
    /// <summary>
    /// Badge defaults to "inactive", so a payload without a badge field still yields a non-null
    /// value.
    /// </summary>
    [JsonPropertyName("badge")] public string Badge { get; set; } = "inactive";
    [JsonPropertyName("sub_active")] public bool SubActive { get; set; }
    [JsonPropertyName("sub_status")] public string? SubStatus { get; set; }
    [JsonPropertyName("subscription_url")] public string? SubscriptionUrl { get; set; }
    [JsonPropertyName("support_url")] public string? SupportUrl { get; set; }
    [JsonPropertyName("next_charge_at")] public string? NextChargeAt { get; set; }
}

/// <summary>
/// A positional record, so System.Text.Json deserializes it through the constructor; the property:
/// target puts each JSON name on the generated property that matches the parameter.
/// </summary>
public sealed record PlanInfo(
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("days")] int Days,
    [property: JsonPropertyName("rub")] int Rub,
    [property: JsonPropertyName("description")] string Description,
    [property: JsonPropertyName("save_payment_method")] bool SavePaymentMethod,
    [property: JsonPropertyName("recurring_rub")] int RecurringRub);

public sealed class ReferralInfo
{
    /// <summary>
    /// Init-only properties are set during deserialization. Promo defaults to an empty string
    /// rather than null.
    /// </summary>
    [JsonPropertyName("promo")] public string Promo { get; init; } = "";
    [JsonPropertyName("bonus_days")] public int BonusDays { get; init; }
    [JsonPropertyName("invited")] public int Invited { get; init; }
    [JsonPropertyName("rewarded")] public int Rewarded { get; init; }
    [JsonPropertyName("card_sum_rub")] public int CardSumRub { get; init; }
}

public sealed class CabinetData
{
    /// <summary>
    /// Account and Plans start as empty instances, so readers need no null check on them; Referral
    /// alone may be null.
    /// </summary>
    public AccountInfo Account { get; init; } = new();
    public List<PlanInfo> Plans { get; init; } = new();
    public bool CardEnabled { get; init; }
    public ReferralInfo? Referral { get; init; }
}

/// <summary>Ответ действия кабинета: ok или код ошибки панели.</summary>
public sealed record ActionResult(bool Ok, string? Error);

/// <summary>
/// Positional record with no JSON names, so it is filled by a constructor call in code.
/// </summary>
public sealed record DeviceInfo(long Id, string Name, string Platform, string PlatformLabel, string Model,
    string OsVersion, bool Online, string LastLabel);

public sealed class DevicesData
{
    public int Limit { get; init; }
    public List<DeviceInfo> Devices { get; init; } = new();
    public string? SubscriptionUrl { get; init; }
    public bool NeedTelegram { get; init; }
}
