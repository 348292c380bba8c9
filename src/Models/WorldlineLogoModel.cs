using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Payments.WorldlinePayment.Models
{
    /// <summary>
    /// Represents the logo of a card brand of a payment method
    /// </summary>
    public record WorldlineLogoModel : BaseNopModel
    {
        #region Properties

        public string Name { get; set; }

        public string ImageUrl { get; set; }

        #endregion
    }
}
