using MelveVo.Plugin.Payments.WorldlinePayment.Domain.Api;
using System.Collections.Generic;
using System.Linq;

namespace MelveVo.Plugin.Payments.WorldlinePayment.Domain;

/// <summary>
/// The payment products Worldline currently offers for a payment.
/// </summary>
public class WorldlineProductAvailability
{
    /// <summary>
    /// Whether an answer was received. Distinguishes "nothing bookable right
    /// now" from "we never got as far as asking".
    /// </summary>
    public bool Answered { get; set; }

    public string CurrencyCode { get; set; }

    public string CountryCode { get; set; }

    public IList<WorldlinePaymentProduct> Products { get; set; } = new List<WorldlinePaymentProduct>();

    public bool NothingToPayWith => Answered && !Products.Any();
}
