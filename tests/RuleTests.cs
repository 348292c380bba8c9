/*
 * Checks the pure rules of the Worldline payment plugin through xUnit theories and facts:
 * status-to-state mapping, minor-unit money conversion, request and webhook HMAC signing, the
 * serialized payment reference, metadata and order-guid lookup, operation-to-payment ids, error
 * classification and locale mapping. Most tests call static helpers directly. Manager-level rules
 * run against one shared manager built by reflection. Small helpers build decimals, reference
 * HMACs, error exceptions and minimal payment responses so that each row stays one line of data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using MelveVo.Plugin.Payments.WorldlinePayment;
using MelveVo.Plugin.Payments.WorldlinePayment.Domain;
using MelveVo.Plugin.Payments.WorldlinePayment.Domain.Api;
using MelveVo.Plugin.Payments.WorldlinePayment.Helpers;
using MelveVo.Plugin.Payments.WorldlinePayment.Services;
using Newtonsoft.Json;
using Xunit;
using State = MelveVo.Plugin.Payments.WorldlinePayment.Services.WorldlinePaymentState;

namespace WorldlinePayment.Tests;

public class RuleTests
{
    /// <summary>
    /// Built once per test class load and shared by every test, which holds only while the manager
    /// methods used here keep no per-call state.
    /// </summary>
    private static readonly WorldlinePaymentManager Manager = CreateManager();

    // The rules under test use none of the manager's services: every argument but the settings is null.
    private static WorldlinePaymentManager CreateManager()
    {
        // Single throws if the manager ever gains a second public constructor, so this setup fails
        // loudly instead of picking one silently.
        var ctor = typeof(WorldlinePaymentManager).GetConstructors().Single();
        // Matches parameters by type, so the constructor's argument order does not matter here.
        return (WorldlinePaymentManager)ctor.Invoke(ctor.GetParameters()
            .Select(p => p.ParameterType == typeof(WorldlinePaymentSettings) ? new WorldlinePaymentSettings() : null).ToArray());
    }

    /// <summary>
    /// The same 32 hex digits in a bare form with no hyphens, so the merchant-reference scan can be
    /// tested on a plain hex run.
    /// </summary>
    private const string Guid1 = "0123456789abcdef0123456789abcdef";
    /// <summary>
    /// Hyphenated form, used only as metadata, so a result equal to it proves the metadata won over
    /// the reference.
    /// </summary>
    private const string Guid2 = "fedcba98-7654-3210-fedc-ba9876543210";

    /// <summary>
    /// Invariant culture keeps "12.34" parsing as twelve point three four on machines whose culture
    /// uses a decimal comma.
    /// </summary>
    private static decimal D(string s) => decimal.Parse(s, CultureInfo.InvariantCulture);

    /// <summary>
    /// Independent Base64 HMAC-SHA256 over UTF-8 text that serves as the expected value against
    /// which the production signer is compared.
    /// </summary>
    private static string Hmac(string secret, string data) =>
        Convert.ToBase64String(HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(data)));

    /// <summary>
    /// Keeps both the parsed error object and the raw body, as the exception constructor takes
    /// both.
    /// </summary>
    private static WorldlineException Error(int status, string body) =>
        new(status, JsonConvert.DeserializeObject<WorldlineErrorResponse>(body), body);

    /// <summary>
    /// Sets only status, status category, merchant parameters and merchant reference; every
    /// argument defaults to null so each test names just what it varies.
    /// </summary>
    private static WorldlinePaymentResponse Payment(string status = null, string category = null, string parameters = null, string reference = null) => new()
    {
        Status = status,
        StatusOutput = new() { StatusCategory = category },
        PaymentOutput = new() { References = new() { MerchantParameters = parameters, MerchantReference = reference } }
    };

    /// <summary>
    /// A recognised status wins even against a conflicting category, and is compared trimmed and
    /// case-insensitively, e.g. " captured " with UNSUCCESSFUL is Paid. Only an unknown or empty
    /// status falls back to the category: COMPLETED gives Paid, PENDING_MERCHANT Authorized,
    /// REFUNDED Refunded, UNSUCCESSFUL Failed, PENDING_CONNECT_OR_3RD_PARTY Pending, and anything
    /// else Open.
    /// </summary>
    [Theory]
    [InlineData("CAPTURED", null, State.Paid)]
    [InlineData(" captured ", "UNSUCCESSFUL", State.Paid)]
    [InlineData("PENDING_CAPTURE", null, State.Authorized)]
    [InlineData("CAPTURE_REQUESTED", null, State.CaptureRequested)]
    [InlineData("REFUNDED", null, State.Refunded)]
    [InlineData("refund_requested", null, State.Refunded)]
    [InlineData("REJECTED", null, State.Failed)]
    [InlineData("Cancelled", null, State.Failed)]
    [InlineData("CREATED", "COMPLETED", State.Open)]
    [InlineData("REDIRECTED", null, State.Open)]
    [InlineData("PENDING_PAYMENT", null, State.Pending)]
    [InlineData("PENDING_FRAUD_APPROVAL", null, State.Pending)]
    [InlineData("SOMETHING_NEW", "COMPLETED", State.Paid)]
    [InlineData(null, " pending_merchant ", State.Authorized)]
    [InlineData("", "REFUNDED", State.Refunded)]
    [InlineData("X", "UNSUCCESSFUL", State.Failed)]
    [InlineData("X", "PENDING_CONNECT_OR_3RD_PARTY", State.Pending)]
    [InlineData("X", "WHATEVER", State.Open)]
    public void GetState_KnownStatusWinsIgnoringCaseElseCategoryDecides(string status, string category, State expected)
        => Assert.Equal(expected, WorldlinePaymentStatus.GetState(status, category));

    /// <summary>
    /// Success covers Paid, CaptureRequested and Refunded; failure covers only Failed here; started
    /// is success plus Pending, so REJECTED and CREATED both count as not started.
    /// </summary>
    [Theory]
    [InlineData("CAPTURED", null, true, false, true)]
    [InlineData("CAPTURE_REQUESTED", null, true, false, true)]
    [InlineData("REFUNDED", null, true, false, true)]
    [InlineData(null, "COMPLETED", true, false, true)]
    [InlineData("PENDING_PAYMENT", null, false, false, true)]
    [InlineData("REJECTED", null, false, true, false)]
    [InlineData("CREATED", null, false, false, false)]
    public void PaymentPredicates_FollowItsState(string status, string category, bool success, bool failure, bool started)
    {
        var payment = Payment(status, category);
        Assert.Equal(success, WorldlinePaymentStatus.IsSuccess(payment));
        Assert.Equal(failure, WorldlinePaymentStatus.IsFailure(payment));
        Assert.Equal(started, WorldlinePaymentStatus.IsStarted(payment));
    }

    /// <summary>
    /// Null payments and absent amounts must degrade to neutral values (Open, not started, null,
    /// zero) rather than throw.
    /// </summary>
    [Fact]
    public void MissingInput_IsOpenNotStartedWithoutOrderGuidOrAmount()
    {
        Assert.Equal(State.Open, WorldlinePaymentStatus.GetState((WorldlinePaymentResponse)null));
        Assert.False(WorldlinePaymentStatus.IsStarted(null));
        Assert.Null(Manager.GetMetadata(null, "Worldline-OrderGuid"));
        Assert.Null(Manager.GetOrderGuid(null));
        Assert.Equal(0m, new WorldlineAmountOfMoney { CurrencyCode = "EUR" }.ToDecimal());
    }

    /// <summary>
    /// Rounding is half away from zero in the currency's own minor units: 10.005 EUR gives 1001 and
    /// -10.005 gives -1001, 1500.5 JPY with zero decimals gives 1501, 1.2345 KWD with three
    /// decimals gives 1235. Currency codes are trimmed and case-insensitive, and a null code falls
    /// back to two decimals (7.125 gives 713).
    /// </summary>
    [Theory]
    [InlineData("12.34", "EUR", 2, 1234, "12.34")]
    [InlineData("10.005", "EUR", 2, 1001, "10.01")]
    [InlineData("-10.005", "eur", 2, -1001, "-10.01")]
    [InlineData("1500.5", " jpy ", 0, 1501, "1501")]
    [InlineData("1.2345", "KWD", 3, 1235, "1.235")]
    [InlineData("7.125", null, 2, 713, "7.13")]
    public void Amounts_UseCurrencyMinorUnitsRoundingHalfAwayFromZero(string amount, string currency, int decimals, long minor, string rounded)
    {
        // All five conversions must agree, so a row also shows that converting to minor units and
        // back yields the rounded amount.
        Assert.Equal(decimals, WorldlineAmountOfMoney.GetDecimals(currency));
        Assert.Equal(minor, WorldlineAmountOfMoney.ToMinorUnits(D(amount), currency));
        Assert.Equal(D(rounded), WorldlineAmountOfMoney.RoundAmount(D(amount), currency));
        Assert.Equal(D(rounded), WorldlineAmountOfMoney.FromMinorUnits(minor, currency));
        Assert.Equal(D(rounded), new WorldlineAmountOfMoney { Amount = minor, CurrencyCode = currency }.ToDecimal());
    }

    /// <summary>
    /// The signed text is the upper-cased method, content type, date, then only X-GCS headers as
    /// lower-cased name:value lines in name order, then the path with its query percent-decoded,
    /// each ending in a newline. Accept is left out.
    /// </summary>
    [Fact]
    public void DataToSign_HasUpperMethodSortedLowerGcsHeadersAndUnescapedQuery()
    {
        // Mixed-case names and an unsorted order prove the lower-casing and sorting. The padded
        // value containing CRLF must come out trimmed with the line break turned into one space.
        var headers = new Dictionary<string, string>
        {
            ["X-GCS-ServerMetaInfo"] = "meta", ["Accept"] = "application/json",
            ["x-gcs-Idempotence-Key"] = " key\r\nnext ", ["X-GCS-ClientMetaInfo"] = "client"
        };
        // Content type is passed separately, so the Accept header in the dictionary plays no part
        // in the output.
        var data = WorldlineSignature.BuildDataToSign("post", "application/json", "Fri, 06 Jun 2014 13:39:43 GMT", headers,
            new Uri("https://wl.test/v2/M1/hostedcheckouts?a=b%20c&d=1"));
        Assert.Equal("POST\napplication/json\nFri, 06 Jun 2014 13:39:43 GMT\nx-gcs-clientmetainfo:client\n"
            + "x-gcs-idempotence-key:key next\nx-gcs-servermetainfo:meta\n/v2/M1/hostedcheckouts?a=b c&d=1\n", data);
    }

    [Fact]
    public void Authorization_IsGcsV1HmacOfBase64HmacSha256()
    {
        // Sign must equal the local Hmac helper, i.e. Base64 of HMAC-SHA256 keyed by the UTF-8
        // secret.
        Assert.Equal(Hmac("s3cret", "GET\n\nnow\n/v2/x\n"), WorldlineSignature.Sign("GET\n\nnow\n/v2/x\n", "s3cret"));
        // Worldline's published v1HMAC example.
        Assert.Equal("GCS v1HMAC:5e45c937b9db33ae:J5LjfSBvrQNhu7gG0gvifZt+IWNDReGCmHmBmth6ueI=",
            WorldlineSignature.BuildAuthorization(" 5e45c937b9db33ae ", "I42Zf4pVnRdroHfuHnRiJjJ2B6+22h0yQt/R3nZR8Xg=", "GET", "",
                "Fri, 06 Jun 2014 13:39:43 GMT", null, new Uri("http://api.connect.worldline-solutions.com:8080/v1/9991/tokens/123456789")));
    }

    /// <summary>
    /// The secret is trimmed (" whsec " still validates), while a blank secret, a blank or empty
    /// signature, a different secret or a single changed body byte all fail. A null signature
    /// column means the correct HMAC of the original body is used.
    /// </summary>
    [Theory]
    [InlineData(" whsec ", "{\"id\":1}", null, true)]
    [InlineData("whsec", "{\"id\":1}", " ", false)]
    [InlineData("other", "{\"id\":1}", null, false)]
    [InlineData("whsec", "{\"id\":2}", null, false)]
    [InlineData("whsec", "{\"id\":1}", "", false)]
    [InlineData(" ", "{\"id\":1}", null, false)]
    public void WebhookSignature_HoldsOnlyForTheSecretAndUntouchedBody(string secret, string body, string signature, bool expected)
        => Assert.Equal(expected, WorldlineSignature.IsWebhookSignatureValid(Encoding.UTF8.GetBytes(body),
            signature ?? Hmac("whsec", "{\"id\":1}"), secret));

    /// <summary>
    /// The URL contains "|", "%41" and a space, so the round trip shows the separator and escapes
    /// inside a value survive serialization. The second row shows that null mac and URL come back
    /// null.
    /// </summary>
    [Theory]
    [InlineData("hc", "123", "mac-1", "https://pay.example/x?a=1&b=2|3%41 z")]
    [InlineData("pay", "4567_0", null, null)]
    public void PaymentReference_SurvivesSerializeAndParse(string kind, string id, string mac, string url)
    {
        var reference = new WorldlinePaymentReference { Kind = kind, Id = id, ReturnMac = mac, RedirectUrl = url };
        // Parse must invert Serialize exactly, so every field is compared as one tuple.
        var parsed = WorldlinePaymentReference.Parse(reference.Serialize());
        Assert.Equal((kind, id, mac, url), (parsed.Kind, parsed.Id, parsed.ReturnMac, parsed.RedirectUrl));
        Assert.True(parsed.Matches(reference));
        Assert.False(parsed.Matches(null));
    }

    /// <summary>
    /// Null, a value with no separator, an empty or blank id, and an unknown kind all parse to null
    /// rather than to a partial reference.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("garbage")]
    [InlineData("hc|")]
    [InlineData("hc| |mac")]
    [InlineData("xx|123")]
    public void PaymentReference_ParseRejectsUnusableValues(string value) => Assert.Null(WorldlinePaymentReference.Parse(value));

    /// <summary>
    /// Kind is recognised case-insensitively ("PAY" is usable). A blank id, an unknown kind or a
    /// null kind makes the reference empty, and an empty reference serializes to null.
    /// </summary>
    [Theory]
    [InlineData("PAY", "1", false)]
    [InlineData("hc", " ", true)]
    [InlineData("xx", "1", true)]
    [InlineData(null, "1", true)]
    public void PaymentReference_WithoutIdOrKnownKindIsEmptyAndSerializesToNull(string kind, string id, bool empty)
    {
        var reference = new WorldlinePaymentReference { Kind = kind, Id = id };
        Assert.Equal(empty, reference.IsEmpty);
        Assert.Equal(empty, reference.Serialize() == null);
    }

    /// <summary>
    /// Matching compares kind and id ignoring case on both, so "hc"/"ABC" matches "HC"/"abc", but
    /// any difference in kind or id digits fails.
    /// </summary>
    [Theory]
    [InlineData("hc", "ABC", "HC", "abc", true)]
    [InlineData("hc", "123", "pay", "123", false)]
    [InlineData("hc", "123", "hc", "124", false)]
    public void PaymentReference_MatchesOnKindAndIdIgnoringCase(string kind, string id, string otherKind, string otherId, bool expected)
        => Assert.Equal(expected, new WorldlinePaymentReference { Kind = kind, Id = id }.Matches(new() { Kind = otherKind, Id = otherId }));

    /// <summary>
    /// Merchant parameters may be ";" or "&amp;" separated pairs, with "&amp;amp;" and percent
    /// escapes decoded, or a JSON object. Keys match case-insensitively and values are trimmed; an
    /// empty value, a missing key and null parameters all give null.
    /// </summary>
    [Theory]
    [InlineData("Worldline-OrderGuid=g;Worldline-StoreId=3", "Worldline-StoreId", "3")]
    [InlineData("worldline-storeid= 3 ", "Worldline-StoreId", "3")]
    [InlineData("a=1&amp;b=x%20y", "b", "x y")]
    [InlineData("{\"Worldline-Mode\":\"vault\"}", "Worldline-Mode", "vault")]
    [InlineData("Worldline-Mode=", "Worldline-Mode", null)]
    [InlineData("Worldline-Mode=vault", "Other", null)]
    [InlineData(null, "Worldline-Mode", null)]
    public void GetMetadata_ReadsKeyValuePairsOrJsonCaseInsensitively(string parameters, string key, string expected)
        => Assert.Equal(expected, Manager.GetMetadata(Payment(parameters: parameters), key));

    /// <summary>
    /// A valid guid in metadata wins; an invalid one falls back to a 32-hex run in the merchant
    /// reference, with or without surrounding text like "order-" or "-2". A 33-hex run ("a" plus
    /// the bare guid) and non-hex references give null.
    /// </summary>
    [Theory]
    [InlineData("Worldline-OrderGuid=" + Guid2 + ";Worldline-StoreId=1", "ref-" + Guid1, Guid2)]
    [InlineData("Worldline-OrderGuid=not-a-guid", "order-" + Guid1, Guid1)]
    [InlineData(null, Guid1 + "-2", Guid1)]
    [InlineData(null, "a" + Guid1, null)]
    [InlineData(null, "order-42", null)]
    [InlineData(null, null, null)]
    public void GetOrderGuid_PrefersMetadataThen32HexInMerchantReference(string parameters, string reference, string expected)
        => Assert.Equal(expected == null ? null : Guid.Parse(expected), Manager.GetOrderGuid(Payment(parameters: parameters, reference: reference)));

    /// <summary>
    /// Input is trimmed first. The ten- and twelve-digit ids map to different payment ids, while
    /// the nine-digit id and the underscore form come back unchanged. Null and blank input give
    /// null.
    /// </summary>
    [Theory]
    [InlineData(" 123456789001 ", "123456789000")]
    [InlineData("1234567807", "1234567800")]
    [InlineData("123456789", "123456789")]
    [InlineData(" 3254564310_0 ", "3254564310_0")]
    [InlineData(null, null)]
    [InlineData("   ", null)]
    public void GetPaymentId_MapsAnOperationIdToItsPaymentId(string operationId, string expected)
        => Assert.Equal(expected, Manager.GetPaymentId(operationId));

    /// <summary>
    /// 400 is validation, 401 and 403 are unauthorized, 404 is not found, and other codes such as
    /// 402 set none of the three flags.
    /// </summary>
    [Theory]
    [InlineData(400, true, false, false)]
    [InlineData(401, false, true, false)]
    [InlineData(403, false, true, false)]
    [InlineData(404, false, false, true)]
    [InlineData(402, false, false, false)]
    public void WorldlineException_ClassifiesByHttpStatus(int status, bool validation, bool unauthorized, bool notFound)
    {
        var exception = new WorldlineException(status, "x");
        Assert.Equal((validation, unauthorized, notFound), (exception.IsValidation, exception.IsUnauthorized, exception.IsNotFound));
    }

    /// <summary>
    /// Concerns is a case-insensitive prefix test on trimmed error property names, so "customer"
    /// fails because the name starts with "order.", and a blank prefix matches nothing.
    /// </summary>
    [Theory]
    [InlineData("order.customer", true)]
    [InlineData("ORDER.CUSTOMER.BILLINGADDRESS.CITY", true)]
    [InlineData("order.shipping", false)]
    [InlineData("customer", false)]
    [InlineData(" ", false)]
    public void WorldlineException_ConcernsMatchesPropertyNamePrefixes(string prefix, bool expected)
    {
        // The first error has no propertyName, so a match can only come from the second entry.
        const string body = "{\"errorId\":\"e1\",\"errors\":[{\"id\":\"MISSING\"},{\"propertyName\":\" order.customer.billingAddress.city \"}]}";
        Assert.Equal(expected, Error(400, body).Concerns(prefix));
    }

    [Fact]
    public void WorldlineException_CarriesDeclinedPaymentOrRefundFromBody()
    {
        // A declined payment is read from paymentResult.payment, and errorId is exposed alongside
        // it.
        const string paid = "{\"errorId\":\"e2\",\"errors\":[{\"id\":\"DECLINED\"}],\"paymentResult\":{\"payment\":{\"id\":\"999_0\",\"status\":\"REJECTED\"}}}";
        var declined = Error(402, paid);
        Assert.Equal(("999_0", "e2"), (declined.DeclinedPayment.Id, declined.ErrorId));
        Assert.True(WorldlinePaymentStatus.IsFailure(declined.DeclinedPayment));
        Assert.True(declined.IsDeclined);

        // A body with only refundResult fills DeclinedRefund and leaves DeclinedPayment null.
        const string refund = "{\"refundResult\":{\"id\":\"r1\",\"status\":\"REJECTED\"}}";
        var refused = Error(402, refund);
        Assert.Equal("r1", refused.DeclinedRefund.Id);
        Assert.Null(refused.DeclinedPayment);

        // Non-JSON body with a null error object: neither declined nor concerning any property,
        // without throwing.
        var opaque = new WorldlineException(502, null, "<html>bad gateway</html>");
        Assert.False(opaque.IsDeclined || opaque.Concerns("order"));
    }

    /// <summary>
    /// Output is language, underscore and upper-case region. Hyphens or underscores are accepted
    /// and input is trimmed, and a script such as Hans is dropped. A bare language gets a default
    /// region (fr gives fr_FR, en gives en_GB). A three-letter language, a digit or null gives
    /// null.
    /// </summary>
    [Theory]
    [InlineData("nl-NL", "nl_NL")]
    [InlineData(" de-AT ", "de_AT")]
    [InlineData("en_us", "en_US")]
    [InlineData("zh-Hans-CN", "zh_CN")]
    [InlineData("fr", "fr_FR")]
    [InlineData("en", "en_GB")]
    [InlineData("eng-US", null)]
    [InlineData("e1", null)]
    [InlineData(null, null)]
    public void LocaleMap_GivesLanguageUnderscoreRegionOrNull(string culture, string expected)
        => Assert.Equal(expected, WorldlineLocaleHelper.Map(culture));
}
