// Stands in for Worldline's payment API: its v2 REST calls, hosted checkout and hosted tokenization pages, and webhooks, on 127.0.0.1 with state in memory.
//
// Start:  dotnet run --project stubs/WorldlineServer -- --port 5079
//
// Options (--name value or --name=value), with their defaults:
//   --port 5079                              port on 127.0.0.1
//   --merchant-id StandInMerchant            merchant id: the path segment after /v2/ (another one gets 403)
//   --api-key-id StandInApiKey               key in "Authorization: GCS v1HMAC:<key>:<signature>"
//   --api-secret StandInApiSecret            secret the request signature is checked with (mismatch: 401)
//   --webhook-key-id StandInWebhookKey       sent in the X-GCS-KeyId header of each webhook
//   --webhook-secret StandInWebhookSecret    signs each webhook body: X-GCS-Signature = base64 HMAC-SHA256(secret, raw body)
//   --webhook-url (none)                     endpoint webhooks are posted to; none: nothing is posted
//   --authorization-mode FINAL_AUTHORIZATION used when a request names none: SALE, FINAL_AUTHORIZATION or PRE_AUTHORIZATION
//   --plugin-prefix Worldline-               the plugin's PluginLog.LogPrefix: the return url carries {prefix}HOSTEDCHECKOUTID and
//                                            webhooks {prefix}Signature / {prefix}Key-Id, besides Worldline's own names (empty: only those)
//   --products products.json                 payment products file (default: the one beside the program)
//
// Decline rule: a card number ending in 0002 is declined (payment REJECTED; a payment create answers 402).
// Ids: a payment is NNNNNNNNNN00, its captures, refunds and cancels NNNNNNNNNN01, 02, ...; any of them finds the payment.
// API requests are accepted at any path of the form [anything]/v2/{merchantId}/{resource}; doubled slashes are ignored.
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using Microsoft.AspNetCore.Http.Features;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WorldlineServer;

const string TokenizerScriptPath = "/client/payment/js/hosted-tokenization.min.js";

Options options;
try
{
    options = Options.Parse(args);
}
catch (ArgumentException e)
{
    Console.Error.WriteLine(e.Message);
    return 2;
}

var products = JsonConvert.DeserializeObject<JObject>(File.ReadAllText(options.ProductsFile))["products"]!.ToObject<List<Product>>();
var webhooks = new Webhooks(options);
var ledger = new Ledger(options, products, webhooks.Post);
var tokenizerScript = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "tokenizer.js"));

var builder = WebApplication.CreateBuilder();
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, options.Port));
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();

//API calls: signature and merchant checked, path reduced to /v2/{merchantId}/...
app.Use(async (context, next) =>
{
    var path = Regex.Replace(context.Request.Path.Value ?? "/", "/{2,}", "/");
    var v2 = path.IndexOf("/v2/", StringComparison.Ordinal);
    if (v2 < 0)
    {
        context.Request.Path = path.EndsWith(TokenizerScriptPath, StringComparison.OrdinalIgnoreCase) ? TokenizerScriptPath : path;
        await next();
        return;
    }

    var raw = context.Features.Get<IHttpRequestFeature>()!.RawTarget;
    context.Request.Path = path[v2..];
    var merchant = path[(v2 + 4)..].Split('/')[0];
    var failure = Api.CheckSignature(context.Request, raw, options);
    if (failure != null)
        await Api.Error(new ApiException(401, "MISSING_OR_INVALID_AUTHORIZATION", failure, null, "9002")).ExecuteAsync(context);
    else if (merchant != options.MerchantId)
        await Api.Error(new ApiException(403, "ACCESS_TO_MERCHANT_NOT_ALLOWED", $"The API key has no access to merchant '{merchant}'.", null, "9007")).ExecuteAsync(context);
    else
        await next();

    Console.WriteLine($"{DateTime.Now:HH:mm:ss} {context.Request.Method} {raw} -> {context.Response.StatusCode}");
});
app.UseRouting();

var api = app.MapGroup("/v2/{merchantId}");

api.MapGet("/services/testconnection", (HttpRequest r) => Api.Run(r, 200, _ => new { result = "OK" }));

api.MapGet("/services/paymentproducts", (HttpRequest r) => Api.Run(r, 200, _ => ledger.PaymentProducts(
    Api.Query(r, "countryCode"), Api.Query(r, "currencyCode"),
    string.Equals(Api.Query(r, "isRecurring"), "true", StringComparison.OrdinalIgnoreCase), Api.Origin(r))));

api.MapPost("/hostedcheckouts", (HttpRequest r) => Api.Run(r, 201, body => ledger.CreateHostedCheckout(body, Api.Origin(r)), idempotent: true));
api.MapGet("/hostedcheckouts/{id}", (HttpRequest r, string id) => Api.Run(r, 200, _ => ledger.GetHostedCheckout(id)));

