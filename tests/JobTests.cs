/*
 * End-to-end tests that act as a browser against the example host. They post forms with
 * HttpClient, read pages with regular expressions and follow redirects by hand, so calls to the
 * host carry the session cookies while calls to the Worldline server go through a cookie-less
 * client. All tests share one host and database, so each first resets the plugin settings with
 * ConfigureAsync and refills the cart. Order changes that arrive by webhook are awaited with
 * SettleAsync before asserting. The private helpers cover hosted checkout, card tokenization, form
 * scraping and reading order ids.
 */
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using MelveVo.Plugin.Payments.WorldlinePayment;
using MelveVo.Plugin.Payments.WorldlinePayment.Domain;
using MelveVo.Plugin.Payments.WorldlinePayment.Domain.Api;
using MelveVo.Plugin.Payments.WorldlinePayment.Helpers;
using MelveVo.Plugin.Payments.WorldlinePayment.Services;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Nop.Core.Domain.Cms;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Payments;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Xunit;

namespace WorldlinePayment.Tests;

/// <summary>One test a job of JOBS.md, run through the example host against the Worldline stand-in.</summary>
[Collection("host")]
public class JobTests(HostFixture host)
{
    /// <summary>
    /// Shared and cookie-less, with automatic redirects off so every redirect passes through
    /// FollowAsync.
    /// </summary>
    private static readonly HttpClient Outside = new(new HttpClientHandler { AllowAutoRedirect = false });

    /// <summary>
    /// Duplicate names are kept in order, which repeated fields such as several checked
    /// SelectedMethodIds need.
    /// </summary>
    private static FormUrlEncodedContent Form(params (string, string)[] fields) =>
        new(fields.Select(f => new KeyValuePair<string, string>(f.Item1, f.Item2)));

    /// <summary>Follows redirects like a browser: the host's pages with the host's cookies, the stand-in's pages outside.</summary>
    private async Task<HttpResponseMessage> FollowAsync(HttpClient browser, HttpResponseMessage response)
    {
        while ((int)response.StatusCode is >= 300 and < 400)
        {
            var location = new Uri(browser.BaseAddress!, response.Headers.Location!);
            response = location.Authority == browser.BaseAddress!.Authority ? await browser.GetAsync(location) : await Outside.GetAsync(location);
        }
        return response;
    }

    /// <summary>On the stand-in's hosted checkout page, presses Pay, Decline or Cancel and comes back to the shop.</summary>
    private async Task<HttpResponseMessage> HostedCheckoutAsync(HttpClient browser, HttpResponseMessage toCheckout, string action)
    {
        var page = await FollowAsync(browser, toCheckout);
        var html = await page.Content.ReadAsStringAsync();
        // Takes the first post form's action and its productId field; a missing match yields "",
        // and the post then goes to the page's own URL.
        var formAction = Regex.Match(html, "<form method=\"post\" action=\"([^\"]+)\"").Groups[1].Value;
        var product = Regex.Match(html, "name=\"productId\" value=\"(\\d+)\"").Groups[1].Value;
        // The action is resolved against the page's final URI after redirects, so a relative
        // action lands on the server that served the page.
        var back = await Outside.PostAsync(new Uri(page.RequestMessage!.RequestUri!, formAction),
            Form(("action", action), ("productId", product), ("cardNumber", "4111111111111111"), ("expiryDate", "12/30")));
        return await FollowAsync(browser, back);
    }

    /// <summary>Enters a card in the stand-in's hosted tokenization page (what its iframe does), expecting it accepted or refused, and gives the tokenization id.</summary>
    private async Task<string> TokenizeCardAsync(string paymentPage, string cardNumber = "4111111111111111", HttpStatusCode expected = HttpStatusCode.OK)
    {
        // The URL comes from the inline script variable, and its last path segment is the
        // tokenization id handed back to the caller.
        var url = Regex.Match(paymentPage, "var hostedTokenizationUrl = '([^']+)'").Groups[1].Value;
        Assert.NotEmpty(url);
        var id = new Uri(url).Segments.Last();
        // An absolute path replaces the URL's path but keeps its scheme and authority, so the card
        // goes to the same server.
        var result = await Outside.PostAsync(new Uri(new Uri(url), $"/hostedtokenization/{id}/card"),
            new StringContent($"{{\"cardNumber\":\"{cardNumber}\",\"expiryDate\":\"12/30\",\"cvv\":\"123\",\"cardholderName\":\"Anna\"}}", Encoding.UTF8, "application/json"));
        Assert.Equal(expected, result.StatusCode);
        // The id is returned even when the card was refused, once the status matched expected.
        return id;
    }

