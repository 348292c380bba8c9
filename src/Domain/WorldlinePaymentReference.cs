using System;

namespace MelveVo.Plugin.Payments.WorldlinePayment.Domain;

/// <summary>
/// Identifies the Worldline payment or Hosted Checkout behind an order.
/// Stored on the order as a pipe-separated string.
/// </summary>
public class WorldlinePaymentReference
{
    public const string KindHostedCheckout = "hc";

    public const string KindPayment = "pay";

    /// <summary>"hc" for a Hosted Checkout, "pay" for a payment.</summary>
    public string Kind { get; set; }

    /// <summary>The Hosted Checkout id or the payment id.</summary>
    public string Id { get; set; }

    /// <summary>
    /// The <c>RETURNMAC</c> value returned by Worldline.
    /// </summary>
    public string ReturnMac { get; set; }

    /// <summary>
    /// The redirect URL the customer is sent to.
    /// </summary>
    public string RedirectUrl { get; set; }

    public bool IsHostedCheckout => string.Equals(Kind, KindHostedCheckout, StringComparison.OrdinalIgnoreCase);

    public bool IsPayment => string.Equals(Kind, KindPayment, StringComparison.OrdinalIgnoreCase);

    public bool IsEmpty => string.IsNullOrWhiteSpace(Id) || (!IsHostedCheckout && !IsPayment);

    public static WorldlinePaymentReference HostedCheckout(string id, string returnMac = null)
    {
        return new WorldlinePaymentReference
        {
            Kind = KindHostedCheckout,
            Id = id?.Trim(),
            ReturnMac = returnMac
        };
    }

    public static WorldlinePaymentReference Payment(string id, string returnMac = null)
    {
        return new WorldlinePaymentReference
        {
            Kind = KindPayment,
            Id = id?.Trim(),
            ReturnMac = returnMac
        };
    }

    public string Serialize()
    {
        return IsEmpty ? null : $"{Kind}|{Id}|{ReturnMac}|{Uri.EscapeDataString(RedirectUrl ?? "")}";
    }

    public static WorldlinePaymentReference Parse(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var parts = value.Split('|');
        if (parts.Length < 2)
        {
            return null;
        }

        var reference = new WorldlinePaymentReference
        {
            Kind = parts[0].Trim(),
            Id = parts[1].Trim(),
            ReturnMac = parts.Length > 2 && !string.IsNullOrWhiteSpace(parts[2]) ? parts[2].Trim() : null,
            RedirectUrl = parts.Length > 3 && !string.IsNullOrWhiteSpace(parts[3]) ? Uri.UnescapeDataString(parts[3].Trim()) : null
        };

        return reference.IsEmpty ? null : reference;
    }

    public bool Matches(WorldlinePaymentReference other)
    {
        return other != null && !IsEmpty && !other.IsEmpty
            && string.Equals(Kind, other.Kind, StringComparison.OrdinalIgnoreCase)
            && string.Equals(Id, other.Id, StringComparison.OrdinalIgnoreCase);
    }

    public override string ToString() => $"{Kind}:{Id}";
}
