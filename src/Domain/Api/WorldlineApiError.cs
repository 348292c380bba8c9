/*
 * Maps one entry from the provider's error list and turns it into a single line of text for order
 * notes.
 */
using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.WorldlinePayment.Domain.Api;

/// <summary>
/// Single validation or processing error returned by the Worldline REST API.
/// </summary>
public class WorldlineApiError
{
  #region Properties

  /// <summary>
  /// Error category (e.g. validation, processing, system).
  /// </summary>
  [JsonProperty("category")]
  public string Category { get; set; }

  /// <summary>
  /// Preferred application-level error code when provided.
  /// </summary>
  [JsonProperty("code")]
  public string Code { get; set; }

  /// <summary>
  /// Explicit machine-readable error code when present.
  /// </summary>
  [JsonProperty("errorCode")]
  public string ErrorCode { get; set; }

  /// <summary>
  /// HTTP status code when provided by the API.
  /// </summary>
  [JsonProperty("httpStatusCode")]
  public int? HttpStatusCode { get; set; }

  /// <summary>
  /// Worldline error or correlation identifier when present.
  /// </summary>
  [JsonProperty("id")]
  public string Id { get; set; }

  /// <summary>
  /// Human-readable explanation of the error.
  /// </summary>
  [JsonProperty("message")]
  public string Message { get; set; }

  /// <summary>
  /// Field name the error refers to (e.g. order.customer.contactDetails.emailAddress).
  /// </summary>
  [JsonProperty("propertyName")]
  public string PropertyName { get; set; }

  /// <summary>
  /// True if a retry might succeed without changing the request.
  /// </summary>
  [JsonProperty("retriable")]
  public bool? Retriable { get; set; }

  #endregion

  #region Methods

  /// <summary>
  /// Human-readable text for nop order notes: message plus explicit error code when present.
  /// Falls back to <see cref="Id"/> or <see cref="Category"/> when needed.
  /// </summary>
  public override string ToString()
  {
    // A non-blank ErrorCode wins. A blank one falls back to Code, which may itself be null.
    var errorCode = string.IsNullOrWhiteSpace(ErrorCode) ? Code : ErrorCode;
    // The text falls back from Message to Id and then to Category, so something identifying still
    // appears when the message is missing.
    var text = string.IsNullOrWhiteSpace(Message) ? Id : Message;
    if (string.IsNullOrWhiteSpace(text))
      text = Category;

    // Example: Message "Card declined" with Code "X1" gives "Card declined (X1)". When there is no
    // text at all, the code stands alone.
    if (!string.IsNullOrWhiteSpace(errorCode))
      text = string.IsNullOrWhiteSpace(text) ? errorCode : $"{text} ({errorCode})";

    // Returns an empty string, never null, when every field is blank.
    return text ?? "";
  }

  #endregion
}
