using System;

namespace ZenviTro.Core;

/// <summary>Billing and release configuration without any secret material.</summary>
public sealed record ReleaseSettings(
    string ProductId,
    string CheckoutUrl,
    string Environment = "live")
{
    /// <summary>
    /// Requires the "sellezo_prod_" prefix plus more characters, an absolute https checkout address,
    /// and exactly "live" or "sandbox"; casing must match.
    /// </summary>
    public bool IsConfigured => ProductId.StartsWith("sellezo_prod_", StringComparison.Ordinal)
        && ProductId.Length > "sellezo_prod_".Length
        && Uri.TryCreate(CheckoutUrl, UriKind.Absolute, out var uri)
        && uri.Scheme == Uri.UriSchemeHttps
        && (Environment == "live" || Environment == "sandbox");

    /// <summary>
    /// The setting ZENVITRO_API_BASE, when set, points at another service. Otherwise any environment
    /// other than "sandbox" uses the live service.
    /// </summary>
    public Uri ApiBase => new(System.Environment.GetEnvironmentVariable("ZENVITRO_API_BASE") is { Length: > 0 } setting
        ? setting
        : Environment == "sandbox"
        ? "https://sandbox-api.dodopayments.com"
        : "https://live.dodopayments.com");
}
