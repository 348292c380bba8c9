/*
 * Voids a Worldline payment for a nopCommerce order, and logs a warning once when no payment
 * product matches a currency and country. The void loads the store's settings and credentials,
 * gets the authorized payment id from the order, reads the payment's details and cancels it when
 * Worldline marks it cancellable. A payment already in a failure state is marked voided with only
 * an order note. Any other state returns an error and leaves the order status unchanged.
 * Exceptions become errors on the result.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.WorldlinePayment.Domain;
using MelveVo.Plugin.Payments.WorldlinePayment.Domain.Api;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Catalog;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;

namespace MelveVo.Plugin.Payments.WorldlinePayment.Services;

/// <summary>
/// Represents the Worldline payment manager.
/// </summary>
public partial class WorldlinePaymentManager : IWorldlinePaymentManager
{
	/// <inheritdoc />
	public async Task<VoidPaymentResult> VoidAsync(VoidPaymentRequest voidPaymentRequest)
	{
		var result = new VoidPaymentResult();
		var order = voidPaymentRequest.Order;
		var settings = await this.LoadSettingsAsync(order.StoreId);
		var credentials = this.GetCredentials(settings);
		var paymentId = TryGetAuthorizedPaymentId(order);

		if (paymentId is null) {
			result.AddError("Order note not found");
			return result;
		}

		try {
			var payment = await this._apiClient.GetPaymentDetailsAsync(paymentId, credentials);
			var paymentStatus = WorldlinePaymentStatus.Normalize(payment?.Status);

			// The property pattern does not match a null payment, so a missing answer goes on to
			// the failure check instead of being cancelled.
			if (payment is { StatusOutput.IsCancellable: true }) {
				var cancelPayment = await this._apiClient.CancelPaymentAsync(paymentId, new WorldlineCancelPaymentRequest { IsFinal = true }, credentials);
				await this.SaveOrderNoteAsync(order, $"Payment for order {paymentId} voided. Status: {cancelPayment?.Payment?.Status}");
			} else if (WorldlinePaymentStatus.IsFailure(payment)) {
				await this.SaveOrderNoteAsync(order, $"Payment for order {paymentId} void failed. Status: {paymentStatus}");
			} else {
				result.AddError($"Payment for order {paymentId} is not cancellable in Worldline. Status: {paymentStatus}");
				return result;
			}

			// Only the cancel and failure branches reach this line, because the not-cancellable
			// branch has already returned.
			result.NewPaymentStatus = PaymentStatus.Voided;
		} catch (WorldlineException ex) {
			if (this._showDebugInfo)
				await this.LogMessageAsync($"Failed to void payment for order #{order.Id}. Message: {ex.Message}");
			result.AddError(ex.Message);
		} catch (Exception ex) {
			if (this._showDebugInfo)
				await this.LogMessageAsync($"Failed to void payment for order #{order.Id}. Message: {ex.Message}");
			// For a wrapped exception the inner exception's message is reported instead of the
			// wrapper's. The Worldline branch above always uses its own message.
			result.AddError(ex.InnerException is not null ? ex.InnerException.Message : ex.Message);
		}

		return result;
	}

	/// <summary>
	/// Logs a warning once when no payment methods are available for the currency and country.
	/// </summary>
	/// <param name="currencyCode">Currency code from nopCommerce</param>
	/// <param name="countryCode">Country code from nopCommerce</param>
	/// <param name="credentials">Worldline credentials</param>
	/// <param name="filtered">Is payment methods filtered?</param>
	protected async Task LogEmptyCurrencyCountryPaymentMethodsAsync(string currencyCode, string countryCode,
		WorldlineCredentials credentials, bool filtered)
	{
		var cacheKey = this.GetCacheKey(WorldlineDefaults.NoMethodsWarningCacheKey,
			credentials.CacheKeyPart, currencyCode, countryCode, filtered);

		// The cached true marks the warning as written for this credentials, currency, country and
		// filter key. Later calls with the same key find it and skip the log until the entry
		// expires.
		await this._staticCacheManager.GetAsync(cacheKey, async () =>
		{
			await this._logger.WarningAsync(!filtered
				? $"No payment product found for currency {currencyCode} and country {countryCode}. Check your currency and country setup."
				: $"No eligible payment product found for currency {currencyCode} and country {countryCode}. Check your currency and country setup.", customer: null);

			return true;
		});
	}
}
