// Stands in for Worldline's payment API: the in-memory ledger of hosted checkouts, hosted tokenizations, tokens and payments, and the rules they follow.
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WorldlineServer;

/// <summary>An answer in Worldline's error shape (errorId, errors[], and paymentResult for a decline).</summary>
sealed class ApiException(int status, string id, string message, string property = null, string code = null) : Exception(message)
{
    public int Status => status;
    public string Id => id;
    public object PaymentResult { get; init; }

    public object Error => Ledger.ErrorObject(status, id, Message, property, code);
}

sealed class Product
{
    public int Id { get; set; }
    public string PaymentMethod { get; set; }
    public string PaymentProductGroup { get; set; }
    public string Label { get; set; }
    public string Logo { get; set; }
    public int DisplayOrder { get; set; }
    public bool AllowsRecurring { get; set; }
    public bool AllowsTokenization { get; set; }
    public bool RequiresApproval { get; set; }
    public List<string> Countries { get; set; } = new();
    public List<string> Currencies { get; set; } = new();

    public bool Serves(string country, string currency) =>
        (string.IsNullOrEmpty(country) || Countries.Count == 0 || Countries.Contains(country, StringComparer.OrdinalIgnoreCase)) &&
        (string.IsNullOrEmpty(currency) || Currencies.Count == 0 || Currencies.Contains(currency, StringComparer.OrdinalIgnoreCase));

    public bool InGroup(IEnumerable<string> groups) =>
        groups.Any(g => string.Equals(g, PaymentProductGroup, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(g, PaymentMethod, StringComparison.OrdinalIgnoreCase));
}

/// <summary>A card as entered; only the bin, the last four digits and the expiry are kept.</summary>
sealed record Card(int? ProductId, string Bin, string Last4, string Expiry, string Holder)
{
    /// <summary>The decline rule: a card number ending in 0002 is declined.</summary>
    public bool Declines => Last4 == "0002";

    public string Masked => "************" + Last4;

    public static Card Parse(string number, string expiry, string holder)
    {
        var digits = new string((number ?? "").Where(c => c != ' ' && c != '-').ToArray());
        if (!Regex.IsMatch(digits, @"^\d{12,19}$"))
            throw new ApiException(400, "INVALID_CARD_NUMBER", "The card number must have 12 to 19 digits.", "cardNumber");

        var m = Regex.Match((expiry ?? "").Trim(), @"^(\d{2})\s*/?\s*(\d{2}|\d{4})$");
        if (!m.Success)
            throw new ApiException(400, "INVALID_EXPIRY_DATE", "The expiry date must read MM/YY.", "expiryDate");
        var month = int.Parse(m.Groups[1].Value);
        var year = int.Parse(m.Groups[2].Value);
        if (year < 100)
            year += 2000;
        if (month is < 1 or > 12)
            throw new ApiException(400, "INVALID_EXPIRY_DATE", "The expiry month must be 01 to 12.", "expiryDate");
        if (new DateTime(year, month, 1).AddMonths(1) <= DateTime.UtcNow.Date)
            throw new ApiException(400, "CARD_EXPIRED", "The card has expired.", "expiryDate");

        return new Card(Brand(digits), digits[..6], digits[^4..], $"{month:00}{year % 100:00}", string.IsNullOrWhiteSpace(holder) ? null : holder.Trim());
    }

    /// <summary>Visa (1) starts with 4, American Express (2) with 34 or 37, MasterCard (3) with 51-55 or 2221-2720.</summary>
    static int? Brand(string digits)
    {
        var two = int.Parse(digits[..2]);
        var four = int.Parse(digits[..4]);
        if (digits[0] == '4')
            return 1;
        if (two is 34 or 37)
            return 2;
        if (two is >= 51 and <= 55 || four is >= 2221 and <= 2720)
            return 3;
        // Any other prefix gives null, so numbers of brands that Worldline recognises under their
        // own product ids, such as JCB or Diners Club, find no product in SubmitCard and are
        // refused as CARD_NOT_ACCEPTED here.
        return null;
    }
}

sealed class Operation
{
    public string Id { get; init; }
    public string Status { get; init; }
    public long Amount { get; init; }
    public DateTime Changed { get; init; }
    public string MerchantReference { get; init; }
    public string MerchantParameters { get; init; }
}

sealed class Payment
{
    public string Base { get; init; }
    public string Id => Base + "00";
    public Product Product { get; init; }
    public Card Card { get; init; }
    public long Amount { get; init; }
    public string Currency { get; init; }
    public string MerchantReference { get; init; }
    public string MerchantParameters { get; init; }
    public string HostedCheckoutId { get; set; }
    public string Variant { get; set; }
    public string Status { get; set; } = "CREATED";
    public DateTime Changed { get; set; } = DateTime.UtcNow;
    public string AuthorisationCode { get; set; }
    public string Token { get; set; }
    public long Captured { get; set; }
    public long Refunded { get; set; }
    public long Cancelled { get; set; }
    public int LastOperation { get; set; }
    public List<Operation> Operations { get; } = new();
    public object[] Errors { get; set; }

