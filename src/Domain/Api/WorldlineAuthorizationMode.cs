/*
 * Holds the authorization mode strings for the provider: a sale, a final authorization or a
 * pre-authorization.
 */
namespace MelveVo.Plugin.Payments.WorldlinePayment.Domain.Api
{
    /// <summary>Auth mode constants for final authorization and capture.</summary>
    public static class WorldlineAuthorizationMode
    {
        public const string Sale = "SALE";
        public const string FinalAuthorization = "FINAL_AUTHORIZATION";
        public const string PreAuthorization = "PRE_AUTHORIZATION";
    }
}
