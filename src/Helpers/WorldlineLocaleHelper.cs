/*
 * Converts language-culture codes into the lang_REGION form and turns payment product ids into
 * display names. Map splits the code on hyphen or underscore and keeps the first part as the
 * language and the last part as the region. A missing or malformed region is filled from a fixed
 * table or by repeating the language. GetProductName looks ids up in a built-in table and falls
 * back to a generic label.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace MelveVo.Plugin.Payments.WorldlinePayment.Helpers;

public static class WorldlineLocaleHelper
{
    /// <summary>
    /// Final gate for Map: two ASCII lower-case letters, an underscore, then two ASCII upper-case
    /// letters; anything else yields null.
    /// </summary>
    private static readonly Regex LocalePattern = new(@"^[a-z]{2}_[A-Z]{2}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Keys compare case-insensitively, and only the last two characters of each value are used, as
    /// the region.
    /// </summary>
    private static readonly Dictionary<string, string> NeutralCodeFallbacks = new(StringComparer.OrdinalIgnoreCase)
    {
        ["nl"] = "nl_NL",
        ["en"] = "en_GB",
        ["fr"] = "fr_FR",
        ["de"] = "de_DE",
        ["it"] = "it_IT",
        ["es"] = "es_ES",
        ["sv"] = "sv_SE",
        ["no"] = "no_NO",
        ["nb"] = "nb_NO",
        ["da"] = "da_DK",
        ["fi"] = "fi_FI",
        ["pt"] = "pt_PT",
        ["pl"] = "pl_PL",
        ["cs"] = "cs_CZ",
        ["sk"] = "sk_SK",
        ["ro"] = "ro_RO",
        ["hu"] = "hu_HU",
        ["tr"] = "tr_TR"
    };

    /// <summary>
    /// Lookup for GetProductName; ids absent from this table get a generic label instead.
    /// </summary>
    private static readonly Dictionary<int, string> ProductNames = new()
    {
        [1] = "iDEAL",
        [2] = "PayPal",
        [3] = "Bancontact Mobile",
        [11] = "Maestro (NL)",
        [117] = "Visa",
        [125] = "balancedesktop",
        [130] = "Visa Debit",
        [132] = "webshopticket",
        [302] = "Visa Electron",
        [320] = "Werelds Cadeaukaart",
        [350] = "MasterCard",
        [771] = "MasterCard Debit",
        [809] = "Bancontact",
        [840] = "KBC PAYMENT BUTTON",
        [900] = "Santander Consumer Finance Betaalmethode",
        [3012] = "Zinia Betaalmethode",
        [3103] = "Bancontact mini transfer",
        [3112] = "Maestro UK",
        [3116] = "Cheque Кадо",
        [3203] = "Credit card",
        [3204] = "Prepaycard",
        [3302] = "Maestro International",
        [3306] = "CARTE BANKAIRE",
        [3307] = "CARTE BANKAIRE",
        [5001] = "SEPA Direct Debits",
        [5300] = "SEPA Credit transfer",
        [5402] = "eps-Überweisung",
        [5403] = "Przelewy24",
        [5404] = "Platba 24",
        [5406] = "Rýchlá Platba 24",
        [5407] = "Bankoverschrijving in chf",
        [5408] = "Waardebonnen",
        [5412] = "Przelewy24",
        [5500] = "Fashioncheque",
        [5601] = "SOFORT"
    };

    /// <summary>
    /// Maps a language-culture code (e.g. "nl-NL", "fr", "en_GB") to the locale format Worldline
    /// expects, lower-case language and upper-case region joined by underscore (e.g. "nl_NL").
    /// Returns <see langword="null"/> for codes that cannot be normalised.
    /// </summary>
    public static string Map(string languageCulture)
    {
        if (string.IsNullOrWhiteSpace(languageCulture))
        {
            return null;
        }

        // Hyphens and underscores both split: "nl-NL" and "en_GB" give two parts, "zh-Hant-TW"
        // gives three, and only the first and the last part are used.
        var parts = languageCulture.Trim().Replace('-', '_').Split('_');
        var language = parts[0].ToLowerInvariant();
        // Language codes of three or more letters, such as "fil", are rejected outright, not
        // truncated.
        if (language.Length != 2)
        {
            return null;
        }

        var region = parts.Length > 1 ? parts[^1].ToUpperInvariant() : null;
        // "fr" has no region, so "fr_FR"[^2..] gives "FR"; "zh-Hant" has a four-letter region and
        // no table entry, so the language is reused, giving "zh_ZH".
        if (string.IsNullOrEmpty(region) || region.Length != 2)
        {
            region = NeutralCodeFallbacks.TryGetValue(language, out var fallback) ? fallback[^2..] : language.ToUpperInvariant();
        }

        var locale = language + "_" + region;
        // Catches parts that are not letters: "n1-NL" passes the length checks but fails here and
        // returns null.
        return LocalePattern.IsMatch(locale) ? locale : null;
    }

    /// <summary>
    /// Resolves a presentation name for a product id against the built-in table,
    /// falling back to a generic label with the id.
    /// </summary>
    public static string GetProductName(int? productId)
    {
        if (productId == null)
        {
            return null;
        }
        else
        {
            // Unknown ids fall back to the label, so 42 gives "product #42".
            return ProductNames.TryGetValue(productId.Value, out var name) ? name : $"product #{productId}";
        }
    }
}
