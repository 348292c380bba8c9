using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Stores;
using Nop.Services.Tax;
using Newtonsoft.Json.Linq;
using System.Globalization;
using System.Text.RegularExpressions;
using MelveVo.Plugin.Payments.WorldlinePayment.Domain;
using MelveVo.Plugin.Payments.WorldlinePayment.Domain.Api;

namespace MelveVo.Plugin.Payments.WorldlinePayment.Services
{
    /// <summary>
    /// Nop-facing operations that prepare Worldline requests, inspect availability and finalize orders.
    /// </summary>
    public partial class WorldlinePaymentManager : IWorldlinePaymentManager
    {
        #region Fields

        private readonly IWorldlineApiClient _apiClient;
        private readonly IAddressService _addressService;
        private readonly ICustomerService _customerService;
        private readonly IGenericAttributeService _genericAttributeService;
        private readonly ICountryService _countryService;
        private readonly IStateProvinceService _stateProvinceService;
        private readonly IProductService _productService;
        private readonly IOrderService _orderService;
        private readonly ICurrencyService _currencyService;
        private readonly IShoppingCartService _shoppingCartService;
        private readonly IOrderTotalCalculationService _orderTotalCalculationService;
        private readonly ITaxService _taxService;
        private readonly IPaymentService _paymentService;
        private readonly IGiftCardService _giftCardService;
        private readonly IRewardPointService _rewardPointService;
        private readonly ISettingService _settingService;
        private readonly ILocalizationService _localizationService;
        private readonly ILanguageService _languageService;
        private readonly IOrderProcessingService _orderProcessingService;
        private readonly IPriceCalculationService _priceCalculationService;
        private readonly IStoreService _storeService;
        private readonly IStaticCacheManager _staticCacheManager;
        private readonly IRepository<Order> _orderRepository;
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly IWorkContext _workContext;
        private readonly IStoreContext _storeContext;
        private readonly IWebHelper _webHelper;
        private readonly ILogger _logger;
        private readonly CurrencySettings _currencySettings;
        private readonly ShoppingCartSettings _shoppingCartSettings;
        private readonly WorldlinePaymentSettings _worldlinePaymentSettings;
        private readonly bool _showDebugInfo;
        private readonly ZENDATRALogger _zendatraLogger;

        #endregion
        
        #region Ctor

