/*
 * Sends signed HTTP requests to the Worldline REST API and turns the replies into typed domain
 * objects or a WorldlineException. Each public method builds a resource path, escaping IDs with
 * EscapeId or adding a query from BuildQueryString, and passes it to SendAsync. SendAsync checks
 * the credentials, serializes the body, adds the meta-info, idempotence, Date and Authorization
 * headers, sends with a timeout, retries once on HTTP 429 and then deserializes. The constructor
 * fixes the debug flag and loggers for the instance, and every request shares the static
 * serializer settings and the lazily built meta-info value.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.WorldlinePayment.Domain;
using MelveVo.Plugin.Payments.WorldlinePayment.Domain.Api;
using MelveVo.Plugin.Payments.WorldlinePayment.Helpers;
using Nop.Core.Http;
using Nop.Services.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Linq;
using System.Collections.Generic;

namespace MelveVo.Plugin.Payments.WorldlinePayment.Services
{
    /// <summary>
    /// Client for the Worldline REST API:
    /// {ApiBaseUrl}{apiVersionPath}{MerchantId}/{resource}
    /// </summary>
    public class WorldlineApiClient : IWorldlineApiClient
    {
        #region Fields

        /// <summary>
        /// Applies to each attempt on its own, so a request that gets a 429 and is retried can take
        /// up to about 30 + 10 + 30 seconds.
        /// </summary>
        private const int RequestTimeoutSeconds = 30;
        private const string JsonMediaType = "application/json";
        /// <summary>
        /// Both this header and the idempotence header are sent and also fed into the signature, so
        /// any change to their values must happen before signing.
        /// </summary>
        private const string ClientMetaInfoHeader = "X-GCS-ServerMetaInfo";
        private const string IdempotenceKeyHeader = "X-GCS-Idempotence-Key";

        private readonly IHttpClientFactory _httpClientFactory;
        private readonly ILogger _logger;
        private readonly bool _showDebugInfo;
        private readonly ZENDATRALogger _zendatraLogger;

        /// <summary>
        /// Null properties are left out of outgoing bodies, and DateParseHandling.None keeps
        /// date-like strings as plain strings when reading.
        /// </summary>
        private static readonly JsonSerializerSettings _jsonSettings = new()
        {
            NullValueHandling = NullValueHandling.Ignore,
            DateFormatHandling = DateFormatHandling.IsoDateFormat,
            DateTimeZoneHandling = DateTimeZoneHandling.Utc,
            DateParseHandling = DateParseHandling.None
        };

        /// <summary>
        /// Built once on the first request and then reused, so every request carries the same
        /// Base64 value in both the header and the signature.
        /// </summary>
        private static readonly System.Lazy<string> _clientMetaInfo = new(BuildClientMetaInfo);

        #endregion

        #region Ctor

        public WorldlineApiClient(IHttpClientFactory httpClientFactory, ILogger logger, WorldlinePaymentSettings worldlinePaymentSettings,
            ZENDATRALogger zendatraLogger)
        {
            _httpClientFactory = httpClientFactory;
            _logger = logger;
            // The debug flag is read once here, so changing the setting later has no effect on an
            // instance that already exists.
            _showDebugInfo = worldlinePaymentSettings.showDebugInfo;
            _zendatraLogger = zendatraLogger;
        }

        #endregion

        #region Utilities

        /// <summary>
        /// Returns without logging when debug is off or no logger was injected; callers also check
        /// the flag first so they skip building the message.
        /// </summary>
        private async Task LogDebugAsync(string message)
        {
            if (!_showDebugInfo || _zendatraLogger is null)
                return;
            await _zendatraLogger.LogMessageAsync(message);
        }

        /// <summary>
        /// Keeps the first 5 and last 4 characters only when the key has more than 9, so at least
        /// one character stays hidden; a 12-character key "ABCDEFGHIJKL" becomes "ABCDE....IJKL",
        /// and any key of 9 or fewer becomes "&lt;short&gt;".
        /// </summary>
        private static string MaskApiKey(string apiKey)
        {
            if (string.IsNullOrEmpty(apiKey))
                return "null";
            return apiKey.Length > 9 ? apiKey[..5] + "...." + apiKey[^4..] : "<short>";
        }

        /// <summary>
        /// Uses status 401 even though no request was sent, so callers can treat missing
        /// configuration like rejected credentials.
        /// </summary>
        private static void EnsureCredentials(WorldlineCredentials credentials)
        {
            if (credentials == null || !credentials.IsComplete)
                throw new WorldlineException(401, "Worldline is not configured: set the API key, API secret and merchant ID.");
        }

        /// <summary>
        /// Trims and then percent-encodes the value so characters such as "/" or "?" cannot change
        /// the path; " 12/3 " becomes "12%2F3", and a null or blank value throws with status 400.
        /// </summary>
        private static string EscapeId(string value, string name)
        {
            if (string.IsNullOrWhiteSpace(value))
                throw new WorldlineException(400, $"Missing required parameter {name}.");
            return Uri.EscapeDataString(value.Trim());
        }

        private static string BuildClientMetaInfo()
        {
            var info = new JObject
            {
                ["platformIdentifier"] = $"{Environment.OSVersion.Platform}/{Environment.OSVersion.Version};CLR/{Environment.Version}",
                ["sdkIdentifier"] = WorldlineDefaults.SdkIdentifier,
                ["sdkCreator"] = WorldlineDefaults.Integrator,
                ["integrator"] = WorldlineDefaults.Integrator,
                ["shoppingCartExtension"] = new JObject
                {
                    ["creator"] = WorldlineDefaults.Integrator,
                    ["name"] = WorldlineDefaults.ShoppingCartName,
                    ["version"] = WorldlineDefaults.ShoppingCartVersion,
                    ["extensionId"] = $"{PluginLog.SystemName}_{PluginLog.ReleaseVersion}"
                }
            };

            // The JSON is written without indentation, encoded as UTF-8 and then Base64-encoded,
            // so it fits in a single header value.
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(info.ToString(Formatting.None)));
        }

        /// <summary>
        /// Drops pairs whose value is null or blank and escapes keys and values; {countryCode "NL",
        /// amount null, hide "fields"} gives "?countryCode=NL&amp;hide=fields", and no pairs left
        /// gives an empty string rather than a lone "?".
        /// </summary>
        private static string BuildQueryString(IEnumerable<KeyValuePair<string, string>> query)
        {
            var parts = (query ?? Enumerable.Empty<KeyValuePair<string, string>>())
                .Where(p => !string.IsNullOrWhiteSpace(p.Value))
                .Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value))
                .ToList();

            return parts.Any() ? "?" + string.Join("&", parts) : string.Empty;
        }

        #endregion

        #region Core request handling

        /// <summary>
        /// Sanitized request/response logging. Properties carrying card data are masked.
        /// </summary>
        private static string SanitizeForLog(string json)
        {
            // Null or empty input is returned unchanged.
            if (string.IsNullOrEmpty(json))
                return json;

            try
            {
                var token = JToken.Parse(json);
                // "$..*" walks every descendant, and keeping only scalar values whose parent is a
                // property means a listed name that holds an object or array is not masked. ToList
                // takes a snapshot first because setting Value changes the tree during the loop.
                foreach (var property in token.SelectTokens("$..*").OfType<JValue>()
                             .Select(v => v.Parent).OfType<JProperty>().ToList())
                {
                    var name = property.Name;
                    if (name.Equals("encryptedPaymentData", StringComparison.OrdinalIgnoreCase)
                        || name.Equals("encryptedCustomerInput", StringComparison.OrdinalIgnoreCase)
                        || name.Equals("cardholderName", StringComparison.OrdinalIgnoreCase)
                        || name.Equals("cvv", StringComparison.OrdinalIgnoreCase))
                    {
                        property.Value = "***";
                    }
                }

                return token.ToString(Formatting.None);
            }
            catch
            {
                // A body that is not JSON is logged as it came in.
                return json;
            }
        }

        /// <summary>
        /// Shared path for all calls, and the only place that sends requests. allowRetryOn429 is
        /// false on the recursive retry, which limits a request to two attempts.
        /// </summary>
        private async Task<T> SendAsync<T>(HttpMethod method, string resource, object body,
            WorldlineCredentials credentials, string idempotenceKey = null, bool allowRetryOn429 = true)
        {
            EnsureCredentials(credentials);

            // No separator is added between ApiBaseUrl and the version path, so the configured
            // values must join correctly. The resource is expected to be escaped already by the
            // caller.
            var url = credentials.ApiBaseUrl + WorldlineDefaults.ApiVersionPath + Uri.EscapeDataString(credentials.MerchantId.Trim()) + "/" + resource;
            var uri = new Uri(url);
            // A null body means no content and no Content-Type header, which is the case for every
            // GET and DELETE here.
            var json = body != null ? JsonConvert.SerializeObject(body, _jsonSettings) : null;

            if (_showDebugInfo)
                await LogDebugAsync($"Worldline API Request --> {method} {url}{Environment.NewLine}API Key: {MaskApiKey(credentials.ApiKey)}{Environment.NewLine}Idempotence Key: {idempotenceKey}{Environment.NewLine}{SanitizeForLog(json)}");

            HttpResponseMessage response;
            string content;

            try
            {
                var httpClient = _httpClientFactory.CreateClient(NopHttpDefaults.DefaultHttpClient);

                using var request = new HttpRequestMessage(method, uri);

                // The content type that is signed must match the header that is sent, so it is an
                // empty string when there is no body.
                var contentType = json != null ? JsonMediaType : "";
                // The "r" format gives the RFC 1123 date in UTC; it is computed once because the
                // Date header and the signature must carry the same string.
                var date = DateTime.UtcNow.ToString("r");

                //these headers are sent and also included in the signature
                var exchangeHeaders = new List<KeyValuePair<string, string>>
                {
                    new(ClientMetaInfoHeader, _clientMetaInfo.Value)
                };
                // The idempotence key is added only when it is not blank and is trimmed before
                // sending, so the signed value matches the sent one.
                if (!string.IsNullOrWhiteSpace(idempotenceKey))
                    exchangeHeaders.Add(new(IdempotenceKeyHeader, idempotenceKey.Trim()));

                foreach (var header in exchangeHeaders)
                    request.Headers.TryAddWithoutValidation(header.Key, header.Value);

                request.Headers.TryAddWithoutValidation("Date", date);
                // The signature covers the method, content type, date, exchange headers and URI,
                // so none of them may change after this line.
                request.Headers.TryAddWithoutValidation("Authorization", WorldlineSignature.BuildAuthorization(
                    credentials.ApiKey, credentials.ApiSecret.Trim(), method.Method, contentType, date, exchangeHeaders, uri));
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(JsonMediaType));

                if (json != null)
                {
                    // ByteArrayContent is used so the Content-Type stays exactly
                    // "application/json", because StringContent would append a charset and the
                    // header would no longer match the signed value.
                    request.Content = new ByteArrayContent(Encoding.UTF8.GetBytes(json));
                    request.Content.Headers.TryAddWithoutValidation("Content-Type", contentType);
                }

                // A timeout cancels the token, and the resulting cancellation exception is caught
                // below and wrapped like any other transport error.
                using var cancellation = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(RequestTimeoutSeconds));

                response = await httpClient.SendAsync(request, cancellation.Token);
                // The body is read inside the try so that read failures are wrapped too.
                content = response.Content != null ? await response.Content.ReadAsStringAsync() : string.Empty;
            }
            catch (WorldlineException)
            {
                // A WorldlineException raised inside the block passes through without being
                // wrapped again.
                throw;
            }
            catch (Exception exception)
            {
                if (_showDebugInfo)
                    await LogDebugAsync($"Worldline API Request --> {method} {url}{Environment.NewLine}Error: {exception.Message}");

                // Transport errors, timeouts included, are wrapped without a status code, with the
                // original exception kept as the inner exception.
                throw new WorldlineException("Error occurred while sending the request: " + exception.Message, exception);
            }

            var statusCode = (int)response.StatusCode;

            if (_showDebugInfo)
                await LogDebugAsync($"Worldline API Response <-- {method} {url}{Environment.NewLine}HttpStatusCode: {statusCode}{Environment.NewLine}{SanitizeForLog(content)}");

            // Waits for the Retry-After delay, or 2 seconds when none is given or it is an
            // absolute date, capped at 10 seconds; "Retry-After: 30" waits 10. The retry builds a
            // new Date and signature but reuses the same body and idempotence key, and a second
            // 429 goes to the error branch.
            if (statusCode == 429 && allowRetryOn429)
            {
                var delay = response.Headers.RetryAfter?.Delta ?? TimeSpan.FromSeconds(2);
                if (delay > TimeSpan.FromSeconds(10))
                    delay = TimeSpan.FromSeconds(10);

                response.Dispose();
                await Task.Delay(delay);
                return await SendAsync<T>(method, resource, body, credentials, idempotenceKey, allowRetryOn429: false);
            }

            if (statusCode >= 400)
            {
                response.Dispose();
                // Any 4xx or 5xx reply becomes a WorldlineException that carries the status and
                // the body.
                throw ToException(statusCode, content);
            }

            response.Dispose();

            // Callers that use object, such as DeleteTokenAsync, and replies with an empty body
            // get default (null) without deserializing.
            if (typeof(T) == typeof(object) || string.IsNullOrWhiteSpace(content))
                return default;

            try
            {
                return JsonConvert.DeserializeObject<T>(content, _jsonSettings);
            }
            catch (Exception exception)
            {
                throw new WorldlineException("Error occurred while reading the Worldline response: " + exception.Message, exception);
            }
        }

        /// <summary>
        /// When the error body is empty or cannot be parsed as an error response, the error is null
        /// but the raw content is still kept on the exception.
        /// </summary>
        private static WorldlineException ToException(int statusCode, string content)
        {
            WorldlineErrorResponse error = null;
            try
            {
                if (!string.IsNullOrWhiteSpace(content))
                    error = JsonConvert.DeserializeObject<WorldlineErrorResponse>(content, _jsonSettings);
            }
            catch
            {
                error = null;
            }

            return new WorldlineException(statusCode, error, content);
        }

        #endregion

        #region Methods

        public virtual async Task<WorldlineTestConnection> TestConnectionAsync(WorldlineCredentials credentials)
        {
            // Checks the credentials against the API with a bodyless GET; the result is null if
            // the reply body is empty.
            return await SendAsync<WorldlineTestConnection>(HttpMethod.Get, "services/testconnection", null, credentials);
        }

        public virtual async Task<WorldlineCreateHostedCheckoutResponse> CreateHostedCheckoutAsync(
            WorldlineCreateHostedCheckoutRequest request, WorldlineCredentials credentials, string idempotenceKey = null)
        {
            if (request == null)
                throw new ArgumentNullException(nameof(request));

            // When the caller passes an idempotence key, the API can recognise a repeated create;
            // without one, no idempotence header is sent.
            return await SendAsync<WorldlineCreateHostedCheckoutResponse>(HttpMethod.Post, "hostedcheckouts", request, credentials, idempotenceKey);
        }

        public virtual async Task<WorldlineGetHostedCheckoutResponse> GetHostedCheckoutAsync(string hostedCheckoutId, WorldlineCredentials credentials)
        {
            return await SendAsync<WorldlineGetHostedCheckoutResponse>(HttpMethod.Get, $"hostedcheckouts/{EscapeId(hostedCheckoutId, nameof(hostedCheckoutId))}", null, credentials);
        }

        public virtual async Task<WorldlineCreateHostedTokenizationResponse> CreateHostedTokenizationAsync(
            WorldlineCreateHostedTokenizationRequest request, WorldlineCredentials credentials)
        {
            if (request == null)
                throw new ArgumentNullException(nameof(request));

            return await SendAsync<WorldlineCreateHostedTokenizationResponse>(HttpMethod.Post, "hostedtokenizations", request, credentials);
        }

        public virtual async Task<WorldlineCreatePaymentResponse> CreatePaymentAsync(
            WorldlineCreatePaymentRequest request, WorldlineCredentials credentials, string idempotenceKey = null)
        {
            if (request == null)
                throw new ArgumentNullException(nameof(request));

            return await SendAsync<WorldlineCreatePaymentResponse>(HttpMethod.Post, "payments", request, credentials, idempotenceKey);
        }

        public virtual async Task<WorldlineSubsequentPaymentResponse> CreateSubsequentPaymentAsync(
            string paymentId, WorldlineSubsequentPaymentRequest request, WorldlineCredentials credentials, string idempotenceKey = null)
        {
            if (request == null)
                throw new ArgumentNullException(nameof(request));

            // The payment ID is escaped into the path, and a blank ID throws status 400 before any
            // request is made.
            return await SendAsync<WorldlineSubsequentPaymentResponse>(HttpMethod.Post, $"payments/{EscapeId(paymentId, nameof(paymentId))}/auth", request, credentials, idempotenceKey);
        }

        public virtual async Task<WorldlinePaymentResponse> GetPaymentDetailsAsync(string paymentId, WorldlineCredentials credentials)
        {
            return await SendAsync<WorldlinePaymentResponse>(HttpMethod.Get, $"payments/{EscapeId(paymentId, nameof(paymentId))}/details", null, credentials);
        }

        public virtual async Task<WorldlineCancelPaymentResponse> CancelPaymentAsync(
            string paymentId, WorldlineCancelPaymentRequest request, WorldlineCredentials credentials)
        {
            // A null request is replaced with an empty request object, so a cancel is still sent
            // as a POST with a JSON body.
            return await SendAsync<WorldlineCancelPaymentResponse>(HttpMethod.Post,
                $"payments/{EscapeId(paymentId, nameof(paymentId))}/cancel", request ?? new WorldlineCancelPaymentRequest(), credentials);
        }

        public virtual async Task<WorldlineCaptureResponse> CapturePaymentAsync(
            string paymentId, WorldlineCapturePaymentRequest request, WorldlineCredentials credentials)
        {
            // Like cancel, a null request becomes an empty request object.
            return await SendAsync<WorldlineCaptureResponse>(HttpMethod.Post,
                $"payments/{EscapeId(paymentId, nameof(paymentId))}/captures", request ?? new WorldlineCapturePaymentRequest(), credentials);
        }

        public virtual async Task<WorldlineRefundResponse> RefundPaymentAsync(
            string paymentId, WorldlineRefundRequest request, WorldlineCredentials credentials)
        {
            // A null request and a request without AmountOfMoney both throw ArgumentNullException
            // under the name "request".
            if (request?.AmountOfMoney == null)
                throw new ArgumentNullException(nameof(request));

            return await SendAsync<WorldlineRefundResponse>(HttpMethod.Post,
                $"payments/{EscapeId(paymentId, nameof(paymentId))}/refunds", request, credentials);
        }

        public virtual async Task<IList<WorldlinePaymentProduct>> GetPaymentProductsAsync(
            string countryCode, string currencyCode, string locale, long? amount, bool? isRecurring,
            WorldlineCredentials credentials)
        {
            // Country and currency codes are trimmed and upper-cased, and isRecurring is sent as
            // "true" or "false". Null arguments are left out, while "hide=fields" is always sent,
            // so the query is never empty.
            var query = BuildQueryString(new[]
            {
                new KeyValuePair<string, string>("countryCode", countryCode?.Trim().ToUpperInvariant()),
                new KeyValuePair<string, string>("currencyCode", currencyCode?.Trim().ToUpperInvariant()),
                new KeyValuePair<string, string>("locale", locale),
                new KeyValuePair<string, string>("amount", amount?.ToString()),
                new KeyValuePair<string, string>("isRecurring", isRecurring?.ToString().ToLowerInvariant()),
                new KeyValuePair<string, string>("hide", "fields")
            });

            var response = await SendAsync<WorldlineGetPaymentProductsResponse>(HttpMethod.Get, $"services/paymentproducts{query}", null, credentials);
            // An empty reply body or a missing product list gives an empty list, so callers never
            // get null.
            return response?.PaymentProducts ?? new List<WorldlinePaymentProduct>();
        }

        public virtual async Task DeleteTokenAsync(string tokenId, WorldlineCredentials credentials)
        {
            // Uses object as the type so SendAsync skips deserialization; errors still throw.
            await SendAsync<object>(HttpMethod.Delete, $"tokens/{EscapeId(tokenId, nameof(tokenId))}", null, credentials);
        }

        #endregion
    }
}
