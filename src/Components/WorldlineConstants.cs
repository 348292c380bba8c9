/*
 * Holds the locale resource names of the order notes the plugin writes, each built from one shared
 * prefix; the locale resource installer gives each of these names its English text.
 */
namespace MelveVo.Plugin.Payments.WorldlinePayment.Components;

/// <summary>
/// Constants of the plugin's order notes
/// </summary>
public static class WorldlineConstants
{
    /// <summary>
    /// Names of the locale resources of the order notes
    /// </summary>
    public static class LocaleStringKeys
    {
        /// <summary>
        /// Every key below starts with this prefix, e.g. Token.Note is
        /// "Plugins.Payments.WorldlinePayment.OrderNote.Token.Note".
        /// </summary>
        private const string Prefix = "Plugins.Payments.WorldlinePayment.OrderNote.";

        /// <summary>
        /// Note of a stored payment token
        /// </summary>
        public static class Token
        {
            public const string Note = Prefix + "Token.Note";
        }

        /// <summary>
        /// Labels of the transaction note
        /// </summary>
        public static class Transaction
        {
            /// <summary>
            /// The labels of one transaction note, each paired with an English text by the
            /// installer.
            /// </summary>
            public const string Header = Prefix + "Transaction.Header";
            public const string Status = Prefix + "Transaction.Status";
            public const string TransactionId = Prefix + "Transaction.TransactionId";
            public const string Mode = Prefix + "Transaction.Mode";
            public const string WorldlineStatus = Prefix + "Transaction.WorldlineStatus";
            public const string WorldlineCode = Prefix + "Transaction.WorldlineCode";
            public const string Category = Prefix + "Transaction.Category";
            public const string Type = Prefix + "Transaction.Type";
            public const string Product = Prefix + "Transaction.Product";
            public const string Attempted = Prefix + "Transaction.Attempted";
            public const string Authorized = Prefix + "Transaction.Authorized";
            public const string Captured = Prefix + "Transaction.Captured";
            /// <summary>
            /// The field name differs from its key, which ends in Transaction.MerchantReference.
            /// </summary>
            public const string MerchantReferenceTrunc = Prefix + "Transaction.MerchantReference";
            public const string WorldlineAuth = Prefix + "Transaction.WorldlineAuth";
            public const string RecurringReady = Prefix + "Transaction.RecurringReady";
            public const string Cancellable = Prefix + "Transaction.Cancellable";
            public const string Refundable = Prefix + "Transaction.Refundable";
            public const string Changed = Prefix + "Transaction.Changed";
        }

        /// <summary>
        /// Common words of the notes
        /// </summary>
        public static class Catalog
        {
            /// <summary>
            /// Test and Live name the environment, and Error names a failure.
            /// </summary>
            public const string Test = Prefix + "Catalog.Test";
            public const string Live = Prefix + "Catalog.Live";
            public const string Error = Prefix + "Catalog.Error";
        }

        /// <summary>
        /// Labels of the card used
        /// </summary>
        public static class Card
        {
            /// <summary>
            /// The field is named Found, but its key ends in Card.Number.
            /// </summary>
            public const string Found = Prefix + "Card.Number";
            public const string Expiry = Prefix + "Card.Expiry";
            public const string Country = Prefix + "Card.Country";
        }
    }
}