api.MapPost("/hostedtokenizations", (HttpRequest r) => Api.Run(r, 201, body => ledger.CreateHostedTokenization(body, Api.Origin(r))));

api.MapPost("/payments", (HttpRequest r) => Api.Run(r, 201, ledger.CreatePayment, idempotent: true));
api.MapGet("/payments/{id}/details", (HttpRequest r, string id) => Api.Run(r, 200, _ => ledger.Details(id)));
api.MapPost("/payments/{id}/auth", (HttpRequest r, string id) => Api.Run(r, 201, body => ledger.Subsequent(id, body), idempotent: true));
api.MapPost("/payments/{id}/captures", (HttpRequest r, string id) => Api.Run(r, 201, body => ledger.Capture(id, body)));
api.MapPost("/payments/{id}/refunds", (HttpRequest r, string id) => Api.Run(r, 201, body => ledger.Refund(id, body)));
api.MapPost("/payments/{id}/cancel", (HttpRequest r, string id) => Api.Run(r, 200, body => ledger.Cancel(id, body)));

api.MapDelete("/tokens/{id}", (HttpRequest r, string id) => Api.Run(r, 204, _ =>
{
    ledger.DeleteToken(id);
    return null;
}));

//browser side: hosted checkout page, card entry page, tokenizer script, logos
app.MapGet("/hostedcheckout/{id}", (string id) => Pages.Checkout(ledger, id));
app.MapPost("/hostedcheckout/{id}", async (HttpRequest r, string id) =>
{
    var form = await r.ReadFormAsync();
    try
    {
        return Results.Redirect(ledger.CompleteCheckout(id, form["action"], form["productId"], form["cardNumber"], form["expiryDate"]));
    }
    catch (ApiException e)
    {
        return Pages.Message("Hosted checkout", e.Message, e.Status);
    }
});

app.MapGet("/hostedtokenization/{id}", (string id) => ledger.TokenizationExists(id)
    ? Pages.CardEntry(id)
    : Pages.Message("Card entry", $"No hosted tokenization {id} is known.", 404));
app.MapPost("/hostedtokenization/{id}/card", async (HttpRequest r, string id) =>
{
    try
    {
        return Api.Json(200, ledger.SubmitCard(id, await Api.ReadBody(r)));
    }
    catch (ApiException e)
    {
        return Api.Json(e.Status, new { success = false, error = new { message = e.Message } });
    }
});

// The tokenizer script comes from this server with an open CORS header rather than from
// Worldline's own hosts, so a shop page that loads it under any prefix ending in the script path
// gets this local copy.
app.MapGet(TokenizerScriptPath, (HttpResponse response) =>
{
    response.Headers.AccessControlAllowOrigin = "*";
    return Results.Text(tokenizerScript, "application/javascript", Encoding.UTF8);
});

app.MapGet("/logos/{id:int}.svg", (int id) => products.FirstOrDefault(p => p.Id == id) is { } product
    ? Results.Text(Pages.Logo(product), "image/svg+xml", Encoding.UTF8)
    : Results.NotFound());

app.MapFallback(() => Api.Error(new ApiException(404, "UNKNOWN_RESOURCE", "No such resource.")));

_ = webhooks.RunAsync(app.Lifetime.ApplicationStopping);
Console.WriteLine($"Worldline stand-in on http://127.0.0.1:{options.Port}/ merchant '{options.MerchantId}', API key '{options.ApiKeyId}', " +
                  $"default authorization mode {options.AuthorizationMode}, webhooks {(string.IsNullOrEmpty(options.WebhookUrl) ? "off" : "to " + options.WebhookUrl)}");
app.Run();
return 0;

namespace WorldlineServer
{
    sealed class Options
    {
        public int Port { get; private set; } = 5079;
        public string MerchantId { get; private set; } = "StandInMerchant";
        public string ApiKeyId { get; private set; } = "StandInApiKey";
        public string ApiSecret { get; private set; } = "StandInApiSecret";
        public string WebhookKeyId { get; private set; } = "StandInWebhookKey";
        public string WebhookSecret { get; private set; } = "StandInWebhookSecret";
        public string WebhookUrl { get; private set; }
        public string AuthorizationMode { get; private set; } = "FINAL_AUTHORIZATION";
        public string PluginPrefix { get; private set; } = "Worldline-";
        public string ProductsFile { get; private set; } = Path.Combine(AppContext.BaseDirectory, "products.json");

