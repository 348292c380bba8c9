using System.Collections.Generic;
using MelveVo.Plugin.Payments.WorldlinePayment.Domain;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Payments.WorldlinePayment.Models
{
    /// <summary>
    /// Represents the payment info model (the plugin's form in the checkout)
    /// </summary>
    public record PaymentInfoModel : BaseNopModel
    {
        #region Ctor

        public PaymentInfoModel()
        {
            Warnings = [];
            Methods = [];
        }

        #endregion

        #region Properties

        public CreateOrderMode CreateOrderMode { get; set; }

        public PaymentFlow PaymentFlow { get; set; }

        /// <summary>
        /// Gets a value indicating whether the customer picks the method and enters the card on the store page
        /// </summary>
        public bool IsDirect => PaymentFlow == PaymentFlow.DirectCheckout;

        public IList<string> Warnings { get; set; }

        public string RedirectionTip { get; set; }

        /// <summary>
        /// Gets or sets the URL that starts the payment before the order exists (order created after payment)
        /// </summary>
        public string StartPaymentUrl { get; set; }

        public bool UseCardFields { get; set; }

        /// <summary>
        /// Gets or sets the URL to which the payment form sends its debug messages
        /// </summary>
        public string ClientLogUrl { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the form is shown by another checkout than the host's
        /// </summary>
        public bool ExternalCheckoutPlugin { get; set; }

        public IList<WorldlineMethodModel> Methods { get; set; }

        public string SelectedMethod { get; set; }

        public bool TestMode { get; set; }

        public string TokenizerScriptUrl { get; set; }

        public string TokenizerScriptIntegrity { get; set; }

        public string HostedTokenizationUrl { get; set; }

        #endregion
    }
}