    /// <summary>Authorized and neither captured nor cancelled yet.</summary>
    public long Remaining => Amount - Captured - Cancelled;
}

sealed class HostedCheckout
{
    public string Id { get; init; }
    public string ReturnMac { get; init; }
    public JObject Request { get; init; }
    public string ReturnUrl { get; init; }
    public long Amount { get; init; }
    public string Currency { get; init; }
    public string Country { get; init; }
    public bool Recurring { get; init; }
    public string Status { get; set; } = "IN_PROGRESS";
    public Payment Payment { get; set; }
}

sealed class HostedTokenization
{
    public string Id { get; init; }
    public List<int> RestrictTo { get; init; }
    public List<int> Exclude { get; init; }
    public Card Card { get; set; }
}

sealed record StoredToken(string Id, Product Product, Card Card);

sealed class Ledger(Options options, IReadOnlyList<Product> products, Action<string, object, object> notify)
{
    public const string PendingCapture = "PENDING_CAPTURE", Captured = "CAPTURED", Refunded = "REFUNDED",
        Cancelled = "CANCELLED", Rejected = "REJECTED";

    static readonly string[] AuthorizationModes = { "SALE", "FINAL_AUTHORIZATION", "PRE_AUTHORIZATION" };

    readonly object sync = new();
    readonly Dictionary<string, Payment> payments = new();
    readonly Dictionary<string, HostedCheckout> checkouts = new();
    readonly Dictionary<string, HostedTokenization> tokenizations = new();
    readonly Dictionary<string, StoredToken> tokens = new();

    public IReadOnlyList<Product> Products => products;

    #region JSON helpers

    public static readonly JsonSerializerSettings JsonSettings = new() { NullValueHandling = NullValueHandling.Ignore };

    public static JToken At(JToken token, string path)
    {
        foreach (var name in path.Split('.'))
            token = token is JObject o ? o.GetValue(name, StringComparison.OrdinalIgnoreCase) : null;
        return token is { Type: JTokenType.Null } ? null : token;
    }

    public static string Str(JToken token, string path) => At(token, path) is JValue v && v.Value != null ? v.Value.ToString() : null;

    public static bool? Bool(JToken token, string path) => At(token, path) is JValue { Type: JTokenType.Boolean } v ? (bool)v : null;

    static long? Long(JToken token, string path)
    {
        var value = At(token, path);
        if (value == null)
            return null;
        if (value.Type != JTokenType.Integer)
            throw new ApiException(400, "INVALID_VALUE", $"{path} must be a whole number.", path);
        return (long)value;
    }

    static List<T> List<T>(JToken token, string path) =>
        At(token, path) is JArray a ? a.Where(x => x.Type != JTokenType.Null).Select(x => x.ToObject<T>()).ToList() : new List<T>();

    static (long Amount, string Currency) Money(JToken token, string path)
    {
        var amount = Long(token, path + ".amount");
        if (amount is null or <= 0)
            throw new ApiException(400, "PARAMETER_NOT_FOUND_IN_REQUEST", $"{path}.amount must be a positive amount in minor units.", path + ".amount");
        var currency = Str(token, path + ".currencyCode");
        if (currency == null || !Regex.IsMatch(currency, "^[A-Z]{3}$"))
            throw new ApiException(400, "INVALID_VALUE", $"{path}.currencyCode must be an ISO 4217 code.", path + ".currencyCode");
        return (amount.Value, currency);
    }

    static object MoneyJson(long amount, string currency) => new { amount, currencyCode = currency };

    public static object ErrorObject(int status, string id, string message, string property = null, string code = null) => new
    {
        category = status switch { 401 or 403 => "DIRECT_PLATFORM_ERROR", 402 => "IO_ERROR", _ => "PAYMENT_PLATFORM_ERROR" },
        code,
        errorCode = code,
        httpStatusCode = status,
        id,
        message,
        propertyName = property,
        retriable = false
    };

    static ApiException NotAllowed(string message) => new(400, "ACTION_NOT_ALLOWED_ON_TARGET", message, null, "300450");