        public static Options Parse(string[] args)
        {
            var o = new Options();
            for (var i = 0; i < args.Length; i++)
            {
                var name = args[i];
                string value;
                var equals = name.IndexOf('=');
                if (equals > 0)
                    (name, value) = (name[..equals], name[(equals + 1)..]);
                else if (i + 1 < args.Length)
                    value = args[++i];
                else
                    throw new ArgumentException($"Option {name} needs a value.");

                switch (name)
                {
                    case "--port" when int.TryParse(value, out var port) && port is > 0 and < 65536: o.Port = port; break;
                    case "--merchant-id": o.MerchantId = value; break;
                    case "--api-key-id": o.ApiKeyId = value; break;
                    case "--api-secret": o.ApiSecret = value; break;
                    case "--webhook-key-id": o.WebhookKeyId = value; break;
                    case "--webhook-secret": o.WebhookSecret = value; break;
                    case "--webhook-url": o.WebhookUrl = string.IsNullOrWhiteSpace(value) ? null : value; break;
                    case "--authorization-mode" when value.ToUpperInvariant() is "SALE" or "FINAL_AUTHORIZATION" or "PRE_AUTHORIZATION":
                        o.AuthorizationMode = value.ToUpperInvariant(); break;
                    case "--plugin-prefix": o.PluginPrefix = value; break;
                    case "--products": o.ProductsFile = value; break;
                    default: throw new ArgumentException($"Unknown option or bad value: {name} {value} (options: see the top of Program.cs).");
                }
            }

            return o;
        }
    }

    /// <summary>A JSON answer that can be kept and replayed for an idempotence key.</summary>
    sealed record JsonOut(int Status, string Body) : IResult
    {
        public string ReplayedAt { get; init; }

        public async Task ExecuteAsync(HttpContext context)
        {
            context.Response.StatusCode = Status;
            if (ReplayedAt != null)
                context.Response.Headers["X-GCS-Idempotence-Request-Timestamp"] = ReplayedAt;
            if (Body != null)
            {
                context.Response.ContentType = "application/json; charset=utf-8";
                await context.Response.WriteAsync(Body);
            }
        }
    }

    static class Api
    {
        static readonly Dictionary<string, (JsonOut Answer, string At)> Replays = new();

        public static string Origin(HttpRequest r) => $"{r.Scheme}://{r.Host}";

        public static string Query(HttpRequest r, string name) => string.IsNullOrWhiteSpace(r.Query[name]) ? null : r.Query[name].ToString().Trim();

        public static JsonOut Json(int status, object body) => new(status, body == null ? null : JsonConvert.SerializeObject(body, Ledger.JsonSettings));

        public static JsonOut Error(ApiException e) => Json(e.Status, new
        {
            errorId = Guid.NewGuid().ToString(),
            errors = new[] { e.Error },
            paymentResult = e.PaymentResult
        });

        public static async Task<JObject> ReadBody(HttpRequest r)
        {
            using var reader = new StreamReader(r.Body, Encoding.UTF8);
            var text = await reader.ReadToEndAsync();
            if (string.IsNullOrWhiteSpace(text))
                return new JObject();
            try
            {
                using var json = new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None };
                return JToken.ReadFrom(json) as JObject ?? throw new ApiException(400, "INVALID_JSON", "The body must be a JSON object.");
            }
            catch (JsonException e)
            {
                throw new ApiException(400, "INVALID_JSON", "The body is not valid JSON: " + e.Message);
            }
        }

        /// <summary>Runs one API call; a create call with X-GCS-Idempotence-Key answers a repeated key with the first answer.</summary>
        public static async Task<IResult> Run(HttpRequest r, int okStatus, Func<JObject, object> work, bool idempotent = false)
        {
            var key = idempotent ? r.Headers["X-GCS-Idempotence-Key"].ToString().Trim() : "";
            var replayKey = r.Path + "|" + key;
            if (key != "")
                lock (Replays)
                    if (Replays.TryGetValue(replayKey, out var replay))
                        return replay.Answer with { ReplayedAt = replay.At };

            JsonOut answer;
            try
            {
                answer = Json(okStatus, work(await ReadBody(r)));
            }
            catch (ApiException e)
            {
                answer = Error(e);
            }

            if (key != "")
                lock (Replays)
                    Replays.TryAdd(replayKey, (answer, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString()));
            return answer;
        }