    /// <summary>The fields a browser posts from the page's form (checked boxes, selected options), some values changed.</summary>
    private static List<(string, string)> FormOf(string page, params (string name, string value)[] changes)
    {
        var fields = new List<(string, string)>();
        // Unchecked checkboxes are skipped as a browser skips them; every other input, hidden ones
        // included, is sent.
        foreach (Match input in Regex.Matches(page, "<input ([^>]*)>"))
        {
            // A missing attribute gives "", and values are HTML-decoded, so &amp; in the markup is
            // sent as &.
            string Attribute(string name) => WebUtility.HtmlDecode(Regex.Match(input.Groups[1].Value, $"\\b{name}=\"([^\"]*)\"").Groups[1].Value);
            if (Attribute("type") != "checkbox" || input.Value.Contains("checked=\"checked\""))
                fields.Add((Attribute("name"), Attribute("value")));
        }
        // Each select sends the value of its option marked selected, or "" when none is.
        foreach (Match select in Regex.Matches(page, "<select [^>]*name=\"([^\"]+)\"[^>]*>(.*?)</select>", RegexOptions.Singleline))
            fields.Add((select.Groups[1].Value, Regex.Match(select.Groups[2].Value, "<option value=\"([^\"]*)\" selected").Groups[1].Value));
        // A change replaces every field of that name, not just the first; changing
        // SelectedMethodIds to "1" drops all checked method boxes and sends only 1. Names absent
        // from the page are simply added.
        fields.RemoveAll(field => changes.Any(change => change.name == field.Item1));
        fields.AddRange(changes.Select(change => (change.name, change.value)));
        return fields;
    }

    private static int OrderId(HttpResponseMessage page)
    {
        // The id is read from the final request path after redirects, e.g. /checkout/completed/42
        // gives 42; on any other page the assertion fails and shows the URL, status and body.
        var match = Regex.Match(page.RequestMessage!.RequestUri!.AbsolutePath, @"checkout/completed/(\d+)");
        Assert.True(match.Success, $"not an order page: {page.RequestMessage.RequestUri} {page.StatusCode} {page.Content.ReadAsStringAsync().Result}");
        return int.Parse(match.Groups[1].Value);
    }

    /// <summary>Places an order in the hosted checkout flow (order before payment) and pays it on the stand-in's page.</summary>
    private async Task<int> PayPlacedOrderAsync(HttpClient browser, string action = "pay")
    {
        host.FillCart(("MUG-1", 2));
        // The payment method page is loaded in the same session before confirming, as a browser
        // would.
        await browser.GetStringAsync("/checkout/paymentmethod");
        var back = await HostedCheckoutAsync(browser, await browser.PostAsync("/Checkout/Confirm", Form()), action);
        // Only a paid checkout returns to the order's completed page; otherwise the highest order
        // id in the database is taken as the order just placed.
        var orderId = action == "pay" ? OrderId(back) : host.Db.GetAll<Nop.Core.Domain.Orders.Order>().Max(o => o.Id);
        await host.SettleAsync(orderId);
        return orderId;
    }

    /// <summary>Places an order in the direct checkout flow (order before payment) paid with a card entered in the card fields.</summary>
    private async Task<HttpResponseMessage> PayByCardAsync(HttpClient browser, params (string sku, int quantity)[] cart)
    {
        // With no items the cart is left as it is, which the recurring test needs after adding its
        // product through the shop.
        if (cart.Length > 0)
            host.FillCart(cart);
        var page = await browser.GetStringAsync("/checkout/paymentmethod");
        // The tokenization id is posted as Worldline_CardToken together with the cards method id
        // and browser data.
        var token = await TokenizeCardAsync(page);
        var paid = await FollowAsync(browser, await browser.PostAsync("/Checkout/Confirm",
            Form(("Worldline_MethodId", WorldlineDefaults.CardsMethodId), ("Worldline_CardToken", token), ("Worldline_BrowserData", "{\"ColorDepth\":24}"))));
        await host.SettleAsync(OrderId(paid));
        return paid;
    }

    private async Task CaptureAsync(HttpClient browser, int orderId)
    {
        // Captures through the host's admin endpoint, then waits for the webhooks that follow.
        await browser.PostAsync($"/HostAdmin/Capture?orderId={orderId}", Form());
        await host.SettleAsync(orderId);
    }

    /// <summary>
    /// Loads settings of type T without a store id.
    /// </summary>
    private Task<T> Settings<T>() where T : class, Nop.Core.Configuration.ISettings, new() =>
        host.InScopeAsync(services => services.GetRequiredService<ISettingService>().LoadSettingAsync<T>());

