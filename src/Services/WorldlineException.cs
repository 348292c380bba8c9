/*
 * Carries a failed Worldline API call as an exception, holding the HTTP status, error id, error
 * list, any declined payment or refund result and the raw body. Each constructor fills these from
 * a parsed error response, a plain message or a wrapped exception. Helper properties then classify
 * the failure by status or content. The message is built once, before the constructor body runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelveVo.Plugin.Payments.WorldlinePayment.Domain.Api;

namespace MelveVo.Plugin.Payments.WorldlinePayment.Services
{
    public class WorldlineException : Exception
    {
        public WorldlineException(int status, WorldlineErrorResponse error, string rawBody)
            : base(BuildMessage(status, error, rawBody))
        {
            Status = status;
            ErrorId = error?.ErrorId;
            // Errors is never null in any constructor, so the Any checks below need no guard on
            // the list itself.
            Errors = error?.Errors ?? new List<WorldlineApiError>();
            DeclinedPayment = error?.PaymentResult?.Payment;
            DeclinedRefund = error?.RefundResult;
            RawBody = rawBody;
        }

        public WorldlineException(int status, string message)
            : base(message)
        {
            Status = status;
            Errors = new List<WorldlineApiError>();
        }

        public WorldlineException(string message, Exception inner)
            : base(message, inner)
        {
            // Status 0 marks a failure with no HTTP status, so none of the status checks match.
            Status = 0;
            Errors = new List<WorldlineApiError>();
        }

        public int Status { get; }

        public string ErrorId { get; }

        public IList<WorldlineApiError> Errors { get; }

        public WorldlinePaymentResponse DeclinedPayment { get; }

        public WorldlineRefundResponse DeclinedRefund { get; }

        public string RawBody { get; }

        public bool IsUnauthorized => Status == 401 || Status == 403;

        public bool IsNotFound => Status == 404;

        public bool IsValidation => Status == 400;

        /// <summary>
        /// A failure counts as declined whenever the body carried a payment or refund result,
        /// whatever the status.
        /// </summary>
        public bool IsDeclined => DeclinedPayment != null || DeclinedRefund != null;

        public bool IsUnknownProduct => Errors.Any(error => string.Equals(error?.Id, "1075", StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Returns false for a blank prefix; otherwise compares trimmed property names, ignoring
        /// case, so "order" matches "Order.amountOfMoney".
        /// </summary>
        public bool Concerns(string propertyPrefix)
        {
            if (string.IsNullOrWhiteSpace(propertyPrefix))
                return false;

            return Errors.Any(error =>
                !string.IsNullOrWhiteSpace(error?.PropertyName)
                && error.PropertyName.Trim().StartsWith(propertyPrefix, StringComparison.OrdinalIgnoreCase));
        }

        private static string BuildMessage(int status, WorldlineErrorResponse error, string rawBody)
        {
            // Null entries are dropped and identical formatted texts appear only once.
            var errors = (error?.Errors ?? new List<WorldlineApiError>())
                .Where(e => e != null)
                .Select(e => string.IsNullOrWhiteSpace(e.PropertyName)
                    ? e.ToString()
                    : $"{e.ToString()} (field: {e.PropertyName})")
                .Where(text => !string.IsNullOrWhiteSpace(text))
                .Distinct()
                .ToList();

            string message;
            if (errors.Any())
                message = string.Join("; ", errors);
            else if (status == 401 || status == 403)
                message = "Worldline rejected the configured API credentials.";
            else if (!string.IsNullOrWhiteSpace(rawBody) && rawBody.Length <= 300)
                message = rawBody.Trim();
            else
                message = "Worldline returned an error.";

            // For example, status 404 with no errors, body "Not found" and errorId "abc" gives
            // "Not found (HTTP 404), errorId: abc."
            message += $" (HTTP {status})";
            if (!string.IsNullOrWhiteSpace(error?.ErrorId))
                message += ", errorId: " + error.ErrorId;

            return message + ".";
        }
    }
}
