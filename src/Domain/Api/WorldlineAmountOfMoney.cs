/*
 * Holds an amount as an integer of minor units plus a currency code, and converts it to and from
 * decimal major units. Each conversion asks GetDecimals how many fractional digits the currency
 * has, which gives a factor of 1, 100 or 1000. Rounding always goes midpoint away from zero. As a
 * result, Create and ToMinorUnits use the same scale as ToDecimal and FromMinorUnits for any given
 * code.
 */
using System;
using System.Linq;

using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.WorldlinePayment.Domain.Api;

/// <summary>
/// Represents an amount in the smallest currency unit (for example cents), together with the ISO 4217 currency code.
/// </summary>
public class WorldlineAmountOfMoney
{
  #region Constants

  /// <summary>
  /// Codes in this table map to 0 decimals. A code found in neither table, including an empty or
  /// unknown one, falls through to 2.
  /// </summary>
  private static readonly string[] _zeroDecimalCurrencies = { "BIF", "CLP", "DJF", "GNF", "ISK", "JPY", "KMF", "KRW", "PYG", "RWF", "UGX", "VND", "VUV", "XAF", "XOF", "XPF" };
  private static readonly string[] _threeDecimalCurrencies = { "BHD", "IQD", "JOD", "KWD", "LYD", "OMR", "TND" };

  #endregion

  #region Properties

  /// <summary>
  /// Gets or sets the amount expressed in minor units (e.g. euro cents for EUR). May be null if not set.
  /// </summary>
  [JsonProperty("amount")]
  public long? Amount { get; set; }

  /// <summary>
  /// Gets or sets the ISO 4217 currency code (e.g. EUR, USD).
  /// </summary>
  [JsonProperty("currencyCode")]
  public string CurrencyCode { get; set; }

  #endregion

  #region Utilities

  /// <summary>
  /// Returns number of decimal places used by the currency (typically 2; JPY/KRW use 0; some use 3).
  /// </summary>
  public static int GetDecimals(string currencyCode)
  {
    // Null becomes empty, and the code is trimmed and upper-cased, so " jpy " matches the table
    // entry JPY.
    var code = (currencyCode ?? "").Trim().ToUpperInvariant();
    if (_zeroDecimalCurrencies.Contains(code))
      return 0;

    return _threeDecimalCurrencies.Contains(code) ? 3 : 2;
  }

  /// <summary>
  /// Rounds <paramref name="amount"/> to the currency's fractional digits using midpoint away from zero.
  /// </summary>
  public static decimal RoundAmount(decimal amount, string currencyCode)
    => Math.Round(amount, GetDecimals(currencyCode), MidpointRounding.AwayFromZero);

  /// <summary>
  /// Converts a decimal amount in major units to the minor unit integer (e.g. 12.34 EUR -> 1234) using midpoint away from zero
  /// rounding.
  /// </summary>
  public static long ToMinorUnits(decimal amount, string currencyCode)
  {
    var decimals = GetDecimals(currencyCode);
    var factor = (decimal)Math.Pow(10, decimals);
    // Example: 12.345 EUR becomes 1234.5 and rounds to 1235, and 1500.5 JPY becomes 1501. A result
    // outside the long range throws OverflowException.
    return (long)Math.Round(amount * factor, 0, MidpointRounding.AwayFromZero);
  }

  /// <summary>
  /// Converts an integer amount in minor units to decimal major units.
  /// </summary>
  public static decimal FromMinorUnits(long amount, string currencyCode)
  {
    var decimals = GetDecimals(currencyCode);
    var factor = (decimal)Math.Pow(10, decimals);
    // Decimal division keeps the exact value, so 1235 minor units of KWD become 1.235.
    return amount / factor;
  }

  /// <summary>
  /// Factory helper to build <see cref="WorldlineAmountOfMoney"/> from a decimal amount in major units.
  /// </summary>
  public static WorldlineAmountOfMoney Create(decimal amount, string currencyCode)
    => new WorldlineAmountOfMoney
    {
      CurrencyCode = (currencyCode ?? "").Trim().ToUpperInvariant(),
      Amount = ToMinorUnits(amount, currencyCode)
    };

  #endregion

  #region Methods

  /// <summary>
  /// Converts the amount to decimal major units.
  /// </summary>
  public decimal ToDecimal()
  {
    // A missing amount reads as zero instead of failing.
    if (Amount == null)
      return 0M;

    return FromMinorUnits(Amount.Value, CurrencyCode);
  }

  /// <summary>
  /// Returns the human-readable amount string including currency code for logging and diagnostics.
  /// </summary>
  public override string ToString()
  {
    var value = ToDecimal();
    // Pads to the currency's digits, so 5 EUR minor units print as 0.05. Invariant culture keeps
    // the dot as the separator.
    var format = $"F{GetDecimals(CurrencyCode)}";
    return $"{value.ToString(format, System.Globalization.CultureInfo.InvariantCulture)} {CurrencyCode}";
  }

  #endregion
}