    /// <summary>
    /// Uninstalls first so removal can be checked, then installs and updates. Removal must take the
    /// plugin out of the active payment and widget lists and delete its settings and resources;
    /// install plus update must bring back defaults and activations. A missing resource is returned
    /// as its own key, so equality with the key means absent.
    /// </summary>
    [Fact]
    public async Task Install_update_and_uninstall_keep_settings_resources_and_activations()
    {
        var browser = host.Browser();
        await browser.PostAsync("/HostAdmin/UninstallPlugin", Form());
        Assert.DoesNotContain(PluginLog.SystemName, (await Settings<PaymentSettings>()).ActivePaymentMethodSystemNames);
        Assert.DoesNotContain(PluginLog.SystemName, (await Settings<WidgetSettings>()).ActiveWidgetSystemNames);
        Assert.False(await host.InScopeAsync(s => s.GetRequiredService<ISettingService>().SettingExistsAsync(new WorldlinePaymentSettings(), x => x.MerchantReference)));
        Assert.Equal(ResourceKeys.BackToCartMessage, await host.InScopeAsync(s => s.GetRequiredService<ILocalizationService>().GetResourceAsync(ResourceKeys.BackToCartMessage)));

        await browser.PostAsync("/HostAdmin/InstallPlugin", Form());
        await browser.PostAsync("/HostAdmin/UpdatePlugin", Form());
        var settings = await Settings<WorldlinePaymentSettings>();
        Assert.Equal(WorldlineDefaults.OrderPlaceholder, settings.MerchantReference);
        Assert.True(settings.SendOrderLines);
        Assert.Contains(PluginLog.SystemName, (await Settings<PaymentSettings>()).ActivePaymentMethodSystemNames);
        Assert.Contains(PluginLog.SystemName, (await Settings<WidgetSettings>()).ActiveWidgetSystemNames);
        Assert.NotEqual(ResourceKeys.BackToCartMessage, await host.InScopeAsync(s => s.GetRequiredService<ILocalizationService>().GetResourceAsync(ResourceKeys.BackToCartMessage)));
    }

    /// <summary>
    /// The page is loaded twice with fresh Browser clients, once with the baseline credentials and
    /// once with a wrong API secret, so the connection status reflects the settings at load time.
    /// </summary>
    [Fact]
    public async Task Configuration_page_shows_settings_connection_methods_and_licence()
    {
        await host.ConfigureAsync();
        var page = await host.Browser().GetStringAsync("/Admin/WorldlinePaymentSettings/Configure");
        Assert.Contains("value=\"StandInMerchant\"", page);
        Assert.Contains($"{host.HostUrl}/worldline-webhook", page);
        Assert.Matches("id=\"connection-status\" class=\"ok\">[^<]+<", page);
        Assert.Contains("name=\"SelectedMethodIds\" value=\"1\"", page);
        Assert.Contains("VISA", page);
        Assert.Contains($"id=\"licence-status\">{LicenseStatus.Unregistered}<", page);
        Assert.Contains($"id=\"store-url\">{host.HostUrl}/", page);

        await host.ConfigureAsync(s => s.ApiSecret = "wrong");
        page = await host.Browser().GetStringAsync("/Admin/WorldlinePaymentSettings/Configure");
        Assert.Contains("id=\"connection-status\" class=\"failed\"", page);
    }

