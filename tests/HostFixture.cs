/*
 * Starts the WorldlineServer program as a child process and the example host in-process, each on
 * its own free loopback port, and gives each the other's address. The server posts webhooks to the
 * host's /worldline-webhook, and the host reads the server's URL from WORLDLINE_API_URL. Tests
 * drive the host through Browser and read or change its state through InScopeAsync, Db and the
 * other helpers. They use SettleAsync to wait for order changes that arrive by webhook.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using MelveVo.Plugin.Payments.WorldlinePayment;
using MelveVo.Plugin.Payments.WorldlinePayment.Domain;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Orders;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Orders;
using Xunit;

namespace WorldlinePayment.Tests;

/// <summary>
/// Starts the Worldline stand-in and the example host on 127.0.0.1, the plugin installed, as the README's start command does.
/// </summary>
public sealed class HostFixture : IAsyncLifetime
{
    public string HostUrl { get; private set; }
    public string ServerUrl { get; private set; }
    public WebApplication App { get; private set; }
    private Process _server;

    public async Task InitializeAsync()
    {
        HostUrl = $"http://127.0.0.1:{FreePort()}";
        var serverPort = FreePort();
        ServerUrl = $"http://127.0.0.1:{serverPort}/";
        // The name of the output folder's parent, e.g. Debug for bin/Debug/net10.0/, so the server
        // DLL comes from the same build configuration as the tests.
        var configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
        var root = AppContext.BaseDirectory;
        // Trimming the trailing separator makes each pass climb one directory level; with no
        // solution file above, root ends up null at the filesystem root and Path.Combine throws.
        while (!File.Exists(Path.Combine(root, "WorldlinePayment.slnx")))
            root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
        var server = Path.Combine(root, "stubs", "WorldlineServer", "bin", configuration, "net10.0", "WorldlineServer.dll");
        _server = Process.Start(new ProcessStartInfo("dotnet", $"\"{server}\" --port {serverPort} --webhook-url {HostUrl}/worldline-webhook")
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
        });
        // These empty handlers, with BeginOutputReadLine and BeginErrorReadLine, keep the
        // redirected pipes drained so the child cannot block on a full output buffer.
        _server.OutputDataReceived += (_, _) => { };
        _server.ErrorDataReceived += (_, _) => { };
        _server.BeginOutputReadLine();
        _server.BeginErrorReadLine();

        // Set before Build so the host is built with the server's address already in its
        // environment.
        Environment.SetEnvironmentVariable("WORLDLINE_API_URL", ServerUrl);
        App = Example.Program.Build(["--urls", HostUrl]);
        await Example.Program.InstallAsync(App);
        await App.StartAsync();

        using var probe = new HttpClient();
        // Any HTTP response ends the wait, whatever its status; only connection failures are
        // retried, 100 ms apart, and the hundredth failure passes the filter and fails
        // InitializeAsync.
        for (var i = 0; i < 100; i++)
        {
            try
            {
                await probe.GetAsync(ServerUrl + "logos/1.svg");
                return;
            }
            catch (HttpRequestException) when (i < 99)
            {
                await Task.Delay(100);
            }
        }
    }

    public async Task DisposeAsync()
    {
        await App.StopAsync();
        _server.Kill(true);
    }

    private static int FreePort()
    {
        // Port 0 lets the OS pick a free port, which disposing the listener releases again for the
        // host or server to bind.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    /// <summary>A browser: keeps cookies (session), follows no redirect by itself.</summary>
    public HttpClient Browser() => new(new HttpClientHandler { CookieContainer = new CookieContainer(), AllowAutoRedirect = false }) { BaseAddress = new Uri(HostUrl) };

    public async Task<T> InScopeAsync<T>(Func<IServiceProvider, Task<T>> action)
    {
        // A new scope for each call, disposed only once the action's task has completed.
        using var scope = App.Services.CreateScope();
        return await action(scope.ServiceProvider);
    }

    public NopDataStore Db => App.Services.GetRequiredService<NopDataStore>();

    /// <summary>The plugin's settings as an administrator leaves them for the stand-in, then changed by the test.</summary>
    public Task ConfigureAsync(Action<WorldlinePaymentSettings> change = null) => InScopeAsync(async services =>
    {
        // Every call writes all these fields back to one baseline, so a test does not depend on
        // what earlier tests stored; change runs last and may override any of them.
        var settingService = services.GetRequiredService<ISettingService>();
        var settings = await settingService.LoadSettingAsync<WorldlinePaymentSettings>();
        settings.MerchantId = "StandInMerchant";
        settings.ApiKey = "StandInApiKey";
        settings.ApiSecret = "StandInApiSecret";
        settings.WebhookKey = "StandInWebhookKey";
        settings.WebhookSecret = "StandInWebhookSecret";
        settings.PaymentFlow = PaymentFlow.HostedCheckout;
        settings.CreateOrderMode = CreateOrderMode.BeforePayment;
        settings.TransactMode = TransactMode.Authorize;
        settings.MarkCaptureRequestedAsPaid = true;
        settings.EnabledMethods = "";
        settings.AdditionalFee = 0;
        settings.AdditionalFeePercentage = false;
        settings.showDebugInfo = false;
        settings.SerialNumber = "";
        change?.Invoke(settings);
        await settingService.SaveSettingAsync(settings);
        return true;
    });

    /// <summary>Fills the customer's cart anew with these products (by SKU).</summary>
    public void FillCart(params (string sku, int quantity)[] items)
    {
        // The predicate matches every row, so all customers' carts are emptied and no items leaves
        // the cart empty; Single throws if a SKU matches no product or several.
        Db.Delete<ShoppingCartItem>(item => true);
        foreach (var (sku, quantity) in items)
            Db.Insert(new ShoppingCartItem { StoreId = 1, CustomerId = 1, ProductId = Db.GetAll<Nop.Core.Domain.Catalog.Product>(p => p.Sku == sku).Single().Id, Quantity = quantity });
    }

    public Task<Order> OrderAsync(int orderId) => InScopeAsync(services => services.GetRequiredService<IOrderService>().GetOrderByIdAsync(orderId));

    /// <summary>Waits until the stand-in's webhooks about the order are handled: its status and notes stay the same a while.</summary>
    public async Task SettleAsync(int orderId)
    {
        // Polls every 200 ms until 8 snapshots in a row are equal (about 1.6 s without change) or
        // 100 polls (20 s) have passed; a snapshot always contains '|', so the first never equals
        // "" and starts the count at 0.
        var (last, unchanged) = ("", 0);
        for (var i = 0; i < 100 && unchanged < 8; i++)
        {
            await Task.Delay(200);
            var order = await OrderAsync(orderId);
            var now = $"{order.PaymentStatus}|{order.AuthorizationTransactionResult}|{(await NotesAsync(orderId)).Count}";
            (last, unchanged) = (now, now == last ? unchanged + 1 : 0);
        }
    }

    public Task<IList<OrderNote>> NotesAsync(int orderId) => InScopeAsync(services => services.GetRequiredService<IOrderService>().GetOrderNotesByOrderIdAsync(orderId));
}

/// <summary>
/// xUnit shares one HostFixture among all classes in the "host" collection and runs their tests one
/// after another.
/// </summary>
[CollectionDefinition("host")]
public class HostCollection : ICollectionFixture<HostFixture>
{
}