    string Mode(string requested, string property)
    {
        if (string.IsNullOrWhiteSpace(requested))
            return options.AuthorizationMode;
        var mode = requested.Trim().ToUpperInvariant();
        if (!AuthorizationModes.Contains(mode))
            throw new ApiException(400, "INVALID_VALUE", $"{property} must be one of {string.Join(", ", AuthorizationModes)}.", property);
        return mode;
    }

    static string NewNumber(int digits, Func<string, bool> taken)
    {
        string id;
        do
            id = Random.Shared.NextInt64((long)Math.Pow(10, digits - 1), (long)Math.Pow(10, digits)).ToString();
        while (taken(id));
        return id;
    }

    #endregion

    #region Payment shapes

    static (int Code, string Category) StatusCode(string status) => status switch
    {
        PendingCapture => (5, "PENDING_MERCHANT"),
        Captured => (9, "COMPLETED"),
        Refunded => (8, "REFUNDED"),
        Cancelled => (6, "UNSUCCESSFUL"),
        Rejected => (2, "UNSUCCESSFUL"),
        _ => (0, "CREATED")
    };

    static object StatusOutput(Payment p)
    {
        var (code, category) = StatusCode(p.Status);
        return new
        {
            errors = p.Errors,
            isAuthorized = p.Status is PendingCapture or Captured or Refunded,
            isCancellable = p.Status == PendingCapture && p.Remaining > 0,
            isRefundable = p.Status is PendingCapture or Captured && p.Captured > p.Refunded,
            statusCategory = category,
            statusCode = code,
            statusCodeChangeDateTime = p.Changed.ToString("yyyyMMddHHmmss")
        };
    }

    static object OperationJson(Payment p, Operation op)
    {
        var (code, category) = StatusCode(op.Status);
        return new
        {
            amountOfMoney = MoneyJson(op.Amount, p.Currency),
            id = op.Id,
            paymentMethod = p.Product.PaymentMethod,
            references = new { merchantReference = op.MerchantReference, merchantParameters = op.MerchantParameters },
            status = op.Status,
            statusOutput = new { statusCategory = category, statusCode = code, statusCodeChangeDateTime = op.Changed.ToString("yyyyMMddHHmmss") }
        };
    }

    public static object PaymentJson(Payment p)
    {
        var method = p.Product.PaymentMethod;
        object specific = method == "card"
            ? new
            {
                authorisationCode = p.AuthorisationCode,
                card = p.Card == null ? null : new { bin = p.Card.Bin, cardNumber = p.Card.Masked, expiryDate = p.Card.Expiry },
                paymentProductId = p.Product.Id,
                token = p.Token
            }
            : new { authorisationCode = p.AuthorisationCode, paymentOption = p.Product.Label, paymentProductId = p.Product.Id, token = p.Token };

        return new
        {
            Operations = p.Operations.Select(op => OperationJson(p, op)).ToList(),
            hostedCheckoutSpecificOutput = p.HostedCheckoutId == null ? null : new { hostedCheckoutId = p.HostedCheckoutId, variant = p.Variant },
            id = p.Id,
            paymentOutput = new
            {
                acquiredAmount = MoneyJson(p.Amount, p.Currency),
                amountOfMoney = MoneyJson(p.Amount, p.Currency),
                cardPaymentMethodSpecificOutput = method == "card" ? specific : null,
                merchantParameters = p.MerchantParameters,
                mobilePaymentMethodSpecificOutput = method == "mobile" ? specific : null,
                paymentMethod = method,
                redirectPaymentMethodSpecificOutput = method == "redirect" ? specific : null,
                references = new { merchantReference = p.MerchantReference, merchantParameters = p.MerchantParameters }
            },
            status = p.Status,
            statusOutput = StatusOutput(p)
        };
    }

    static object RefundJson(Payment p, Operation op) => new
    {
        id = op.Id,
        refundOutput = new
        {
            amountOfMoney = MoneyJson(op.Amount, p.Currency),
            merchantParameters = op.MerchantParameters,
            paymentMethod = p.Product.PaymentMethod,
            references = new { merchantReference = op.MerchantReference, merchantParameters = op.MerchantParameters }
        },
        status = op.Status,
        statusOutput = new
        {
            isCancellable = false,
            isRefundable = false,
            statusCategory = "REFUNDED",
            statusCode = 8,
            statusCodeChangeDateTime = op.Changed.ToString("yyyyMMddHHmmss")
        }
    };

    #endregion

    #region Payment rules