    /// <summary>
    /// Posts the scraped form with edits that exercise how input is cleaned on save. The padded
    /// merchant id is stored trimmed, and the angle brackets of "&lt;Shop&gt;" are gone, leaving
    /// "Shop" and two spaces before the placeholder. The long reference is cut to
    /// MerchantReferenceMaxLength, and PaymentFlowId 10 leaves the flow HostedCheckout. The empty
    /// webhook secret only brings a warning, and serial ABC-123 gives BadSerialNumber.
    /// </summary>
    [Fact]
    public async Task Saving_the_configuration_stores_settings_globally_and_per_store()
    {
        await host.ConfigureAsync();
        var browser = host.Browser();
        var fields = FormOf(await browser.GetStringAsync("/Admin/WorldlinePaymentSettings/Configure"),
            ("MerchantId", " StandInMerchant "), ("WebhookSecret", ""), ("PaymentFlowId", "10"), ("AdditionalFee", "1.5"),
            ("MerchantReference", "<Shop> " + WorldlineDefaults.OrderPlaceholder + " with a very long tail of text"), ("RedirectionTip", "Pay safely"),
            ("Locales[0].RedirectionTip", "Pay safely (en)"), ("SerialNumber", "ABC-123"), ("SelectedMethodIds", "1"), ("save", "save"));
        var saved = await FollowAsync(browser, await browser.PostAsync("/Admin/WorldlinePaymentSettings/Configure", Form(fields.ToArray())));
        var page = await saved.Content.ReadAsStringAsync();

        var settings = await Settings<WorldlinePaymentSettings>();
        Assert.Equal("StandInMerchant", settings.MerchantId);
        Assert.Equal(PaymentFlow.HostedCheckout, settings.PaymentFlow);
        Assert.Equal(1.5m, settings.AdditionalFee);
        Assert.Equal("1", settings.EnabledMethods);
        Assert.True(settings.MerchantReference.Length <= WorldlineDefaults.MerchantReferenceMaxLength);
        Assert.StartsWith("Shop  " + WorldlineDefaults.OrderPlaceholder, settings.MerchantReference);
        Assert.Equal("ABC-123", settings.SerialNumber);
        // Locales[0] is stored as the localized setting for language 1 and read back for store 0.
        Assert.Equal("Pay safely (en)", await host.InScopeAsync(s => s.GetRequiredService<ILocalizationService>().GetLocalizedSettingAsync(settings, x => x.RedirectionTip, 1, 0)));
        // The page is HTML-decoded before the search, since the message may hold characters the
        // page encodes.
        Assert.Contains(await host.InScopeAsync(s => s.GetRequiredService<ILocalizationService>().GetResourceAsync(WorldlineLocaleResourceNames.WebhookSecretRequired)), WebUtility.HtmlDecode(page));
        Assert.Contains($"id=\"licence-status\">{LicenseStatus.BadSerialNumber}<", page);
        Assert.Contains("The configuration has been updated successfully.", page);

        //a fee that is no number is refused with a message, nothing saved
        var refused = await browser.PostAsync("/Admin/WorldlinePaymentSettings/Configure", Form(FormOf(page, ("AdditionalFee", "abc"), ("MerchantId", "Other"), ("save", "save")).ToArray()));
        Assert.Contains("validation-summary-errors", await refused.Content.ReadAsStringAsync());
        Assert.Equal("StandInMerchant", (await Settings<WorldlinePaymentSettings>()).MerchantId);

        //a second store, chosen as the admin's scope: the overridden setting is stored for it alone
        var store = host.Db.Insert(new Nop.Core.Domain.Stores.Store { Name = "Second", Url = host.HostUrl + "/" });
        // Saves the new store's id as customer 1's admin store scope; ContinueWith turns the save
        // into the Task<bool> that InScopeAsync accepts.
        await host.InScopeAsync(s => s.GetRequiredService<Nop.Services.Common.IGenericAttributeService>()
            .SaveAttributeAsync(host.Db.GetById<Nop.Core.Domain.Customers.Customer>(1), "AdminAreaStoreScopeConfiguration", store.Id).ContinueWith(_ => true));
        try
        {
            // ApiKey_OverrideForStore=true marks ApiKey as overridden for the scoped store only.
            fields = FormOf(await browser.GetStringAsync("/Admin/WorldlinePaymentSettings/Configure"), ("ApiKey_OverrideForStore", "true"), ("ApiKey", "StoreKey"), ("save", "save"));
            await browser.PostAsync("/Admin/WorldlinePaymentSettings/Configure", Form(fields.ToArray()));
            Assert.Equal("StoreKey", (await host.InScopeAsync(s => s.GetRequiredService<ISettingService>().LoadSettingAsync<WorldlinePaymentSettings>(store.Id))).ApiKey);
            Assert.Equal("StandInApiKey", (await Settings<WorldlinePaymentSettings>()).ApiKey);
            Assert.Contains("name=\"ApiKey_OverrideForStore\" value=\"true\" checked", await browser.GetStringAsync("/Admin/WorldlinePaymentSettings/Configure"));
        }
        finally
        {
            // The store is deleted even when an assertion fails, so later tests do not see it.
            host.Db.Delete(store);
        }
    }

    /// <summary>
    /// With showDebugInfo on, a client message holding a newline and 1000 extra characters is
    /// posted. The downloaded log must show it as one line holding both parts and shorter than
    /// ClientLogMaxLength + 100. Clearing the log must then remove it.
    /// </summary>
    [Fact]
    public async Task Debug_log_appends_downloads_and_clears()
    {
        await host.ConfigureAsync(s => s.showDebugInfo = true);
        var browser = host.Browser();
        var logged = await browser.PostAsync("/worldline-clientlog", Form(("message", "card fields ready\nforged line" + new string('x', 1000))));
        Assert.Contains("\"logged\":true", await logged.Content.ReadAsStringAsync());

        var log = await browser.GetStringAsync("/Admin/WorldlinePaymentSettings/GetLogFile");
        var line = log.Split('\n').Single(l => l.Contains("card fields ready"));
        Assert.Contains("forged line", line);
        Assert.True(line.Length < WorldlineDefaults.ClientLogMaxLength + 100);

        await browser.GetAsync("/Admin/WorldlinePaymentSettings/ClearLogFile");
        Assert.DoesNotContain("card fields ready", await browser.GetStringAsync("/Admin/WorldlinePaymentSettings/GetLogFile"));
    }

    /// <summary>
    /// The trial extension is refused and shown as an Error-class message on the redirect target.
    /// The licence message from TestDataPlugin, built with ActivatorUtilities from the scope, must
    /// appear HTML-encoded on the host's system warnings page but not as worldline-warnings at
    /// checkout.
    /// </summary>
    [Fact]
    public async Task Licence_server_refuses_the_trial_and_the_message_reaches_the_warnings()
    {
        await host.ConfigureAsync();
        var browser = host.Browser();
        var page = await (await FollowAsync(browser, await browser.GetAsync("/Admin/WorldlinePaymentSettings/ExtendTrial"))).Content.ReadAsStringAsync();
        Assert.Contains("class=\"Error\"", page);

        var message = await host.InScopeAsync(s => ActivatorUtilities.CreateInstance<TestDataPlugin>(s).GetMessageAboutLicenceAsync());
        Assert.Contains(WebUtility.HtmlEncode(message), await browser.GetStringAsync("/HostAdmin/SystemWarnings"));
        Assert.DoesNotContain("worldline-warnings", await browser.GetStringAsync("/checkout/paymentmethod"));
    }

