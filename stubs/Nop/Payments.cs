// Stands in for the nopCommerce host: Nop.Services.Payments, Nop.Services.Plugins and Nop.Services.Cms (payment requests/results, plugin contracts, plugin loading).
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Configuration;
using Nop.Services.Orders;
using Nop.Services.Plugins;

namespace Nop.Services.Payments
{
    public enum RecurringPaymentType
    {
        NotSupported = 0,
        Manual = 10,
        Automatic = 20
    }

    public enum PaymentMethodType
    {
        Unknown = 0,
        Standard = 10,
        Redirection = 15,
        Button = 20
    }

    public class ProcessPaymentRequest
    {
        public int StoreId { get; set; }
        public int CustomerId { get; set; }
        public Guid OrderGuid { get; set; }
        public decimal OrderTotal { get; set; }
        public string PaymentMethodSystemName { get; set; }
        public Order InitialOrder { get; set; }
        public CustomValues CustomValues { get; set; } = new();
    }

    public abstract class PaymentResult
    {
        public IList<string> Errors { get; set; } = new List<string>();
        public bool Success => !Errors.Any();
        public void AddError(string error) => Errors.Add(error);
    }

    public class ProcessPaymentResult : PaymentResult
    {
        public string AuthorizationTransactionId { get; set; }
        public string AuthorizationTransactionCode { get; set; }
        public string AuthorizationTransactionResult { get; set; }
        public string CaptureTransactionId { get; set; }
        public string CaptureTransactionResult { get; set; }
        public string SubscriptionTransactionId { get; set; }
        public bool RecurringPaymentFailed { get; set; }
        public PaymentStatus NewPaymentStatus { get; set; } = PaymentStatus.Pending;
    }

    public class PostProcessPaymentRequest
    {
        public Order Order { get; set; }
    }

    public class CapturePaymentRequest
    {
        public Order Order { get; set; }
    }

    public class CapturePaymentResult : PaymentResult
    {
        public string CaptureTransactionId { get; set; }
        public string CaptureTransactionResult { get; set; }
        public PaymentStatus NewPaymentStatus { get; set; } = PaymentStatus.Pending;
    }

    public class RefundPaymentRequest
    {
        public Order Order { get; set; }
        public decimal AmountToRefund { get; set; }
        public bool IsPartialRefund { get; set; }
    }

    public class RefundPaymentResult : PaymentResult
    {
        public PaymentStatus NewPaymentStatus { get; set; } = PaymentStatus.Pending;
    }

    public class VoidPaymentRequest
    {
        public Order Order { get; set; }
    }

    public class VoidPaymentResult : PaymentResult
    {
        public PaymentStatus NewPaymentStatus { get; set; } = PaymentStatus.Pending;
    }

    public class CancelRecurringPaymentRequest
    {
        public Order Order { get; set; }
    }

    public class CancelRecurringPaymentResult : PaymentResult
    {
    }

    public interface IPaymentMethod : IPlugin
    {
        Task<ProcessPaymentResult> ProcessPaymentAsync(ProcessPaymentRequest processPaymentRequest);
        Task PostProcessPaymentAsync(PostProcessPaymentRequest postProcessPaymentRequest);
        Task<bool> HidePaymentMethodAsync(IList<ShoppingCartItem> cart);
        Task<decimal> GetAdditionalHandlingFeeAsync(IList<ShoppingCartItem> cart);
        Task<CapturePaymentResult> CaptureAsync(CapturePaymentRequest capturePaymentRequest);
        Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest refundPaymentRequest);
        Task<VoidPaymentResult> VoidAsync(VoidPaymentRequest voidPaymentRequest);
        Task<ProcessPaymentResult> ProcessRecurringPaymentAsync(ProcessPaymentRequest processPaymentRequest);
        Task<CancelRecurringPaymentResult> CancelRecurringPaymentAsync(CancelRecurringPaymentRequest cancelPaymentRequest);
        Task<bool> CanRePostProcessPaymentAsync(Order order);
        Task<IList<string>> ValidatePaymentFormAsync(IFormCollection form);
        Task<ProcessPaymentRequest> GetPaymentInfoAsync(IFormCollection form);
        Type GetPublicViewComponent();
        Task<string> GetPaymentMethodDescriptionAsync();