    Payment FindPayment(string id)
    {
        id = (id ?? "").Trim();
        var m = Regex.Match(id, @"^(\d{10})");
        //a payment id is NNNNNNNNNN00, its operations NNNNNNNNNN01, 02, ...: any of them finds the payment
        if (m.Success && payments.TryGetValue(m.Groups[1].Value, out var p))
            return p;
        throw new ApiException(404, "UNKNOWN_PAYMENT_ID", $"No payment {id} is known.", "paymentId");
    }

    Payment NewPayment(Product product, long amount, string currency, JToken order, Card card)
    {
        var p = new Payment
        {
            Base = NewNumber(10, payments.ContainsKey),
            Product = product,
            Card = card,
            Amount = amount,
            Currency = currency,
            MerchantReference = Str(order, "references.merchantReference"),
            MerchantParameters = Str(order, "references.merchantParameters")
        };
        payments[p.Base] = p;
        return p;
    }

    /// <summary>Gives the payment a stored token: the one it was paid with, or a new one.</summary>
    bool Tokenize(Payment p, string existing)
    {
        if (existing != null)
        {
            p.Token = existing;
            return false;
        }

        var token = new StoredToken(Guid.NewGuid().ToString(), p.Product, p.Card);
        tokens[token.Id] = token;
        p.Token = token.Id;
        return true;
    }

    /// <summary>Authorizes (or declines) a new payment: a sale is captured at once, otherwise it waits for capture.</summary>
    void Settle(Payment p, bool declined, bool waitForCapture)
    {
        if (declined)
        {
            p.Status = Rejected;
            p.Errors = new[] { ErrorObject(402, "AUTHORIZATION_DECLINED", "The authorization was declined (stand-in rule: card number ending in 0002, or Decline chosen).", null, "30511001") };
        }
        else
        {
            // The authorisation code is a random six-digit number here (100000 to 999998), while a
            // real authorization carries the code that the card issuer returns.
            p.AuthorisationCode = Random.Shared.Next(100000, 999999).ToString();
            p.Status = waitForCapture ? PendingCapture : Captured;
            if (!waitForCapture)
                p.Captured = p.Amount;
        }

        p.Changed = DateTime.UtcNow;
        Notify(p);
    }

    void Notify(Payment p) => notify("payment." + p.Status.ToLowerInvariant(), PaymentJson(p), null);

    Operation AddOperation(Payment p, string status, long amount, JToken references = null)
    {
        if (p.LastOperation == 99)
            throw NotAllowed($"Payment {p.Id} has had its 99 operations.");
        var op = new Operation
        {
            Id = $"{p.Base}{++p.LastOperation:00}",
            Status = status,
            Amount = amount,
            Changed = DateTime.UtcNow,
            MerchantReference = Str(references, "merchantReference") ?? p.MerchantReference,
            MerchantParameters = Str(references, "merchantParameters") ?? p.MerchantParameters
        };
        p.Operations.Add(op);
        return op;
    }

    void SetStatus(Payment p, string status)
    {
        if (p.Status == status)
            return;
        p.Status = status;
        p.Changed = DateTime.UtcNow;
    }

    static ApiException Declined(Payment p, object creationOutput) =>
        new(402, "AUTHORIZATION_DECLINED", $"Payment {p.Id} was declined.", null, "30511001")
        {
            PaymentResult = new { creationOutput, payment = PaymentJson(p) }
        };