    /// <summary>
    /// With a 10 percent fee and two MUG-1 in the cart the page shows 2.50, which is 10 percent of
    /// 25.00. Support is checked on the concrete WorldlinePaymentManager, since
    /// ValidatePaymentSupportedAsync is called on it rather than on the interface. Moving address 1
    /// to a new country with ISO code AQ hides the method, and the finally block sets CountryId
    /// back to 1.
    /// </summary>
    [Fact]
    public async Task Method_is_hidden_when_Worldline_offers_nothing_and_carries_its_fee()
    {
        await host.ConfigureAsync(s => { s.AdditionalFee = 10; s.AdditionalFeePercentage = true; });
        host.FillCart(("MUG-1", 2));
        var browser = host.Browser();
        var page = await browser.GetStringAsync("/checkout/paymentmethod");
        Assert.Contains("Fee: 2.50", page);
        Assert.DoesNotContain("method-hidden", page);
        Task<bool> Supported(string currency, string country) =>
            host.InScopeAsync(s => ((WorldlinePaymentManager)s.GetRequiredService<IWorldlinePaymentManager>()).ValidatePaymentSupportedAsync(currency, country));
        Assert.True(await Supported("EUR", "NL"));
        Assert.False(await Supported("EUR", "AQ"));

        var address = host.Db.GetById<Address>(1);
        var country = host.Db.Insert(new Nop.Core.Domain.Directory.Country { Name = "Antarctica", TwoLetterIsoCode = "AQ" });
        address.CountryId = country.Id;
        host.Db.Update(address);
        try
        {
            Assert.Contains("method-hidden", await browser.GetStringAsync("/checkout/paymentmethod"));
        }
        finally
        {
            address.CountryId = 1;
            host.Db.Update(address);
        }
    }

    /// <summary>
    /// Walks the payment info form through settings. An empty merchant id hides the method, and
    /// direct checkout with an empty cart shows the warnings block. With a cart, the cards method
    /// and the card logos appear.
    /// </summary>
    [Fact]
    public async Task Payment_info_form_shows_warnings_methods_card_fields_and_script()
    {
        var browser = host.Browser();
        await host.ConfigureAsync(s => s.MerchantId = "");
        host.FillCart(("MUG-1", 1));
        Assert.Contains("method-hidden", await browser.GetStringAsync("/checkout/paymentmethod"));

        await host.ConfigureAsync(s => s.PaymentFlow = PaymentFlow.DirectCheckout);
        host.FillCart();
        Assert.Contains("worldline-warnings", await browser.GetStringAsync("/checkout/paymentmethod"));

        host.FillCart(("MUG-1", 1));
        var page = await browser.GetStringAsync("/checkout/paymentmethod");
        Assert.Contains($"name=\"Worldline_MethodId\" value=\"{WorldlineDefaults.CardsMethodId}\"", page);
        Assert.Contains("alt=\"MasterCard\"", page);

        //only the card products the admin enabled are offered, in the list and in the card fields
        await host.ConfigureAsync(s => { s.PaymentFlow = PaymentFlow.DirectCheckout; s.EnabledMethods = "1,809"; });
        var enabled = await browser.GetStringAsync("/checkout/paymentmethod");
        Assert.Contains("alt=\"VISA\"", enabled);
        Assert.DoesNotContain("alt=\"MasterCard\"", enabled);
        // With only method ids 1 and 809 enabled, this card number must be refused with 400.
        await TokenizeCardAsync(enabled, "5555555555554444", HttpStatusCode.BadRequest);
        // These three checks read page, the form loaded before the enabled methods were narrowed.
        Assert.Contains("id=\"worldline-card-fields\"", page);
        Assert.Contains(WorldlineDefaults.TokenizerScriptPath, page);
        Assert.DoesNotContain("id=\"worldline-pay\"", page);

        await host.ConfigureAsync(s => { s.PaymentFlow = PaymentFlow.DirectCheckout; s.CreateOrderMode = CreateOrderMode.AfterPayment; });
        // With orders created after payment, the page script is given a startPaymentUrl ending in
        // /Worldline-start.
        Assert.Matches("var startPaymentUrl = '[^']+/Worldline-start'", await browser.GetStringAsync("/checkout/paymentmethod"));
    }