        /// <summary>
        /// Checks "Authorization: GCS v1HMAC:key:signature" against HMAC-SHA256(secret) of: method LF content type LF Date LF
        /// the x-gcs-* headers (lower-cased, sorted, "name:value" LF each) then the path and the unescaped query LF.
        /// Returns null when it matches, else what is wrong.
        /// </summary>
        public static string CheckSignature(HttpRequest r, string rawTarget, Options o)
        {
            var authorization = r.Headers.Authorization.ToString();
            var parts = authorization.StartsWith("GCS ", StringComparison.Ordinal) ? authorization[4..].Split(':') : Array.Empty<string>();
            if (parts.Length != 3 || parts[0] != "v1HMAC")
                return "The Authorization header is missing or not of the form 'GCS v1HMAC:<apiKeyId>:<signature>'.";
            if (parts[1] != o.ApiKeyId)
                return $"The API key id '{parts[1]}' is not known.";

            var date = r.Headers.Date.ToString();
            if (!DateTimeOffset.TryParseExact(date, "r", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var sent))
                return "The Date header is missing or not in RFC 1123 form.";
            if ((DateTimeOffset.UtcNow - sent).Duration() > TimeSpan.FromMinutes(15))
                return "The Date header is more than 15 minutes off.";

            var uri = new Uri("http://stand-in" + (rawTarget.StartsWith('/') ? rawTarget : "/" + rawTarget));
            var data = new StringBuilder();
            data.Append(r.Method.ToUpperInvariant()).Append('\n');
            data.Append(r.Headers.ContentType.ToString()).Append('\n');
            data.Append(date).Append('\n');
            foreach (var header in r.Headers
                         .Where(h => h.Key.StartsWith("x-gcs-", StringComparison.OrdinalIgnoreCase))
                         .Select(h => (Name: h.Key.ToLowerInvariant(), Value: Regex.Replace(h.Value.ToString(), @"\r?\n|\r", " ").Trim()))
                         .OrderBy(h => h.Name, StringComparer.Ordinal))
                data.Append(header.Name).Append(':').Append(header.Value).Append('\n');
            data.Append(uri.LocalPath).Append(Uri.UnescapeDataString(uri.Query)).Append('\n');

            var expected = Encoding.UTF8.GetBytes(Sign(Encoding.UTF8.GetBytes(data.ToString()), o.ApiSecret));
            return CryptographicOperations.FixedTimeEquals(expected, Encoding.UTF8.GetBytes(parts[2]))
                ? null
                : "The signature does not match the request (wrong API secret, or the signed data differs).";
        }

        public static string Sign(byte[] data, string secret)
        {
            using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret));
            return Convert.ToBase64String(hmac.ComputeHash(data));
        }
    }

    /// <summary>Posts webhook events one after another to the configured endpoint; a failed post is logged, not retried.</summary>
    sealed class Webhooks(Options o)
    {
        static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
        //like Worldline's, a webhook leaves a moment after the change, not before the customer is back in the shop
        static readonly TimeSpan Delay = TimeSpan.FromSeconds(1);
        readonly Channel<(string Type, byte[] Body, DateTime Due)> queue = Channel.CreateUnbounded<(string, byte[], DateTime)>();

        public void Post(string type, object payment, object refund)
        {
            if (string.IsNullOrWhiteSpace(o.WebhookUrl))
                return;
            var body = JsonConvert.SerializeObject(new
            {
                apiVersion = "v1",
                created = DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fffzzz", CultureInfo.InvariantCulture),
                id = Guid.NewGuid().ToString(),
                merchantId = o.MerchantId,
                payment,
                refund,
                type
            }, Ledger.JsonSettings);
            queue.Writer.TryWrite((type, Encoding.UTF8.GetBytes(body), DateTime.UtcNow + Delay));
        }

        public async Task RunAsync(CancellationToken stopping)
        {
            try
            {
                await foreach (var (type, body, due) in queue.Reader.ReadAllAsync(stopping))
                {
                    if (due > DateTime.UtcNow)
                        await Task.Delay(due - DateTime.UtcNow, stopping);
                    try
                    {
                        using var message = new HttpRequestMessage(HttpMethod.Post, o.WebhookUrl) { Content = new ByteArrayContent(body) };
                        message.Content.Headers.TryAddWithoutValidation("Content-Type", "application/json");
                        var signature = Api.Sign(body, o.WebhookSecret);
                        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                        {
                            ["X-GCS-Signature"] = signature,
                            ["X-GCS-KeyId"] = o.WebhookKeyId
                        };
                        if (!string.IsNullOrEmpty(o.PluginPrefix))
                        {
                            headers.TryAdd(o.PluginPrefix + "Signature", signature);
                            headers.TryAdd(o.PluginPrefix + "Key-Id", o.WebhookKeyId);
                        }
                        foreach (var (name, value) in headers)
                            message.Headers.TryAddWithoutValidation(name, value);

                        using var response = await Http.SendAsync(message, stopping);
                        Console.WriteLine($"{DateTime.Now:HH:mm:ss} webhook {type} -> {o.WebhookUrl}: {(int)response.StatusCode}" +
                                          (response.IsSuccessStatusCode ? "" : " (not retried)"));
                    }
                    catch (Exception e) when (!stopping.IsCancellationRequested)
                    {
                        Console.WriteLine($"{DateTime.Now:HH:mm:ss} webhook {type} -> {o.WebhookUrl} failed: {e.Message} (not retried)");
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
        }
    }
}