    public object CreatePayment(JObject request)
    {
        lock (sync)
        {
            var (amount, currency) = Money(request, "order.amountOfMoney");
            var input = At(request, "cardPaymentMethodSpecificInput");
            var tokenizationId = Str(request, "hostedTokenizationId");
            var tokenId = Str(input, "token");
            Card card;
            Product product;

            if (!string.IsNullOrWhiteSpace(tokenizationId))
            {
                if (!tokenizations.TryGetValue(tokenizationId.Trim(), out var tokenization))
                    throw new ApiException(400, "INVALID_VALUE", $"No hosted tokenization {tokenizationId} is known.", "hostedTokenizationId");
                card = tokenization.Card ?? throw new ApiException(400, "INVALID_VALUE", $"No card was entered in hosted tokenization {tokenizationId}.", "hostedTokenizationId");
                product = products.First(x => x.Id == card.ProductId);
                tokenId = null;
            }
            else if (!string.IsNullOrWhiteSpace(tokenId))
            {
                if (!tokens.TryGetValue(tokenId.Trim(), out var stored))
                    throw new ApiException(400, "INVALID_VALUE", $"No token {tokenId} is known.", "cardPaymentMethodSpecificInput.token");
                (card, product, tokenId) = (stored.Card, stored.Product, stored.Id);
            }
            else
                throw new ApiException(400, "PARAMETER_NOT_FOUND_IN_REQUEST", "Either hostedTokenizationId or cardPaymentMethodSpecificInput.token is required.", "hostedTokenizationId");

            var country = Str(request, "order.customer.billingAddress.countryCode");
            if (!product.Serves(country, currency))
                throw new ApiException(400, "INVALID_VALUE", $"{product.Label} is not offered for {country ?? "any country"} / {currency}.", "order.amountOfMoney.currencyCode");

            var mode = Mode(Str(input, "authorizationMode"), "cardPaymentMethodSpecificInput.authorizationMode");
            var recurring = Bool(input, "isRecurring") == true ||
                            string.Equals(Str(input, "recurring.recurringPaymentSequenceIndicator"), "first", StringComparison.OrdinalIgnoreCase);
            var tokenize = Bool(input, "tokenize") == true || (recurring && tokenId == null);

            var p = NewPayment(product, amount, currency, At(request, "order"), card);
            var declined = card?.Declines == true;
            bool? isNewToken = null;
            if (!declined && (tokenId != null || (tokenize && (recurring ? product.AllowsRecurring : product.AllowsTokenization))))
                isNewToken = Tokenize(p, tokenId);
            var creationOutput = new
            {
                isNewToken,
                token = p.Token,
                tokenizationSucceeded = tokenize ? p.Token != null : (bool?)null
            };

            Settle(p, declined, mode != "SALE");
            if (declined)
                throw Declined(p, creationOutput);

            return new { creationOutput, payment = PaymentJson(p) };
        }
    }

    /// <summary>POST payments/{id}/auth: charges again with the token of the original payment.</summary>
    public object Subsequent(string id, JObject request)
    {
        lock (sync)
        {
            var original = FindPayment(id);
            if (original.Token == null || !tokens.TryGetValue(original.Token, out var stored))
                throw NotAllowed($"Payment {original.Id} has no live token to charge again.");
            var (amount, currency) = Money(request, "order.amountOfMoney");
            var mode = Mode(Str(request, "subsequentcardPaymentMethodSpecificInput.authorizationMode"), "subsequentcardPaymentMethodSpecificInput.authorizationMode");

            var p = NewPayment(stored.Product, amount, currency, At(request, "order"), stored.Card);
            p.Token = stored.Id;
            var declined = stored.Card?.Declines == true;
            Settle(p, declined, mode != "SALE");
            if (declined)
                throw Declined(p, null);

            return new { payment = PaymentJson(p) };
        }
    }

    public object Details(string id)
    {
        lock (sync)
            return PaymentJson(FindPayment(id));
    }

    public object Capture(string id, JObject request)
    {
        lock (sync)
        {
            var p = FindPayment(id);
            if (p.Status != PendingCapture || p.Remaining <= 0)
                throw NotAllowed($"Payment {p.Id} has status {p.Status}; only a payment in PENDING_CAPTURE can be captured.");
            var amount = Long(request, "amount") ?? p.Remaining;
            if (amount <= 0 || amount > p.Remaining)
                throw new ApiException(400, "INVALID_VALUE", $"The capture amount {amount} must be between 1 and the remaining authorized amount {p.Remaining}.", "amount");

            p.Captured += amount;
            var op = AddOperation(p, Captured, amount);
            if (p.Remaining == 0 || Bool(request, "isFinal") == true)
            {
                p.Cancelled += p.Remaining;
                SetStatus(p, Captured);
            }
            Notify(p);

            return new
            {
                captureOutput = new
                {
                    acquiredAmount = MoneyJson(amount, p.Currency),
                    amountOfMoney = MoneyJson(amount, p.Currency),
                    paymentMethod = p.Product.PaymentMethod,
                    references = new { merchantReference = p.MerchantReference, merchantParameters = p.MerchantParameters }
                },
                id = op.Id,
                status = op.Status,
                statusOutput = new
                {
                    isAuthorized = true,
                    isCancellable = false,
                    isRefundable = true,
                    statusCategory = "COMPLETED",
                    statusCode = 9,
                    statusCodeChangeDateTime = op.Changed.ToString("yyyyMMddHHmmss")
                }
            };
        }
    }