    /// <summary>
    /// An empty method id is refused at confirm with the PaymentProductRequired text; a card
    /// payment then leaves the cards method id in the order's CustomValuesXml.
    /// </summary>
    [Fact]
    public async Task Payment_form_is_validated_and_read_into_the_order()
    {
        await host.ConfigureAsync(s => s.PaymentFlow = PaymentFlow.DirectCheckout);
        host.FillCart(("MUG-1", 1));
        var browser = host.Browser();
        var refused = await browser.PostAsync("/Checkout/Confirm", Form(("Worldline_MethodId", "")));
        Assert.Contains(await host.InScopeAsync(s => s.GetRequiredService<ILocalizationService>().GetResourceAsync("Plugins.Payments.WorldlinePayment.PaymentProductRequired")),
            WebUtility.HtmlDecode(await refused.Content.ReadAsStringAsync()));

        var order = await host.OrderAsync(OrderId(await PayByCardAsync(browser, ("MUG-1", 1))));
        Assert.Contains(WorldlineDefaults.CardsMethodId, order.CustomValuesXml);
    }

    /// <summary>
    /// A hosted payment must authorize the order with a transaction id made of digits ending in 00,
    /// and add a note starting "Hosted checkout".
    /// </summary>
    [Fact]
    public async Task Placed_order_is_paid_on_the_hosted_checkout_and_can_be_paid_again()
    {
        await host.ConfigureAsync();
        var browser = host.Browser();
        var orderId = await PayPlacedOrderAsync(browser);
        var order = await host.OrderAsync(orderId);
        Assert.Equal(PaymentStatus.Authorized, order.PaymentStatus);
        Assert.Matches(@"^\d+00$", order.AuthorizationTransactionId);
        Assert.Contains(await host.NotesAsync(orderId), n => n.Note.StartsWith("Hosted checkout"));

        //a cancelled hosted checkout leaves the order pending, and it is paid again from its page
        var pendingId = await PayPlacedOrderAsync(browser, "cancel");
        Assert.Equal(PaymentStatus.Pending, (await host.OrderAsync(pendingId)).PaymentStatus);
        Assert.Contains("pay-again", await browser.GetStringAsync($"/checkout/completed/{pendingId}"));
        // RePostPayment starts the hosted checkout again for the existing order, and paying
        // returns to that same order's page.
        var paid = await HostedCheckoutAsync(browser, await browser.PostAsync($"/Checkout/RePostPayment?orderId={pendingId}", Form()), "pay");
        Assert.Equal(pendingId, OrderId(paid));
        Assert.Equal(PaymentStatus.Authorized, (await host.OrderAsync(pendingId)).PaymentStatus);

        //direct card payment with the tokenization id, captured at once (sale)
        await host.ConfigureAsync(s => { s.PaymentFlow = PaymentFlow.DirectCheckout; s.TransactMode = TransactMode.AuthorizeAndCapture; });
        var direct = await host.OrderAsync(OrderId(await PayByCardAsync(browser, ("MUG-1", 1))));
        // With AuthorizeAndCapture either status is accepted.
        Assert.Contains(direct.PaymentStatus, new[] { PaymentStatus.Authorized, PaymentStatus.Paid });
        Assert.NotNull(direct.AuthorizationTransactionId);
    }

    [Fact]
    public async Task Order_is_placed_only_after_the_payment_started()
    {
        await host.ConfigureAsync(s => { s.PaymentFlow = PaymentFlow.DirectCheckout; s.CreateOrderMode = CreateOrderMode.AfterPayment; });
        host.FillCart(("MUG-1", 1));
        var browser = host.Browser();
        // The count taken before confirming proves the confirm step adds no order.
        var orders = host.Db.GetAll<Nop.Core.Domain.Orders.Order>().Count;

        //the usual confirm step places nothing: no payment was started for it
        await browser.PostAsync("/Checkout/Confirm", Form(("Worldline_MethodId", WorldlineDefaults.CardsMethodId)));
        Assert.Equal(orders, host.Db.GetAll<Nop.Core.Domain.Orders.Order>().Count);

        // This card number is expected to be declined, so the start call's JSON carries an error
        // field.
        var declined = await browser.PostAsync("/Worldline-start", Form(("method", WorldlineDefaults.CardsMethodId),
            ("cardToken", await TokenizeCardAsync(await browser.GetStringAsync("/checkout/paymentmethod"), "4111111111110002")), ("browserData", "{}")));
        Assert.Contains("\"error\"", await declined.Content.ReadAsStringAsync());

        var started = await browser.PostAsync("/Worldline-start", Form(("method", WorldlineDefaults.CardsMethodId),
            ("cardToken", await TokenizeCardAsync(await browser.GetStringAsync("/checkout/paymentmethod"))), ("browserData", "{}")));
        // A successful start answers with JSON whose redirectUrl leads, through FollowAsync, to
        // the completed page of the new order, after which the cart must be empty.
        var redirectUrl = JObject.Parse(await started.Content.ReadAsStringAsync())["redirectUrl"]!.ToString();
        var order = await host.OrderAsync(OrderId(await FollowAsync(browser, await browser.GetAsync(redirectUrl))));
        Assert.Equal(PaymentStatus.Authorized, order.PaymentStatus);
        Assert.Empty(host.Db.GetAll<Nop.Core.Domain.Orders.ShoppingCartItem>());

        //a cancelled hosted checkout sends the customer back to the cart
        await host.ConfigureAsync(s => s.CreateOrderMode = CreateOrderMode.AfterPayment);
        host.FillCart(("MUG-1", 1));
        var cancelled = await HostedCheckoutAsync(browser, await browser.GetAsync("/Worldline-start?method="), "cancel");
        Assert.EndsWith("/cart", cancelled.RequestMessage!.RequestUri!.AbsolutePath);
        var message = await host.InScopeAsync(s => s.GetRequiredService<ILocalizationService>().GetResourceAsync(ResourceKeys.CancelledPaymentMessage));
        Assert.Contains(message, await cancelled.Content.ReadAsStringAsync());
        // The cancel message is shown once: loading the cart again no longer shows it.
        Assert.DoesNotContain(message, await browser.GetStringAsync("/cart"));

        //a return about an order no payment was started for shows the generic error, no placeholder
        var customerGuid = host.Db.GetById<Nop.Core.Domain.Customers.Customer>(1).CustomerGuid;
        // The customer's real guid combined with a fresh Guid.NewGuid() order guid matches no
        // order.
        var unknown = WebUtility.HtmlDecode(await browser.GetStringAsync($"/{WorldlineDefaults.ReturnHandlerUrl}?customerGuid={customerGuid}&orderGuid={Guid.NewGuid()}"));
        Assert.Contains("An unexpected error occurred with the payment.", unknown);
    }