        /// <summary>
        /// Initializes a new instance of the <see cref="WorldlinePaymentManager"/> class.
        /// </summary>
        /// <param name="apiClient">Worldline API client.</param>
        /// <param name="addressService">Nop address service.</param>
        /// <param name="customerService">Nop customer service.</param>
        /// <param name="genericAttributeService">Nop generic-attribute service.</param>
        /// <param name="countryService">Nop country service.</param>
        /// <param name="stateProvinceService">Nop state/province service.</param>
        /// <param name="productService">Nop product service.</param>
        /// <param name="orderService">Nop order service.</param>
        /// <param name="currencyService">Nop currency service.</param>
        /// <param name="shoppingCartService">Nop shopping-cart service.</param>
        /// <param name="orderTotalCalculationService">Nop order-total service.</param>
        /// <param name="taxService">Nop tax service.</param>
        /// <param name="paymentService">Nop payment service.</param>
        /// <param name="giftCardService">Nop gift-card service.</param>
        /// <param name="rewardPointService">Nop reward-point service.</param>
        /// <param name="settingService">Nop settings service.</param>
        /// <param name="localizationService">Nop localization service.</param>
        /// <param name="languageService">Nop language service.</param>
        /// <param name="orderProcessingService">Nop order-processing service.</param>
        /// <param name="priceCalculationService">Nop price-calculation service.</param>
        /// <param name="storeService">Nop store service.</param>
        /// <param name="staticCacheManager">Nop static cache manager.</param>
        /// <param name="orderRepository">Nop order repository.</param>
        /// <param name="httpContextAccessor">HTTP context accessor.</param>
        /// <param name="workContext">Nop work context.</param>
        /// <param name="storeContext">Nop store context.</param>
        /// <param name="webHelper">Nop web helper.</param>
        /// <param name="logger">Nop logger.</param>
        /// <param name="currencySettings">Nop currency settings.</param>
        /// <param name="shoppingCartSettings">Nop shopping-cart settings.</param>
        /// <param name="worldlinePaymentSettings">Plugin settings.</param>
        /// <param name="zendatraLogger">MelveVo plugin logger.</param>
        public WorldlinePaymentManager(IWorldlineApiClient apiClient,
            IAddressService addressService,
            ICustomerService customerService,
            IGenericAttributeService genericAttributeService,
            ICountryService countryService,
            IStateProvinceService stateProvinceService,
            IProductService productService,
            IOrderService orderService,
            ICurrencyService currencyService,
            IShoppingCartService shoppingCartService,
            IOrderTotalCalculationService orderTotalCalculationService,
            ITaxService taxService,
            IPaymentService paymentService,
            IGiftCardService giftCardService,
            IRewardPointService rewardPointService,
            ISettingService settingService,
            ILocalizationService localizationService,
            ILanguageService languageService,
            IOrderProcessingService orderProcessingService,
            IPriceCalculationService priceCalculationService,
            IStoreService storeService,
            IStaticCacheManager staticCacheManager,
            IRepository<Order> orderRepository,
            IHttpContextAccessor httpContextAccessor,
            IWorkContext workContext,
            IStoreContext storeContext,
            IWebHelper webHelper,
            ILogger logger,
            CurrencySettings currencySettings,
            ShoppingCartSettings shoppingCartSettings,
            WorldlinePaymentSettings worldlinePaymentSettings,
            ZENDATRALogger zendatraLogger)
        {
            _apiClient = apiClient;
            _addressService = addressService;
            _customerService = customerService;
            _genericAttributeService = genericAttributeService;
            _countryService = countryService;
            _stateProvinceService = stateProvinceService;
            _productService = productService;
            _orderService = orderService;
            _currencyService = currencyService;
            _shoppingCartService = shoppingCartService;
            _orderTotalCalculationService = orderTotalCalculationService;
            _taxService = taxService;
            _paymentService = paymentService;
            _giftCardService = giftCardService;
            _rewardPointService = rewardPointService;
            _settingService = settingService;
            _localizationService = localizationService;
            _languageService = languageService;
            _orderProcessingService = orderProcessingService;
            _priceCalculationService = priceCalculationService;
            _storeService = storeService;
            _staticCacheManager = staticCacheManager;
            _orderRepository = orderRepository;
            _httpContextAccessor = httpContextAccessor;
            _workContext = workContext;
            _storeContext = storeContext;
            _webHelper = webHelper;
            _logger = logger;
            _currencySettings = currencySettings;
            _shoppingCartSettings = shoppingCartSettings;
            _worldlinePaymentSettings = worldlinePaymentSettings;
            _showDebugInfo = worldlinePaymentSettings.showDebugInfo;
            _zendatraLogger = zendatraLogger;
        }

        #endregion

        #region Utilities
        #region Private Methods

        /// <summary>
        /// Normalizes optional text input to a trimmed string or <c>null</c> and applies Worldline field length limits.
        /// </summary>
        /// <param name="value">Source text.</param>
        /// <param name="maxLength">Maximum allowed character count.</param>
        /// <returns>Normalized limited text.</returns>
        private static string LimitBasicCharacterSet(string value, int maxLength)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            value = value.Trim();
            return value.Length <= maxLength ? value : value[..maxLength];
        }