    public object Refund(string id, JObject request)
    {
        lock (sync)
        {
            var p = FindPayment(id);
            var refundable = p.Captured - p.Refunded;
            if (p.Status is not (PendingCapture or Captured) || refundable <= 0)
                throw NotAllowed($"Payment {p.Id} has status {p.Status} and nothing captured left to refund.");
            var (amount, currency) = Money(request, "amountOfMoney");
            if (currency != p.Currency)
                throw new ApiException(400, "INVALID_VALUE", $"The refund currency {currency} is not the payment's {p.Currency}.", "amountOfMoney.currencyCode");
            if (amount > refundable)
                throw new ApiException(400, "INVALID_VALUE",
                    $"The refund amount {amount} exceeds the refundable amount {refundable} (captured {p.Captured} minus refunded {p.Refunded}).", "amountOfMoney.amount");

            p.Refunded += amount;
            var op = AddOperation(p, Refunded, amount, At(request, "references"));
            var refund = RefundJson(p, op);
            notify("refund.refunded", null, refund);
            if (p.Status == Captured && p.Refunded == p.Captured)
            {
                SetStatus(p, Refunded);
                Notify(p);
            }

            return refund;
        }
    }

    public object Cancel(string id, JObject request)
    {
        lock (sync)
        {
            var p = FindPayment(id);
            if (p.Status != PendingCapture || p.Remaining <= 0)
                throw NotAllowed($"Payment {p.Id} has status {p.Status}; only a payment in PENDING_CAPTURE can be cancelled.");
            var amount = p.Remaining;
            if (At(request, "amountOfMoney") != null)
            {
                (amount, var currency) = Money(request, "amountOfMoney");
                if (currency != p.Currency)
                    throw new ApiException(400, "INVALID_VALUE", $"The currency {currency} is not the payment's {p.Currency}.", "amountOfMoney.currencyCode");
                if (amount > p.Remaining)
                    throw new ApiException(400, "INVALID_VALUE", $"The cancel amount {amount} exceeds the remaining authorized amount {p.Remaining}.", "amountOfMoney.amount");
            }

            p.Cancelled += amount;
            AddOperation(p, Cancelled, amount);
            if (p.Remaining == 0 || Bool(request, "isFinal") == true)
            {
                p.Cancelled += p.Remaining;
                SetStatus(p, p.Captured > 0 ? Captured : Cancelled);
            }
            Notify(p);

            return new { payment = PaymentJson(p) };
        }
    }

    public void DeleteToken(string id)
    {
        lock (sync)
        {
            if (!tokens.Remove((id ?? "").Trim()))
                throw new ApiException(404, "UNKNOWN_TOKEN", $"No token {id} is known.", "tokenId");
        }
    }

    #endregion

    #region Products

    public object PaymentProducts(string country, string currency, bool recurring, string origin)
    {
        if (country != null && !Regex.IsMatch(country, "^[A-Za-z]{2}$"))
            throw new ApiException(400, "INVALID_VALUE", "countryCode must be an ISO 3166-1 alpha-2 code.", "countryCode");
        if (currency != null && !Regex.IsMatch(currency, "^[A-Za-z]{3}$"))
            throw new ApiException(400, "INVALID_VALUE", "currencyCode must be an ISO 4217 code.", "currencyCode");

        return new
        {
            paymentProducts = products
                .Where(p => p.Serves(country, currency) && (!recurring || p.AllowsRecurring))
                .OrderBy(p => p.DisplayOrder)
                .Select(p => ProductJson(p, origin))
                .ToList()
        };
    }

    static object ProductJson(Product p, string origin)
    {
        var hints = new { displayOrder = p.DisplayOrder, label = p.Label, logo = Absolute(origin, p.Logo) };
        return new
        {
            allowsRecurring = p.AllowsRecurring,
            allowsTokenization = p.AllowsTokenization,
            displayHints = hints,
            displayHintsList = new[] { hints },
            id = p.Id,
            paymentMethod = p.PaymentMethod,
            paymentProductGroup = p.PaymentProductGroup,
            usesRedirectionTo3rdParty = p.PaymentMethod == "redirect"
        };
    }

    public static string Absolute(string origin, string path) =>
        string.IsNullOrEmpty(path) || path.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? path : origin + "/" + path.TrimStart('/');

    #endregion

    #region Hosted checkout