    /// <summary>
    /// The GET with the verification header must echo its value as the body. A webhook whose
    /// signature does not match is refused with 401 and leaves the order unchanged. A capture made
    /// straight through IWorldlineApiClient, outside the shop, must reach the order only through
    /// the server's signed webhook, polled for up to 50 × 100 ms.
    /// </summary>
    [Fact]
    public async Task Signed_webhooks_synchronise_the_order_and_bad_ones_are_refused()
    {
        await host.ConfigureAsync();
        var browser = host.Browser();
        Assert.Equal("challenge", await (await browser.SendAsync(new HttpRequestMessage(HttpMethod.Get, "/worldline-webhook")
        {
            Headers = { { WorldlineDefaults.WebhookVerificationHeader, "challenge" } }
        })).Content.ReadAsStringAsync());

        var orderId = await PayPlacedOrderAsync(browser);
        var order = await host.OrderAsync(orderId);
        var bad = new StringContent($"{{\"type\":\"payment.captured\",\"payment\":{{\"id\":\"{order.AuthorizationTransactionId}\",\"status\":\"CAPTURED\"}}}}");
        bad.Headers.Add(WorldlineDefaults.WebhookSignatureHeader, "bm90IHRoZSBzaWduYXR1cmU=");
        bad.Headers.Add(WorldlineDefaults.WebhookKeyIdHeader, "StandInWebhookKey");
        Assert.Equal(HttpStatusCode.Unauthorized, (await browser.PostAsync("/worldline-webhook", bad)).StatusCode);
        Assert.Equal(PaymentStatus.Authorized, (await host.OrderAsync(orderId)).PaymentStatus);

        //captured on Worldline's side: the stand-in's signed webhook makes the order paid
        await host.InScopeAsync(s => s.GetRequiredService<IWorldlineApiClient>().CapturePaymentAsync(order.AuthorizationTransactionId,
            new WorldlineCapturePaymentRequest { Amount = 2500, IsFinal = true }, s.GetRequiredService<IWorldlinePaymentManager>().GetCredentials(null)));
        for (var i = 0; i < 50 && (await host.OrderAsync(orderId)).PaymentStatus != PaymentStatus.Paid; i++)
            await Task.Delay(100);
        Assert.Equal(PaymentStatus.Paid, (await host.OrderAsync(orderId)).PaymentStatus);
    }

    /// <summary>
    /// The first capture through the admin endpoint pays the order with a capture id ending in 01.
    /// A second capture called directly on WorldlinePaymentProcessor must add an "already capture
    /// requested/paid" note and still report success.
    /// </summary>
    [Fact]
    public async Task Capture_pays_an_authorized_payment_once()
    {
        await host.ConfigureAsync();
        var browser = host.Browser();
        var orderId = await PayPlacedOrderAsync(browser);
        await CaptureAsync(browser, orderId);
        var order = await host.OrderAsync(orderId);
        Assert.Equal(PaymentStatus.Paid, order.PaymentStatus);
        Assert.Matches(@"^\d+01$", order.CaptureTransactionId);

        var again = await host.InScopeAsync(s => s.GetRequiredService<WorldlinePaymentProcessor>().CaptureAsync(new Nop.Services.Payments.CapturePaymentRequest { Order = order }));
        Assert.Contains(await host.NotesAsync(orderId), n => n.Note.Contains("already capture requested/paid"));
        Assert.True(again.Success);
    }