        /// <summary>
        /// Returns a trimmed value or <c>null</c> when the input is empty or whitespace.
        /// </summary>
        /// <param name="value">Input text.</param>
        /// <returns>Trimmed value or <c>null</c>.</returns>
        private static string EmptyToNull(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        /// <summary>
        /// Formats an amount the way Worldline's hosted payment page expects monetary values.
        /// </summary>
        /// <param name="amount">Amount to format.</param>
        /// <returns>Invariant culture amount using two fraction digits.</returns>
        private static string FormatAmount(decimal amount)
        {
            // Hosted checkout amounts should use invariant culture with two fraction digits.
            return amount.ToString("0.00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Creates a cache key for a Worldline method that uses this plugin's cache lifetime.
        /// </summary>
        /// <param name="key">Base cache key.</param>
        /// <param name="keyObjects">Optional values included in the cache key.</param>
        /// <returns>Configured cache key.</returns>
        private CacheKey GetCacheKey(string key, params object[] keyObjects)
        {
            CacheKey cacheKey = _staticCacheManager.PrepareKey(new CacheKey(key), keyObjects);
            cacheKey.CacheTime = WorldlineDefaults.MethodsCacheMinutes;
            return cacheKey;
        }

        /// <summary>
        /// Builds the stable Worldline hosted-checkout reference for a Nop order.
        /// </summary>
        /// <param name="settings">Plugin settings.</param>
        /// <param name="orderReference">Unique Nop order reference.</param>
        /// <param name="attempt">Retry attempt used when a collision is detected.</param>
        /// <returns>Allowed Worldline merchant reference.</returns>
        private string BuildMerchantReference(WorldlinePaymentSettings settings, string orderReference, int attempt = 1)
        {
            string template = string.IsNullOrWhiteSpace(settings.MerchantReference)
                ? WorldlineDefaults.OrderPlaceholder
                : settings.MerchantReference.Trim();
            string candidate = template.Contains(WorldlineDefaults.OrderPlaceholder)
                ? template.Replace(WorldlineDefaults.OrderPlaceholder, orderReference ?? string.Empty)
                : $"{template}-{orderReference}";

            candidate = _merchantReferenceDisallowedCharacters.Replace(candidate, "-").Trim('-');

            string suffix = attempt > 1 ? $"-{attempt.ToString(CultureInfo.InvariantCulture)}" : string.Empty;
            int maximumBaseLength = WorldlineDefaults.MerchantReferenceMaxLength - suffix.Length;
            if (candidate.Length > maximumBaseLength)
            {
                candidate = candidate[..maximumBaseLength];
            }

            return candidate + suffix;
        }

        /// <summary>
        /// Builds a unique Worldline merchant reference when settings do not include a usable template.
        /// </summary>
        /// <param name="settings">Plugin settings.</param>
        /// <param name="orderGuid">Nop order guid.</param>
        /// <returns>Unique Worldline merchant reference.</returns>
        private string BuildMerchantReference(WorldlinePaymentSettings settings, Guid orderGuid)
        {
            string orderReference = orderGuid.ToString("N");
            string reference = BuildMerchantReference(settings, orderReference);
            return !reference.Contains(orderReference)
                ? orderReference
                : reference;
        }

        /// <summary>
        /// Serializes Nop identifiers into Worldline metadata key-value pairs for later order correlation.
        /// </summary>
        /// <param name="orderGuid">Nop order guid.</param>
        /// <param name="customer">Customer associated with the order/attempt.</param>
        /// <param name="store">Store associated with the order/attempt.</param>
        /// <param name="mode">Mode marker, e.g. <c>preset-payment</c> or <c>vault</c>.</param>
        /// <returns>Semicolon-separated metadata string Worldline echoes back to merchant.</returns>
        private static string BuildCreationMetadata(Guid orderGuid, Customer customer, Store store, string mode)
        {
            List<string> metadata = new()
            {
                $"{WorldlineDefaults.MetadataOrderGuid}={orderGuid}",
            };

            if (customer != null)
            {
                metadata.Add($"{WorldlineDefaults.MetadataCustomerGuid}={customer.CustomerGuid}");
            }

            metadata.Add($"{WorldlineDefaults.MetadataStoreId}={store?.Id ?? 0}");
            metadata.Add($"{WorldlineDefaults.MetadataMode}={mode}");

            return string.Join(";", metadata);
        }

        /// <summary>
        /// Parses plugin callback data supplied as JSON or form-style key-value pairs.
        /// </summary>
        /// <param name="callbackData">Return URL or callback fragment.</param>
        /// <returns>Case-insensitive dictionary of parsed values.</returns>
        private static IDictionary<string, string> ParseCallbackData(string callbackData)
        {
            Dictionary<string, string> result = new(StringComparer.OrdinalIgnoreCase);

            if (string.IsNullOrWhiteSpace(callbackData))
            {
                return result;
            }

            string trimmed = callbackData.Trim().Replace("&amp;", "&", StringComparison.Ordinal);

            if (trimmed.StartsWith("{", StringComparison.Ordinal))
            {
                try
                {
                    foreach (var property in JObject.Parse(trimmed).Properties())
                    {
                        result[property.Name] = property.Value?.ToString();
                    }

                    return result;
                }
                catch
                {
                    // Fall through to form-style parsing for non-JSON payloads.
                }
            }

            string[] pairs = trimmed.Split(['&', ';'], StringSplitOptions.RemoveEmptyEntries);
            foreach (string pair in pairs)
            {
                int separatorIndex = pair.IndexOf('=');
                if (separatorIndex <= 0)
                {
                    continue;
                }

                string key = pair[..separatorIndex].Trim();
                string value = Uri.UnescapeDataString(pair[(separatorIndex + 1)..].Trim());
                result[key] = value;
            }

            return result;
        }

        /// <summary>
        /// Selects the Worldline operation text for the configured transaction mode.
        /// </summary>
        /// <param name="settings">Plugin settings.</param>
        /// <returns>Operation text for the transaction mode.</returns>
        private static string GetAuthorizationMode(WorldlinePaymentSettings settings)
        {
            if (settings.TransactMode != TransactMode.Authorize)
            {
                return "";
            }

            return "";
        }

        /// <summary>
        /// Normalizes a phone number and returns <c>null</c> when it does not have an accepted format.
        /// </summary>
        /// <param name="phoneNumber">Source phone number.</param>
        /// <returns>Normalized phone number, or <c>null</c>.</returns>
        private static string NormalizePhoneNumber(string phoneNumber)
        {
            if (string.IsNullOrWhiteSpace(phoneNumber))
            {
                return null;
            }

            string normalized = Regex.Replace(phoneNumber, "", string.Empty);
            if (normalized.StartsWith(""))
            {
                normalized = "" + normalized[2..];
            }

            if (!Regex.IsMatch(normalized, ""))
            {
                return null;
            }

            return normalized;
        }

        /// <summary>
        /// Builds a Worldline personal-name object from a Nop address.
        /// </summary>
        /// <param name="address">Source Nop address.</param>
        /// <returns>Trimmed Worldline personal name, or <c>null</c> when no usable name data exists.</returns>
        private static WorldlinePersonalName BuildPersonalName(Address address)
        {
            // Worldline accepts a constrained name payload; keep only the fields present on the Nop address.
            if (address == null || (string.IsNullOrWhiteSpace(address.FirstName) && string.IsNullOrWhiteSpace(address.LastName)))
            {
                return null;
            }

            return new WorldlinePersonalName
            {
                FirstName = LimitBasicCharacterSet(EmptyToNull(address.FirstName), 15),
                Surname = LimitBasicCharacterSet(EmptyToNull(address.LastName), 70)
            };
        }

        /// <summary>
        /// Builds Worldline device and browser information from request headers and optional browser-provided metadata.
        /// </summary>
        /// <param name="browserDataJson">Optional JSON or form-style browser data supplied by the checkout view.</param>
        /// <returns>Worldline device payload.</returns>
        private WorldlineCustomerDevice BuildCustomerDevice(string browserDataJson)
        {
            HttpRequest request = _httpContextAccessor.HttpContext?.Request;
            WorldlineCustomerDevice device = new()
            {
                AcceptHeader = LimitBasicCharacterSet(EmptyToNull(request?.Headers["Accept"].ToString()), 2048),
                UserAgent = LimitBasicCharacterSet(EmptyToNull(request?.Headers["User-Agent"].ToString()), 2048),
                IpAddress = EmptyToNull(_webHelper.GetCurrentIpAddress())
            };

            WorldlineBrowserData browserData = new()
            {
                JavaScriptEnabled = true
            };

            if (!string.IsNullOrWhiteSpace(browserDataJson))
            {
                try
                {
                    JObject parsed = JObject.Parse(browserDataJson);
                    string browserColorDepth = parsed["ColorDepth"]?.ToString();
                    if (int.TryParse(browserColorDepth, out int browserColorDepthInt) && browserColorDepthInt > 0)
                    {
                        // Worldline accepts a fixed ColorDepth list. Round browser-reported depths
                        // down to the nearest supported value and fall back to the first supported value.
                        browserData.ColorDepth = _supportedColorDepths
                            .Where(colorDepth => colorDepth <= browserColorDepthInt)
                            .DefaultIfEmpty(_supportedColorDepths[0])
                            .Max();
                    }

                    string screenHeight = parsed["ScreenHeight"]?.ToString();
                    if (int.TryParse(screenHeight, out int screenHeightInt) && screenHeightInt > 0 && screenHeightInt < 100000)
                    {
                        browserData.ScreenHeight = screenHeightInt.ToString(CultureInfo.InvariantCulture);
                    }

                    string screenWidth = parsed["ScreenWidth"]?.ToString();
                    if (int.TryParse(screenWidth, out int screenWidthInt) && screenWidthInt > 0 && screenWidthInt < 100000)
                    {
                        browserData.ScreenWidth = screenWidthInt.ToString(CultureInfo.InvariantCulture);
                    }

                    string javaEnabled = parsed["JavaEnabled"]?.ToString();
                    if (bool.TryParse(javaEnabled, out bool javaEnabledBool))
                    {
                        browserData.JavaEnabled = javaEnabledBool;
                    }

                    string browserTimeZoneOffset = parsed["TimeZoneOffset"]?.ToString();
                    if (int.TryParse(browserTimeZoneOffset, out int browserTimeZoneOffsetInt) && Math.Abs(browserTimeZoneOffsetInt) <= 900)
                    {
                        // Worldline expects TimezoneOffsetUtcMinutes to stay between -900 and 900.
                        device.TimezoneOffsetUtcMinutes = browserTimeZoneOffsetInt.ToString(CultureInfo.InvariantCulture);
                    }

                    string browserLocale = parsed["Language"]?.ToString();
                    if (!string.IsNullOrWhiteSpace(browserLocale) && Regex.IsMatch(browserLocale, "^[A-Za-z]{2,3}[-_][A-Za-z]{2,3}.*$"))
                    {
                        device.Locale = browserLocale.Replace('_', '-');
                    }
                }
                catch
                {
                    // Browser metadata is optional. Invalid input must not block Worldline checkout creation.
                }
            }

            browserData.JavaEnabled ??= false;
            device.BrowserData = browserData;

            return device;
        }

        /// <summary>
        /// Loads the plugin settings for the given store scope.
        /// </summary>
        /// <param name="storeId">Store scope identifier.</param>
        /// <returns>Current plugin settings.</returns>
        public virtual async Task<WorldlinePaymentSettings> LoadSettingsAsync(int storeId)
        {
            return await _settingService.LoadSettingAsync<WorldlinePaymentSettings>(storeId);
        }

        /// <summary>
        /// Extracts API credentials from plugin settings.
        /// </summary>
        /// <param name="settings">Plugin settings. Uses global scope when null.</param>
        /// <returns>Trimmed Worldline credentials.</returns>
        public virtual WorldlineCredentials GetCredentials(WorldlinePaymentSettings settings)
        {
            if (settings == null)
            {
                settings = _worldlinePaymentSettings;
            }

            return new WorldlineCredentials
            {
                MerchantId = settings.MerchantId?.Trim() ?? string.Empty,
                ApiKey = settings.ApiKey?.Trim() ?? string.Empty,
                ApiSecret = settings.ApiSecret?.Trim() ?? string.Empty,
                UseSandbox = settings.UseSandbox
            };
        }

        /// <summary>
        /// Indicates whether every required Worldline credential field is populated.
        /// </summary>
        /// <param name="settings">Plugin settings. Uses global scope when null.</param>
        /// <returns><c>true</c> when merchant ID, API key and API secret are all present.</returns>
        public virtual bool IsConfigured(WorldlinePaymentSettings settings)
        {
            return GetCredentials(settings).IsComplete;
        }

        /// <summary>
        /// Indicates whether the plugin is configured for Worldline's sandbox or production endpoints.
        /// </summary>
        /// <param name="settings">Plugin settings. Uses global scope when null.</param>
        /// <returns><c>true</c> when sandbox mode is enabled.</returns>
        public virtual bool IsTestMode(WorldlinePaymentSettings settings)
        {
            if (settings == null)
            {
                settings = _worldlinePaymentSettings;
            }

            return settings.UseSandbox;
        }

        /// <summary>
        /// Gets the plugin-owned webhook URL for the current store.
        /// </summary>
        /// <param name="settings">Plugin settings.</param>
        /// <returns>Absolute callback URL for this store.</returns>
        public virtual string GetWebhookUrl(WorldlinePaymentSettings settings)
        {
            string storeLocation = _webHelper.GetStoreLocation();
            if (!storeLocation.EndsWith("/", StringComparison.Ordinal))
            {
                storeLocation += "/";
            }

            return storeLocation + WorldlineDefaults.WebhookUrl;
        }

        /// <summary>
        /// Tests the Worldline connection with the credentials from the supplied settings.
        /// </summary>
        /// <param name="settings">Plugin settings. Uses global scope when null.</param>
        /// <returns>A task that completes after Worldline confirms the credentials work.</returns>
        public virtual async Task TestConnectionAsync(WorldlinePaymentSettings settings)
        {
            await _apiClient.TestConnectionAsync(GetCredentials(settings));
        }

        /// <summary>
        /// Finds plugin settings for the supplied webhook key, checking the current store first.
        /// </summary>
        /// <param name="webhookKey">Webhook key from the callback URL query string.</param>
        /// <param name="currentStoreId">Current Nop store ID.</param>
        /// <returns>Matching settings, or <c>null</c> when no store configuration owns the key.</returns>
        public virtual async Task<WorldlinePaymentSettings> FindSettingsByWebhookKeyAsync(string webhookKey, int currentStoreId)
        {
            if (string.IsNullOrWhiteSpace(webhookKey))
            {
                return null;
            }

            List<int> storeIds = new() { currentStoreId };
            storeIds.AddRange((await _storeService.GetAllStoresAsync()).Select(store => store.Id).Where(id => id != currentStoreId));

            foreach (int storeId in storeIds)
            {
                WorldlinePaymentSettings settings = await LoadSettingsAsync(storeId);
                if (string.Equals(settings.WebhookKey?.Trim(), webhookKey.Trim(), StringComparison.Ordinal))
                {
                    return settings;
                }
            }

            return null;
        }

        /// <summary>
        /// Builds Worldline feedback webhook configuration sent with each session request.
        /// Returns <c>null</c> when the webhook URL is empty or points to a placeholder or local host.
        /// </summary>
        /// <param name="settings">Plugin settings.</param>
        /// <returns>Feedback configuration, or <c>null</c> when the storefront URL is invalid.</returns>
        private WorldlineFeedbacks BuildFeedbackConfiguration(WorldlinePaymentSettings settings)
        {
            string url = GetWebhookUrl(settings);
            if (string.IsNullOrWhiteSpace(url) || url.Contains(".example.com", StringComparison.OrdinalIgnoreCase) || url.Contains("localhost", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            return new WorldlineFeedbacks
            {
                WebhooksUrls = [url]
            };
        }

        /// <summary>
        /// Returns the selected Worldline payment product IDs from plugin settings.
        /// Empty means no product filter is configured.
        /// </summary>
        /// <param name="settings">Plugin settings. Uses global scope when null.</param>
        /// <returns>Enabled product IDs.</returns>
        public virtual IList<int> GetEnabledProductIds(WorldlinePaymentSettings settings)
        {
            if (settings == null)
            {
                settings = _worldlinePaymentSettings;
            }

            return string.IsNullOrWhiteSpace(settings.EnabledMethods)
                ? []
                : settings.EnabledMethods
                    .Split([',', ';'], StringSplitOptions.RemoveEmptyEntries)
                    .Select(id => int.TryParse(id.Trim(), out int productId) ? productId : 0)
                    .Where(productId => productId > 0)
                    .Distinct()
                    .ToList();
        }

        /// <summary>
        /// Decides whether a Worldline product should be hidden or shown in the checkout list.
        /// </summary>
        /// <param name="settings">Plugin settings.</param>
        /// <param name="productId">Worldline product ID to evaluate.</param>
        /// <returns><c>true</c> when the product is selected or no product filter is active.</returns>
        public virtual bool IsMethodEnabled(WorldlinePaymentSettings settings, int productId)
        {
            if (productId <= 0)
            {
                return false;
            }

            IList<int> productIds = GetEnabledProductIds(settings);
            return !productIds.Any() || productIds.Contains(productId);
        }

        /// <summary>
        /// Gets the Worldline payment products available for an amount.
        /// </summary>
        /// <param name="settings">Plugin settings.</param>
        /// <param name="amount">Amount, including tax.</param>
        /// <param name="currencyCode">ISO 4217 currency code.</param>
        /// <param name="locale">Buyer locale.</param>
        /// <param name="billingCountry">ISO 3166-1 alpha-2 country code.</param>
        /// <param name="recurring">Whether to filter for recurring payment products.</param>
        /// <returns>Available payment products.</returns>
        public virtual async Task<IList<WorldlinePaymentProduct>> GetAvailableProductsAsync(WorldlinePaymentSettings settings, decimal amount, string currencyCode, string locale, string billingCountry, bool recurring)
        {
            return (await GetProductAvailabilityAsync(settings, amount, currencyCode, locale, billingCountry, recurring)).Products;
        }

        /// <summary>
        /// Gets the Worldline payment products available for a shopping cart.
        /// </summary>
        /// <param name="settings">Plugin settings.</param>
        /// <param name="cart">Current Nop shopping cart.</param>
        /// <param name="customer">Optional authenticated customer.</param>
        /// <returns>Available payment products.</returns>
        public virtual async Task<IList<WorldlinePaymentProduct>> GetAvailableProductsForCartAsync(WorldlinePaymentSettings settings, IList<ShoppingCartItem> cart, Customer customer)
        {
            return (await GetProductAvailabilityForCartAsync(settings, cart, customer)).Products;
        }
        #endregion
        #endregion
    }
}
