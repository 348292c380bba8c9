using MelveVo.Plugin.Payments.WorldlinePayment.Domain;
using Nop.Core.Configuration;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Payments.WorldlinePayment
{
    /// <summary>
    /// Represents WorldlinePayment Payment settings
    /// </summary>
    public class WorldlinePaymentSettings : ISettings
    {
        #region General

        /// <summary>
        /// Gets or sets a value indicating whether use the sandbox (testing environment)
        /// </summary>
        public bool UseSandbox { get; set; }

        /// <summary>
        /// Gets or sets merchantId
        /// </summary>
        public string MerchantId { get; set; }

        /// <summary>
        /// Gets or sets apiKey
        /// </summary>
        public string ApiKey { get; set; }

        /// <summary>
        /// Gets or sets apiSecret
        /// </summary>
        public string ApiSecret { get; set; }

        /// <summary>
        /// Gets or sets WebhookKey
        /// </summary>
        public string WebhookKey { get; set; }

        /// <summary>
        /// Gets or sets WebhookSecret
        /// </summary>
        public string WebhookSecret { get; set; }

        /// <summary>
        /// Gets or sets Variant
        /// </summary>
        public string Variant { get; set; }
        #endregion

        #region PaymentOptions

        /// <summary>
        /// Gets or sets Transaction Mode
        /// </summary>
        public TransactMode TransactMode { get; set; }

        /// <summary>
        /// Gets or sets Payment Flow
        /// </summary>
        public PaymentFlow PaymentFlow { get; set; }

        /// <summary>
        /// Gets ot sets Payment Methods
        /// </summary>
        public string EnabledMethods { get; set; }
        #endregion

        #region AdvancedOptions

        /// <summary>
        /// Gets or Sets Order Create Mode
        /// </summary>
        public CreateOrderMode CreateOrderMode { get; set; }

        /// <summary>
        /// Gets or sets SkipPaymentInfo
        /// </summary>
        public bool SkipPaymentInfo { get; set; } = false;

        /// <summary>
        /// Gets or sets if multicurrency is supported
        /// </summary>
        public bool SupportMultiCurrency { get; set; } = false;

        /// <summary>
        /// Gets or sets SendOrderLines
        /// </summary>
        public bool SendOrderLines { get; set; } = false;

        /// <summary>
        /// Gets or sets if mobile payment products (app screens) are accepted
        /// </summary>
        public bool AcceptMobile { get; set; } = false;
        #endregion

        #region MerchantSettings

        /// <summary>
        /// Gets or sets merchant reference
        /// </summary>
        public string MerchantReference { get; set; }

        /// <summary>
        /// Gets or sets MarkCaptureRequestedAsPaid
        /// </summary>
        public bool MarkCaptureRequestedAsPaid { get; set; }
        #endregion

        #region AdvancedSettings
        /// <summary>
        /// Gets or sets Redirection Tip
        /// </summary>
        public string RedirectionTip { get; set; }

        /// <summary>
        /// Gets or sets worldline additional Fee
        /// </summary>
        public decimal AdditionalFee { get; set; }

        /// <summary>
        /// Gets or sets Flag value that indicates whether the fee is a percentage of the order total
        /// </summary>
        public bool AdditionalFeePercentage { get; set; } = false;

        /// <summary>
        /// Gets or sets Flag value that indicates whether detailed logs of the request to worldline is needed
        /// </summary>
        public bool showDebugInfo { get; set; } = false;

        /// <summary>
        /// Gets or sets serial number
        /// </summary>
        public string SerialNumber { get; set; }

        #endregion
    }
}
