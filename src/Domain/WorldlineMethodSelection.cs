using System;

namespace MelveVo.Plugin.Payments.WorldlinePayment.Domain;

/// <summary>
/// What the customer chose at checkout: the payment method, the hosted tokenization id and browser data.
/// </summary>
public class WorldlineMethodSelection
{
    /// <summary><see cref="WorldlineDefaults.CardsMethodId"/> for the hosted tokenization widget, otherwise a Worldline product id as a string.</summary>
    public string Method { get; set; }

    public string HostedTokenizationId { get; set; }

    public string BrowserData { get; set; }

    public bool HasMethod => !string.IsNullOrWhiteSpace(Method);

    public bool IsCards => HasMethod && Method.Trim().Equals(WorldlineDefaults.CardsMethodId, StringComparison.OrdinalIgnoreCase);

    public bool HasCardToken => IsCards && !string.IsNullOrWhiteSpace(HostedTokenizationId);

    /// <summary>The redirect-product id for the non-cards case, or null if <see cref="Method"/> is not a positive numeric id.</summary>
    public int? ProductId => HasMethod && !IsCards && int.TryParse(Method.Trim(), out var id) && id > 0 ? id : null;

    public bool IsEmpty => !HasMethod && (string.IsNullOrWhiteSpace(HostedTokenizationId));
}
