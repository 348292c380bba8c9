/*
 * Holds the admin settings form for the Worldline payment plugin as one nopCommerce model,
 * together with the lists used for drop-downs and the payment method picker. Most editable
 * settings come in pairs: a value and a matching boolean _OverrideForStore flag, read alongside
 * ActiveStoreScopeConfiguration. Values such as ConnectionStatus, MethodListError, CurrencyWarning
 * and LicenseStatus have no display-name resource and no override flag. Language-specific text
 * lives in the nested ConfigurationLocalizedModel entries held by Locales.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Payments.WorldlinePayment.Models
{
    /// <summary>
    /// Represents a configuration model
    /// </summary>
    public record ConfigurationModel : BaseNopModel, ILocalizedModel<ConfigurationModel.ConfigurationLocalizedModel>
    {
        #region Ctor

        /// <summary>
        /// Each collection starts out empty rather than null, so code that reads or adds to these
        /// lists works even before any data is loaded.
        /// </summary>
        public ConfigurationModel()
        {
            // The collection expression builds a new List for each IList property, so each model
            // instance has its own lists.
            Locales = [];

            AvailableMethods = [];
            SelectedMethodIds = [];
            DisplayedMethodIds = [];
        }

        #endregion

        #region Properties

        /// <summary>
        /// The id of the store whose settings are being edited, which decides whether the
        /// _OverrideForStore flags apply.
        /// </summary>
        public int ActiveStoreScopeConfiguration { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.WorldlinePayment.UseSandbox")]
        public bool UseSandbox { get; set; }

        public bool UseSandbox_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.WorldlinePayment.MerchantId")]
        public string MerchantId { get; set; }

        public bool MerchantId_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.WorldlinePayment.ApiKey")]
        public string ApiKey { get; set; }

        public bool ApiKey_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.WorldlinePayment.ApiSecret")]
        public string ApiSecret { get; set; }

        public bool ApiSecret_OverrideForStore { get; set; }

        /// <summary>
        /// ConnectionStatus and ConnectionFailed have no display-name attribute and no override
        /// flag, so they carry state to show on the form rather than a stored setting.
        /// </summary>
        public string ConnectionStatus { get; set; }

        public bool ConnectionFailed { get; set; }

        /// <summary>
        /// WebhookUrl has no override flag, unlike WebhookKey and WebhookSecret next to it.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.WorldlinePayment.WebhookUrl")]
        public string WebhookUrl { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.WorldlinePayment.WebhookKey")]
        public string WebhookKey { get; set; }

        public bool WebhookKey_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.WorldlinePayment.WebhookSecret")]
        [DataType(DataType.Password)]
        public string WebhookSecret { get; set; }

        public bool WebhookSecret_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.WorldlinePayment.Variant")]
        public string Variant { get; set; }

        public bool Variant_OverrideForStore { get; set; }

        /// <summary>
        /// The chosen option is kept as an int, and TransactModeValues supplies the list of options
        /// to choose from; PaymentFlowId and CreateOrderModeId use the same pattern.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.WorldlinePayment.TransactMode")]
        public int TransactModeId { get; set; }

        public bool TransactModeId_OverrideForStore { get; set; }

        public SelectList TransactModeValues { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.WorldlinePayment.MarkCaptureRequestedAsPaid")]
        public bool MarkCaptureRequestedAsPaid { get; set; }

        public bool MarkCaptureRequestedAsPaid_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.WorldlinePayment.PaymentFlow")]
        public int PaymentFlowId { get; set; }

        public bool PaymentFlowId_OverrideForStore { get; set; }

        public SelectList PaymentFlowValues { get; set; }

        /// <summary>
        /// SelectedMethodIds is a list of string ids with one override flag,
        /// EnabledMethods_OverrideForStore, which is named after the display resource rather than
        /// after the property.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.WorldlinePayment.EnabledMethods")]
        public IList<string> SelectedMethodIds { get; set; }

        public bool EnabledMethods_OverrideForStore { get; set; }

        public IList<string> DisplayedMethodIds { get; set; }

        /// <summary>
        /// AvailableMethods holds one WorldlineMethodListModel entry per method offered by the
        /// picker; MethodListLoaded and MethodListError describe whether filling this list worked.
        /// </summary>
        public IList<WorldlineMethodListModel> AvailableMethods { get; set; }

        public bool MethodListLoaded { get; set; }

        public string MethodListError { get; set; }

        public string CurrencyWarning { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.WorldlinePayment.CreateOrderMode")]
        public int CreateOrderModeId { get; set; }

        public bool CreateOrderModeId_OverrideForStore { get; set; }

        public SelectList CreateOrderModeValues { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.WorldlinePayment.SkipPaymentInfo")]
        public bool SkipPaymentInfo { get; set; }

        public bool SkipPaymentInfo_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.WorldlinePayment.SupportMultiCurrency")]
        public bool SupportMultiCurrency { get; set; }

        public bool SupportMultiCurrency_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.WorldlinePayment.SendOrderLines")]
        public bool SendOrderLines { get; set; }

        public bool SendOrderLines_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.WorldlinePayment.MerchantReference")]
        public string MerchantReference { get; set; }

        public bool MerchantReference_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.WorldlinePayment.RedirectionTip")]
        public string RedirectionTip { get; set; }

        public bool RedirectionTip_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.WorldlinePayment.AdditionalFee")]
        public decimal AdditionalFee { get; set; }

        public bool AdditionalFee_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.WorldlinePayment.AdditionalFeePercentage")]
        public bool AdditionalFeePercentage { get; set; }

        public bool AdditionalFeePercentage_OverrideForStore { get; set; }

        /// <summary>
        /// showDebugInfo, StoreUrl and SerialNumber have display-name resources but no override
        /// flags.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.WorldlinePayment.showDebugInfo")]
        public bool showDebugInfo { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.WorldlinePayment.StoreUrl")]
        public string StoreUrl { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.WorldlinePayment.SerialNumber")]
        public string SerialNumber { get; set; }

        public LicenseStatus LicenseStatus { get; set; }

        public string TrialPeriodEnd { get; set; }

        /// <summary>
        /// Required by ILocalizedModel; it holds one ConfigurationLocalizedModel per language.
        /// </summary>
        public IList<ConfigurationLocalizedModel> Locales { get; set; }

        #endregion


        /// <summary>
        /// One row of the payment method list, with its id, text, image URL and two flags, Returned
        /// and Selected.
        /// </summary>
        public class WorldlineMethodListModel
        {
            public string Id { get; set; }

            public string Description { get; set; }

            public string ImageUrl { get; set; }

            public string PaymentMethod { get; set; }

            public bool Returned { get; set; }

            public bool Selected { get; set; }
        }

        #region Nested class

        /// <summary>
        /// Carries the per-language value of RedirectionTip, keyed by LanguageId, and reuses the
        /// same display-name resource as the top-level RedirectionTip property.
        /// </summary>
        public class ConfigurationLocalizedModel : ILocalizedLocaleModel
        {
            #region Properties

            /// <summary>
            /// Id of the language that this entry's RedirectionTip belongs to.
            /// </summary>
            public int LanguageId { get; set; }

            [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.WorldlinePayment.RedirectionTip")]
            public string RedirectionTip { get; set; }

            #endregion
        }

        #endregion
    }
}
