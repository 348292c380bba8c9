using System.Collections.Generic;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Payments.WorldlinePayment.Models
{
    /// <summary>
    /// Represents a payment method offered in the payment info form
    /// </summary>
    public record WorldlineMethodModel : BaseNopModel
    {
        #region Ctor

        public WorldlineMethodModel()
        {
            Logos = [];
        }

        #endregion

        #region Properties

        public string Id { get; set; }

        public string Description { get; set; }

        public string ImageUrl { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the card fields (hosted tokenization) are shown for this method
        /// </summary>
        public bool ShowCardFields { get; set; }

        public bool RequiresApplePay { get; set; }

        public IList<WorldlineLogoModel> Logos { get; set; }

        #endregion
    }
}