    /// <summary>
    /// In AuthorizeAndCapture mode the order is also captured through admin. A refund of 5 makes it
    /// PartiallyRefunded, and 100 is refused with the error page, leaving RefundedAmount at 5. A
    /// further 20, bringing the refunds to 25, makes it Refunded.
    /// </summary>
    [Fact]
    public async Task Refunds_full_partial_and_refused()
    {
        await host.ConfigureAsync(s => s.TransactMode = TransactMode.AuthorizeAndCapture);
        var browser = host.Browser();
        var orderId = await PayPlacedOrderAsync(browser);
        await CaptureAsync(browser, orderId);

        await browser.PostAsync($"/HostAdmin/PartialRefund?orderId={orderId}", Form(("amount", "5")));
        Assert.Equal(PaymentStatus.PartiallyRefunded, (await host.OrderAsync(orderId)).PaymentStatus);

        var refused = await browser.PostAsync($"/HostAdmin/PartialRefund?orderId={orderId}", Form(("amount", "100")));
        Assert.Contains("<title>Error</title>", await refused.Content.ReadAsStringAsync());
        Assert.Equal(5m, (await host.OrderAsync(orderId)).RefundedAmount);

        await browser.PostAsync($"/HostAdmin/PartialRefund?orderId={orderId}", Form(("amount", "20")));
        Assert.Equal(PaymentStatus.Refunded, (await host.OrderAsync(orderId)).PaymentStatus);
    }

    /// <summary>
    /// An authorized payment is voided through the admin endpoint; the second order is captured
    /// first, so its void must fail.
    /// </summary>
    [Fact]
    public async Task Void_cancels_a_cancellable_payment_only()
    {
        await host.ConfigureAsync();
        var browser = host.Browser();
        var orderId = await PayPlacedOrderAsync(browser);
        await browser.PostAsync($"/HostAdmin/Void?orderId={orderId}", Form());
        Assert.Equal(PaymentStatus.Voided, (await host.OrderAsync(orderId)).PaymentStatus);

        //a captured payment is no longer cancellable
        var paidId = await PayPlacedOrderAsync(browser);
        await CaptureAsync(browser, paidId);
        var refused = await browser.PostAsync($"/HostAdmin/Void?orderId={paidId}", Form());
        Assert.Contains("not cancellable", await refused.Content.ReadAsStringAsync());
        Assert.Equal(PaymentStatus.Paid, (await host.OrderAsync(paidId)).PaymentStatus);
    }

    /// <summary>
    /// FillCart() empties the cart and the subscription product is then added through the shop's
    /// own add-to-cart post, so PayByCardAsync is called without items and keeps it. The first
    /// order must get a SubscriptionTransactionId, and the assertion message lists its notes and
    /// status. The next recurring payment must create a new order with a different authorization
    /// id. Cancelling must leave a "token deleted" note on the initial order.
    /// </summary>
    [Fact]
    public async Task Recurring_payment_is_charged_with_the_stored_token_and_cancelled()
    {
        await host.ConfigureAsync(s => { s.PaymentFlow = PaymentFlow.DirectCheckout; s.TransactMode = TransactMode.AuthorizeAndCapture; });
        var browser = host.Browser();
        host.FillCart();
        var subscription = host.Db.GetAll<Nop.Core.Domain.Catalog.Product>(p => p.Sku == "SUB-1").Single();
        var cart = await FollowAsync(browser, await browser.PostAsync("/ShoppingCart/AddProductToCart", Form(("productId", subscription.Id.ToString()), ("quantity", "1"))));
        Assert.Contains("1 x Coffee subscription", await cart.Content.ReadAsStringAsync());
        var initialId = OrderId(await PayByCardAsync(browser));
        var initial = await host.OrderAsync(initialId);
        Assert.False(string.IsNullOrEmpty(initial.SubscriptionTransactionId), string.Join("|", (await host.NotesAsync(initialId)).Select(n => n.Note)) + initial.PaymentStatus);

        var next = await FollowAsync(browser, await browser.PostAsync($"/HostAdmin/NextRecurringPayment?orderId={initialId}", Form()));
        var nextOrder = await host.OrderAsync(OrderId(next));
        Assert.NotEqual(initialId, nextOrder.Id);
        Assert.NotEqual(initial.AuthorizationTransactionId, nextOrder.AuthorizationTransactionId);
        Assert.Contains(nextOrder.PaymentStatus, new[] { PaymentStatus.Authorized, PaymentStatus.Paid });

        await browser.PostAsync($"/HostAdmin/CancelRecurringPayment?orderId={initialId}", Form());
        Assert.Contains(await host.NotesAsync(initialId), n => n.Note.Contains("token deleted"));
    }
}
