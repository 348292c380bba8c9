/*
 * Declares the low-level calls to the provider's API, each taking WorldlineCredentials as an
 * argument rather than holding them. It covers connection testing, hosted checkout and
 * tokenization pages, payment and subsequent payment creation, payment detail reads, capture,
 * cancel, refund, product listing and token deletion.
 */
using MelveVo.Plugin.Payments.WorldlinePayment.Domain;
using MelveVo.Plugin.Payments.WorldlinePayment.Domain.Api;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Payments.WorldlinePayment.Services
{
    public interface IWorldlineApiClient
    {
        Task<WorldlineTestConnection> TestConnectionAsync(WorldlineCredentials credentials);
        /// <summary>
        /// Only the three create calls accept an optional idempotenceKey; capture, refund and
        /// cancel take none.
        /// </summary>
        Task<WorldlineCreateHostedCheckoutResponse> CreateHostedCheckoutAsync(WorldlineCreateHostedCheckoutRequest request, WorldlineCredentials credentials, string idempotenceKey = null);
        Task<WorldlineGetHostedCheckoutResponse> GetHostedCheckoutAsync(string hostedCheckoutId, WorldlineCredentials credentials);
        Task<WorldlineCreateHostedTokenizationResponse> CreateHostedTokenizationAsync(WorldlineCreateHostedTokenizationRequest request, WorldlineCredentials credentials);
        Task<WorldlineCreatePaymentResponse> CreatePaymentAsync(WorldlineCreatePaymentRequest request, WorldlineCredentials credentials, string idempotenceKey = null);
        Task<WorldlineSubsequentPaymentResponse> CreateSubsequentPaymentAsync(string paymentId, WorldlineSubsequentPaymentRequest request, WorldlineCredentials credentials, string idempotenceKey = null);
        Task<WorldlinePaymentResponse> GetPaymentDetailsAsync(string paymentId, WorldlineCredentials credentials);
        Task<WorldlineCancelPaymentResponse> CancelPaymentAsync(string paymentId, WorldlineCancelPaymentRequest request, WorldlineCredentials credentials);
        Task<WorldlineCaptureResponse> CapturePaymentAsync(string paymentId, WorldlineCapturePaymentRequest request, WorldlineCredentials credentials);
        Task<WorldlineRefundResponse> RefundPaymentAsync(string paymentId, WorldlineRefundRequest request, WorldlineCredentials credentials);
        /// <summary>
        /// Amount here is a nullable long and isRecurring is nullable, unlike the decimal amount
        /// and plain bool in the manager's product lookup.
        /// </summary>
        Task<System.Collections.Generic.IList<WorldlinePaymentProduct>> GetPaymentProductsAsync(string countryCode, string currencyCode, string locale, long? amount, bool? isRecurring, WorldlineCredentials credentials);
        Task DeleteTokenAsync(string tokenId, WorldlineCredentials credentials);
    }
}