    public object CreateHostedCheckout(JObject request, string origin)
    {
        lock (sync)
        {
            var (amount, currency) = Money(request, "order.amountOfMoney");
            var returnUrl = Str(request, "hostedCheckoutSpecificInput.returnUrl");
            if (!Uri.TryCreate(returnUrl, UriKind.Absolute, out var returnUri) || (returnUri.Scheme != "http" && returnUri.Scheme != "https"))
                throw new ApiException(400, "INVALID_VALUE", "hostedCheckoutSpecificInput.returnUrl must be an absolute http(s) url.", "hostedCheckoutSpecificInput.returnUrl");
            foreach (var input in new[] { "card", "mobile" })
                Mode(Str(request, input + "PaymentMethodSpecificInput.authorizationMode"), input + "PaymentMethodSpecificInput.authorizationMode");

            var checkout = new HostedCheckout
            {
                Id = NewNumber(8, checkouts.ContainsKey),
                ReturnMac = Guid.NewGuid().ToString(),
                Request = request,
                ReturnUrl = returnUrl,
                Amount = amount,
                Currency = currency,
                Country = Str(request, "order.customer.billingAddress.countryCode"),
                Recurring = Bool(request, "hostedCheckoutSpecificInput.isRecurring") == true
            };
            checkouts[checkout.Id] = checkout;

            var url = $"{origin}/hostedcheckout/{checkout.Id}";
            return new
            {
                RETURNMAC = checkout.ReturnMac,
                hostedCheckoutId = checkout.Id,
                merchantReference = Str(request, "order.references.merchantReference"),
                partialRedirectUrl = url,
                redirectUrl = url
            };
        }
    }

    public object GetHostedCheckout(string id)
    {
        lock (sync)
        {
            var checkout = FindCheckout(id);
            var p = checkout.Payment;
            return new
            {
                createdPaymentOutput = p == null ? null : new
                {
                    payment = PaymentJson(p),
                    paymentStatusCategory = p.Status == Rejected ? "REJECTED" : "SUCCESSFUL"
                },
                status = checkout.Status
            };
        }
    }

    HostedCheckout FindCheckout(string id) =>
        checkouts.TryGetValue((id ?? "").Trim(), out var checkout)
            ? checkout
            : throw new ApiException(404, "UNKNOWN_HOSTED_CHECKOUT_ID", $"No hosted checkout {id} is known.", "hostedCheckoutId");

    /// <summary>What the page offers: products serving the order's country and currency, passing the request's filters.</summary>
    static List<Product> Offered(HostedCheckout checkout, IEnumerable<Product> all)
    {
        var request = checkout.Request;
        const string filters = "hostedCheckoutSpecificInput.paymentProductFilters.";
        var restrictProducts = List<int>(request, filters + "restrictTo.products");
        var restrictGroups = List<string>(request, filters + "restrictTo.groups");
        var excludeProducts = List<int>(request, filters + "exclude.products");
        var excludeGroups = List<string>(request, filters + "exclude.groups");

        var offered = all
            .Where(p => p.Serves(checkout.Country, checkout.Currency) && (!checkout.Recurring || p.AllowsRecurring))
            .Where(p => restrictProducts.Count + restrictGroups.Count == 0 || restrictProducts.Contains(p.Id) || p.InGroup(restrictGroups))
            .Where(p => !excludeProducts.Contains(p.Id) && !p.InGroup(excludeGroups))
            .OrderBy(p => p.DisplayOrder)
            .ToList();

        //a product named in a method input goes straight to that product
        var chosen = new[] { "card", "mobile", "redirect" }
            .Select(m => Long(request, m + "PaymentMethodSpecificInput.paymentProductId"))
            .Where(id => id != null)
            .ToList();
        var direct = offered.Where(p => chosen.Contains(p.Id)).ToList();
        return direct.Count > 0 ? direct : offered;
    }

    public (HostedCheckout Checkout, List<Product> Offered, string ReturnUrl) CheckoutPage(string id)
    {
        lock (sync)
        {
            var checkout = FindCheckout(id);
            return (checkout, Offered(checkout, products), ReturnUrl(checkout));
        }
    }

    string ReturnUrl(HostedCheckout checkout)
    {
        var query = $"RETURNMAC={Uri.EscapeDataString(checkout.ReturnMac)}&hostedCheckoutId={Uri.EscapeDataString(checkout.Id)}";
        if (!string.IsNullOrEmpty(options.PluginPrefix))
            query += $"&{Uri.EscapeDataString(options.PluginPrefix + "HOSTEDCHECKOUTID")}={Uri.EscapeDataString(checkout.Id)}";
        var url = checkout.ReturnUrl;
        var fragment = url.IndexOf('#');
        if (fragment >= 0)
            url = url[..fragment];
        return url + (url.Contains('?') ? "&" : "?") + query;
    }