        bool SupportCapture { get; }
        bool SupportPartiallyRefund { get; }
        bool SupportRefund { get; }
        bool SupportVoid { get; }
        RecurringPaymentType RecurringPaymentType { get; }
        PaymentMethodType PaymentMethodType { get; }
        bool SkipPaymentInfo { get; }
    }

    public interface IPaymentPluginManager
    {
        Task<IPaymentMethod> LoadPluginBySystemNameAsync(string systemName, Customer customer = null, int storeId = 0);
        bool IsPluginActive(IPaymentMethod paymentMethod);
    }

    /// <summary>
    /// Finds the registered IPaymentMethod services by PluginDescriptor.SystemName. A plugin without a descriptor gets the
    /// registered PluginDescriptor whose FileName is its assembly's file (or the only registered one).
    /// </summary>
    public class PaymentPluginManager : IPaymentPluginManager
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly ISettingService _settingService;
        private readonly IStoreContext _storeContext;

        public PaymentPluginManager(IServiceProvider serviceProvider, ISettingService settingService, IStoreContext storeContext)
        {
            _serviceProvider = serviceProvider;
            _settingService = settingService;
            _storeContext = storeContext;
        }

        private IEnumerable<IPaymentMethod> LoadAll()
        {
            var descriptors = _serviceProvider.GetServices<PluginDescriptor>().ToList();
            foreach (var plugin in _serviceProvider.GetServices<IPaymentMethod>())
            {
                if (plugin.PluginDescriptor == null)
                {
                    var fileName = Path.GetFileName(plugin.GetType().Assembly.Location);
                    plugin.PluginDescriptor = descriptors.FirstOrDefault(d => string.Equals(d.FileName, fileName, StringComparison.OrdinalIgnoreCase))
                        ?? (descriptors.Count == 1 ? descriptors[0] : null);
                }
                yield return plugin;
            }
        }

        /// <summary>
        /// customer and storeId are ignored in this stub, so the first plugin whose descriptor
        /// SystemName matches is returned; nopCommerce's manager also filters the plugins by the
        /// customer's roles and by the store mapping.
        /// </summary>
        public Task<IPaymentMethod> LoadPluginBySystemNameAsync(string systemName, Customer customer = null, int storeId = 0)
            => Task.FromResult(string.IsNullOrEmpty(systemName) ? null
                : LoadAll().FirstOrDefault(p => string.Equals(p.PluginDescriptor?.SystemName, systemName, StringComparison.InvariantCultureIgnoreCase)));

        public bool IsPluginActive(IPaymentMethod paymentMethod)
        {
            var systemName = paymentMethod?.PluginDescriptor?.SystemName;
            if (string.IsNullOrEmpty(systemName))
                return false;
            var storeId = _storeContext.GetCurrentStoreAsync().GetAwaiter().GetResult()?.Id ?? 0;
            var settings = _settingService.LoadSettingAsync<PaymentSettings>(storeId).GetAwaiter().GetResult();
            return settings.ActivePaymentMethodSystemNames.Any(n => string.Equals(n, systemName, StringComparison.InvariantCultureIgnoreCase));
        }
    }

    public interface IPaymentService
    {
        Task<decimal> GetAdditionalHandlingFeeAsync(IList<ShoppingCartItem> cart, string paymentMethodSystemName);
    }

    public class PaymentService : IPaymentService
    {
        private readonly IPaymentPluginManager _paymentPluginManager;

        public PaymentService(IPaymentPluginManager paymentPluginManager) => _paymentPluginManager = paymentPluginManager;

        /// <summary>
        /// Unlike nopCommerce, which also rounds the fee when prices are set to be rounded during
        /// calculation, this stub only clamps a negative fee to 0 and never rounds.
        /// </summary>
        public async Task<decimal> GetAdditionalHandlingFeeAsync(IList<ShoppingCartItem> cart, string paymentMethodSystemName)
        {
            var paymentMethod = await _paymentPluginManager.LoadPluginBySystemNameAsync(paymentMethodSystemName);
            var fee = paymentMethod == null ? 0m : await paymentMethod.GetAdditionalHandlingFeeAsync(cart);
            return fee < 0m ? 0m : fee;
        }
    }
}

namespace Nop.Services.Plugins
{
    /// <summary>What a plugin's plugin.json says about it.</summary>
    public class PluginDescriptor
    {
        public string Group { get; set; }
        public string FriendlyName { get; set; }
        public string SystemName { get; set; }
        public string Version { get; set; }
        public IList<string> SupportedVersions { get; set; } = new List<string>();
        public string Author { get; set; }
        public int DisplayOrder { get; set; }
        public string FileName { get; set; }
        public string Description { get; set; }
    }

    public interface IPlugin
    {
        string GetConfigurationPageUrl();
        PluginDescriptor PluginDescriptor { get; set; }
        Task InstallAsync();
        Task UninstallAsync();
        Task UpdateAsync(string currentVersion, string targetVersion);
    }

    public abstract class BasePlugin : IPlugin
    {
        public virtual string GetConfigurationPageUrl() => null;
        public virtual PluginDescriptor PluginDescriptor { get; set; }
        public virtual Task InstallAsync() => Task.CompletedTask;
        public virtual Task UninstallAsync() => Task.CompletedTask;
        public virtual Task UpdateAsync(string currentVersion, string targetVersion) => Task.CompletedTask;
    }
}

namespace Nop.Services.Cms
{
    public interface IWidgetPlugin : IPlugin
    {
        Task<IList<string>> GetWidgetZonesAsync();
        Type GetWidgetViewComponent(string widgetZone);
        bool HideInWidgetList { get; }
    }
}
