using System.Collections.Generic;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Payments.WorldlinePayment.Models
{
    /// <summary>
    /// Represents the page that tells the customer why a payment did not go through
    /// </summary>
    public record ErrorMessageModel : BaseNopModel
    {
        #region Ctor

        public ErrorMessageModel()
        {
            Warnings = [];
        }

        #endregion

        #region Properties

        public IList<string> Warnings { get; set; }

        /// <summary>
        /// Gets or sets the URL of the link shown under the warnings (none when empty)
        /// </summary>
        public string ReturnUrl { get; set; }

        public string ReturnText { get; set; }

        #endregion
    }
}