    /// <summary>The page's Pay, Decline or Cancel: returns the url the browser goes back to.</summary>
    public string CompleteCheckout(string id, string action, string productId, string cardNumber, string expiry)
    {
        lock (sync)
        {
            var checkout = FindCheckout(id);
            if (checkout.Status != "IN_PROGRESS")
                throw new ApiException(409, "HOSTED_CHECKOUT_COMPLETED", $"Hosted checkout {id} is already {checkout.Status}.");

            if (action == "cancel")
            {
                checkout.Status = "CANCELLED_BY_CONSUMER";
                return ReturnUrl(checkout);
            }

            if (action is not ("pay" or "decline"))
                throw new ApiException(400, "INVALID_VALUE", "Choose Pay, Decline or Cancel.");
            var product = Offered(checkout, products).FirstOrDefault(p => p.Id.ToString() == productId)
                          ?? throw new ApiException(400, "INVALID_VALUE", "Choose one of the offered payment products.");

            var request = checkout.Request;
            var card = product.PaymentMethod == "card" ? Card.Parse(cardNumber, expiry, null) with { ProductId = product.Id } : null;
            var declined = action == "decline" || card?.Declines == true;
            var waitForCapture = product.PaymentMethod switch
            {
                "card" => Mode(Str(request, "cardPaymentMethodSpecificInput.authorizationMode"), "cardPaymentMethodSpecificInput.authorizationMode") != "SALE",
                "mobile" => Mode(Str(request, "mobilePaymentMethodSpecificInput.authorizationMode"), "mobilePaymentMethodSpecificInput.authorizationMode") != "SALE",
                _ => product.RequiresApproval && Bool(request, "redirectPaymentMethodSpecificInput.requiresApproval") != false
            };
            var cardInput = At(request, "cardPaymentMethodSpecificInput");
            var recurring = checkout.Recurring || (product.PaymentMethod == "card" && (Bool(cardInput, "isRecurring") == true ||
                string.Equals(Str(cardInput, "recurring.recurringPaymentSequenceIndicator"), "first", StringComparison.OrdinalIgnoreCase)));
            var tokenize = product.PaymentMethod == "card" && Bool(cardInput, "tokenize") == true;

            var p = NewPayment(product, checkout.Amount, checkout.Currency, At(request, "order"), card);
            p.HostedCheckoutId = checkout.Id;
            p.Variant = Str(request, "hostedCheckoutSpecificInput.variant");
            if (!declined && (recurring ? product.AllowsRecurring : tokenize && product.AllowsTokenization))
                Tokenize(p, null);
            checkout.Payment = p;
            checkout.Status = "PAYMENT_CREATED";
            Settle(p, declined, waitForCapture);

            return ReturnUrl(checkout);
        }
    }

    #endregion

    #region Hosted tokenization

    public object CreateHostedTokenization(JObject request, string origin)
    {
        lock (sync)
        {
            var locale = Str(request, "locale");
            if (locale != null && !Regex.IsMatch(locale, "^[a-z]{2}_[A-Z]{2}$"))
                throw new ApiException(400, "INVALID_VALUE", "locale must read like en_GB.", "locale");

            var tokenization = new HostedTokenization
            {
                Id = Guid.NewGuid().ToString("N"),
                RestrictTo = List<int>(request, "paymentProductFilters.restrictTo.products"),
                Exclude = List<int>(request, "paymentProductFilters.exclude.products")
            };
            tokenizations[tokenization.Id] = tokenization;

            var url = $"{origin}/hostedtokenization/{tokenization.Id}";
            return new { hostedTokenizationId = tokenization.Id, hostedTokenizationUrl = url, partialRedirectUrl = url };
        }
    }

    public bool TokenizationExists(string id)
    {
        lock (sync)
            return tokenizations.ContainsKey(id ?? "");
    }

    /// <summary>The card page's submit: keeps the card under the hosted tokenization id.</summary>
    public object SubmitCard(string id, JObject card)
    {
        lock (sync)
        {
            if (!tokenizations.TryGetValue(id ?? "", out var tokenization))
                throw new ApiException(404, "UNKNOWN_HOSTED_TOKENIZATION_ID", $"No hosted tokenization {id} is known.");
            var parsed = Card.Parse(Str(card, "cardNumber"), Str(card, "expiryDate"), Str(card, "cardholderName"));
            if (!Regex.IsMatch(Str(card, "cvv") ?? "", @"^\d{3,4}$"))
                throw new ApiException(400, "INVALID_CVV", "The security code must have 3 or 4 digits.", "cvv");
            var product = products.FirstOrDefault(p => p.Id == parsed.ProductId && p.PaymentMethod == "card");
            if (product == null || (tokenization.RestrictTo.Count > 0 && !tokenization.RestrictTo.Contains(product.Id)) ||
                tokenization.Exclude.Contains(product.Id))
                throw new ApiException(400, "CARD_NOT_ACCEPTED", "This card brand is not accepted here.", "cardNumber");

            tokenization.Card = parsed;
            return new { success = true, hostedTokenizationId = tokenization.Id };
        }
    }

    #endregion
}
