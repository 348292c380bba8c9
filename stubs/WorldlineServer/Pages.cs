// Stands in for Worldline's payment API: the browser pages (hosted checkout, card entry for the tokenizer iframe) and product logos.
using System.Globalization;
using System.Net;
using System.Text;

namespace WorldlineServer;

/// <summary>
/// Builds the browser-side HTML answers: a shared page wrapper that escapes text, amounts formatted
/// by the currency's decimal count (1234 JPY gives "1234 JPY", 1234 EUR gives "12.34 EUR"), the
/// hosted checkout form that posts pay, decline or cancel back to /hostedcheckout/{id}, the
/// tokenizer's card entry page, and SVG logos. Unlike Worldline's own hosted pages, the checkout
/// form comes prefilled with a test card number and an expiry three years ahead, and it offers an
/// explicit Decline button. The logos are drawn as coloured boxes holding the product label rather
/// than brand images.
/// </summary>
static class Pages
{
    static readonly string[] ZeroDecimals = { "BIF", "CLP", "DJF", "GNF", "ISK", "JPY", "KMF", "KRW", "PYG", "RWF", "UGX", "VND", "VUV", "XAF", "XOF", "XPF" };
    static readonly string[] ThreeDecimals = { "BHD", "IQD", "JOD", "KWD", "LYD", "OMR", "TND" };

    const string Style = "body{font-family:system-ui,sans-serif;max-width:36rem;margin:2rem auto;padding:0 1rem;color:#222}" +
                         "fieldset{border:1px solid #ccc;border-radius:6px;margin:1rem 0}label{display:block;margin:.4rem 0}" +
                         "input[type=text]{padding:.3rem;width:14rem}button{padding:.5rem 1.2rem;margin-right:.5rem}" +
                         ".note{color:#666;font-size:.9em}img{vertical-align:middle;margin-right:.4rem}";

    static string H(string text) => WebUtility.HtmlEncode(text ?? "");

    static IResult Html(string title, string body, int status = 200) =>
        Results.Content($"<!doctype html><html><head><meta charset=\"utf-8\"><title>{H(title)}</title><style>{Style}</style></head><body>{body}</body></html>",
            "text/html", Encoding.UTF8, status);

    public static IResult Message(string title, string message, int status) =>
        Html(title, $"<h1>{H(title)}</h1><p>{H(message)}</p>", status);

    public static string Amount(long minor, string currency)
    {
        var decimals = ZeroDecimals.Contains(currency) ? 0 : ThreeDecimals.Contains(currency) ? 3 : 2;
        return (minor / (decimal)Math.Pow(10, decimals)).ToString("F" + decimals, CultureInfo.InvariantCulture) + " " + currency;
    }

    public static IResult Checkout(Ledger ledger, string id)
    {
        HostedCheckout checkout;
        List<Product> offered;
        string returnUrl;
        try
        {
            (checkout, offered, returnUrl) = ledger.CheckoutPage(id);
        }
        catch (ApiException e)
        {
            return Message("Hosted checkout", e.Message, e.Status);
        }

        var reference = Ledger.Str(checkout.Request, "order.references.merchantReference");
        var head = $"<h1>Worldline stand-in: hosted checkout</h1><p>Merchant reference: <b>{H(reference)}</b><br>Amount: <b>{H(Amount(checkout.Amount, checkout.Currency))}</b></p>";
        if (checkout.Status != "IN_PROGRESS")
            return Html("Hosted checkout", head + $"<p>This checkout is {H(checkout.Status)}.</p><p><a href=\"{H(returnUrl)}\">Back to the shop</a></p>");

        var list = new StringBuilder();
        for (var i = 0; i < offered.Count; i++)
        {
            var p = offered[i];
            list.Append($"<label><input type=\"radio\" name=\"productId\" value=\"{p.Id}\"{(i == 0 ? " checked" : "")}> ")
                .Append($"<img src=\"{H(Ledger.Absolute("", p.Logo))}\" height=\"24\" alt=\"\">{H(p.Label)} <span class=\"note\">({H(p.PaymentMethod)})</span></label>");
        }
        if (offered.Count == 0)
            list.Append("<p>No payment product is available for this order.</p>");

        var expiry = DateTime.UtcNow.AddYears(3).ToString("MM/yy", CultureInfo.InvariantCulture);
        return Html("Hosted checkout", head + $"""
            <form method="post" action="/hostedcheckout/{H(checkout.Id)}">
            <fieldset><legend>Payment product</legend>{list}</fieldset>
            <fieldset><legend>Card (card products only)</legend>
            <label>Card number <input type="text" name="cardNumber" value="4111111111111111" autocomplete="off"></label>
            <label>Expiry date <input type="text" name="expiryDate" value="{expiry}" autocomplete="off"></label>
            <p class="note">A card number ending in 0002 is declined.</p></fieldset>
            <button name="action" value="pay"{(offered.Count == 0 ? " disabled" : "")}>Pay</button>
            <button name="action" value="decline"{(offered.Count == 0 ? " disabled" : "")}>Decline</button>
            <button name="action" value="cancel">Cancel</button>
            </form>
            """);
    }

    /// <summary>The card entry page shown in the tokenizer's iframe; it posts the card when the parent page asks.</summary>
    public static IResult CardEntry(string id) => Html("Card details", $$"""
        <form id="card" onsubmit="return false">
        <label>Card number <input type="text" id="cardNumber" autocomplete="cc-number" inputmode="numeric"></label>
        <label>Expiry date (MM/YY) <input type="text" id="expiryDate" autocomplete="cc-exp"></label>
        <label>Security code <input type="text" id="cvv" autocomplete="cc-csc" inputmode="numeric"></label>
        <label>Cardholder name <input type="text" id="cardholderName" autocomplete="cc-name"></label>
        <p class="note">Worldline stand-in: a card number ending in 0002 is declined at payment.</p>
        <p id="error" style="color:#b00020"></p>
        </form>
        <script>
        window.addEventListener('message', function (event) {
          var data = event.data || {};
          if (data.type !== 'worldline-standin-submit') return;
          var value = function (name) { return document.getElementById(name).value; };
          fetch('/hostedtokenization/{{Uri.EscapeDataString(id)}}/card', {
            method: 'POST',
            headers: { 'Content-Type': 'application/json' },
            body: JSON.stringify({ cardNumber: value('cardNumber'), expiryDate: value('expiryDate'), cvv: value('cvv'), cardholderName: value('cardholderName') })
          })
            .then(function (response) { return response.json(); })
            .catch(function () { return { success: false, error: { message: 'The card could not be sent.' } }; })
            .then(function (result) {
              document.getElementById('error').textContent = result.success ? '' : result.error.message;
              event.source.postMessage({ type: 'worldline-standin-result', requestId: data.requestId, result: result }, '*');
            });
        });
        </script>
        """);

    public static string Logo(Product p)
    {
        var colour = p.PaymentMethod switch { "card" => "#1a1f71", "mobile" => "#202124", _ => "#cc0066" };
        return $"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"64\" height=\"40\" viewBox=\"0 0 64 40\"><rect width=\"64\" height=\"40\" rx=\"5\" fill=\"{colour}\"/>" +
               $"<text x=\"32\" y=\"24\" font-family=\"sans-serif\" font-size=\"9\" text-anchor=\"middle\" fill=\"#fff\">{H(p.Label)}</text></svg>";
    }
}
