// Stands in for the nopCommerce host: Nop.Core (entities base, helpers, contexts, caching, http, infrastructure), in memory.
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Mail;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Stores;

namespace Nop.Core
{
    public abstract class BaseEntity
    {
        public int Id { get; set; }

        internal BaseEntity CloneEntity() => (BaseEntity)MemberwiseClone();
    }

    /// <summary>An entity that is flagged as deleted instead of being removed.</summary>
    public interface ISoftDeletedEntity
    {
        bool Deleted { get; set; }
    }

    public class NopException : Exception
    {
        public NopException() { }
        public NopException(string message) : base(message) { }
        public NopException(string message, Exception innerException) : base(message, innerException) { }
    }

    public static class CommonHelper
    {
        public static bool IsValidEmail(string email)
        {
            if (string.IsNullOrWhiteSpace(email))
                return false;
            email = email.Trim();
            return MailAddress.TryCreate(email, out var address) && address.Address == email
                && Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$");
        }
    }

    public static class MimeTypes
    {
        public const string TextPlain = "text/plain";
    }

    public interface IWorkContext
    {
        Task<Customer> GetCurrentCustomerAsync();
        Task SetCurrentCustomerAsync(Customer customer = null);
        Task<Language> GetWorkingLanguageAsync();
        Task<Currency> GetWorkingCurrencyAsync();
    }

    public interface IStoreContext
    {
        Task<Store> GetCurrentStoreAsync();
        Task<int> GetActiveStoreScopeConfigurationAsync();
        int PrimaryStoreCurrencyId { get; }
    }

    public interface IWebHelper
    {
        string GetStoreLocation(bool? useSsl = null);
        string GetCurrentIpAddress();
        string GetCurrentRequestProtocol();
    }

    public class WebHelper : IWebHelper
    {
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly IStoreContext _storeContext;

        public WebHelper(IHttpContextAccessor httpContextAccessor, IStoreContext storeContext)
        {
            _httpContextAccessor = httpContextAccessor;
            _storeContext = storeContext;
        }

        public string GetStoreLocation(bool? useSsl = null)
        {
            var store = _storeContext.GetCurrentStoreAsync().GetAwaiter().GetResult();
            var location = store?.Url;
            if (string.IsNullOrWhiteSpace(location))
            {
                var request = _httpContextAccessor.HttpContext?.Request;
                location = request == null ? "http://localhost/" : $"{request.Scheme}://{request.Host}{request.PathBase}";
            }
            if (useSsl.HasValue)
                location = Regex.Replace(location, "^https?://", useSsl.Value ? "https://" : "http://", RegexOptions.IgnoreCase);
            return location.EndsWith('/') ? location : location + "/";
        }

        public string GetCurrentIpAddress()
            => _httpContextAccessor.HttpContext?.Connection.RemoteIpAddress?.ToString() ?? "127.0.0.1";

        public string GetCurrentRequestProtocol()
            => _httpContextAccessor.HttpContext?.Request.IsHttps == true ? "https" : "http";
    }
}

namespace Nop.Core.Caching
{
    public class CacheKey
    {
        public CacheKey(string key, params string[] prefixes)
        {
            Key = key;
            Prefixes = prefixes?.Where(p => !string.IsNullOrEmpty(p)).ToList() ?? new List<string>();
        }

        public string Key { get; protected set; }
        public List<string> Prefixes { get; protected set; }

        /// <summary>Cache time in minutes.</summary>
        public int CacheTime { get; set; } = 60;

        internal CacheKey Create(Func<string, string> format)
            => new(format(Key), Prefixes.ToArray()) { CacheTime = CacheTime };
    }

    public interface ICacheKeyService
    {
        CacheKey PrepareKey(CacheKey cacheKey, params object[] cacheKeyParameters);
        CacheKey PrepareKeyForDefaultCache(CacheKey cacheKey, params object[] cacheKeyParameters);
    }

    public interface IStaticCacheManager : IDisposable, ICacheKeyService
    {
        Task<T> GetAsync<T>(CacheKey key, Func<Task<T>> acquire);
        Task<T> GetAsync<T>(CacheKey key, Func<T> acquire);
        Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters);
        Task SetAsync<T>(CacheKey key, T data);
    }

    /// <summary>In-memory cache; a prepared key keeps every parameter (those the text has no placeholder for are appended as "-param").</summary>
    public class MemoryCacheManager : IStaticCacheManager
    {
        private readonly ConcurrentDictionary<string, (object Value, DateTime ExpiresUtc)> _items = new(StringComparer.OrdinalIgnoreCase);

        public CacheKey PrepareKey(CacheKey cacheKey, params object[] cacheKeyParameters)
            => cacheKey.Create(text => FormatKey(text, cacheKeyParameters));

        public CacheKey PrepareKeyForDefaultCache(CacheKey cacheKey, params object[] cacheKeyParameters)
            => PrepareKey(cacheKey, cacheKeyParameters);

        private static readonly Regex Placeholder = new(@"(?<!\{)\{(\d+)(?:[,:][^}]*)?\}", RegexOptions.Compiled);

        /// <summary>string.Format of the text, then "-param" for each parameter that has no placeholder in it.</summary>
        private static string FormatKey(string text, object[] parameters)
        {
            // nopCommerce builds a cache key with string.Format alone, which drops parameters that
            // have no placeholder. This stub appends them instead. For example, the text "K.{0}"
            // with the parameters "a" and 5 gives "K.a-5" here but "K.a" in nopCommerce. Text
            // without any placeholder skips formatting, and every parameter is appended.
            if (string.IsNullOrEmpty(text) || parameters == null || parameters.Length == 0)
                return text;
            var values = parameters.Select(KeyPart).ToArray();
            var used = Placeholder.Matches(text).Select(m => int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)).ToHashSet();
            var result = used.Count > 0 ? string.Format(CultureInfo.InvariantCulture, text, values) : text;
            for (var i = 0; i < values.Length; i++)
                if (!used.Contains(i))
                    result += "-" + values[i];
            return result;
        }

        private static object KeyPart(object parameter) => parameter switch
        {
            null => "null",
            BaseEntity entity => entity.Id,
            string s => s,
            System.Collections.IEnumerable items => string.Join(",", items.Cast<object>().Select(KeyPart)),
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => parameter.ToString()
        };

        public async Task<T> GetAsync<T>(CacheKey key, Func<Task<T>> acquire)
        {
            if (key.CacheTime > 0 && _items.TryGetValue(key.Key, out var item) && item.ExpiresUtc > DateTime.UtcNow)
                return (T)item.Value;
            var value = await acquire();
            if (key.CacheTime > 0 && value != null)
                await SetAsync(key, value);
            return value;
        }

        public Task<T> GetAsync<T>(CacheKey key, Func<T> acquire) => GetAsync(key, () => Task.FromResult(acquire()));

        public Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters)
        {
            _items.TryRemove(PrepareKey(cacheKey, cacheKeyParameters).Key, out _);
            return Task.CompletedTask;
        }

        public Task SetAsync<T>(CacheKey key, T data)
        {
            if (key.CacheTime > 0)
                _items[key.Key] = (data, DateTime.UtcNow.AddMinutes(key.CacheTime));
            return Task.CompletedTask;
        }

        public void Dispose() => _items.Clear();
    }
}

namespace Nop.Core.Configuration
{
    /// <summary>Marker of a settings class (loaded and saved by ISettingService).</summary>
    public interface ISettings
    {
    }
}

namespace Nop.Core.Http
{
    public static class NopHttpDefaults
    {
        /// <summary>Name of the HttpClient registered by the host.</summary>
        public const string DefaultHttpClient = "default";
    }
}

namespace Nop.Core.Http.Extensions
{
    public static class SessionExtensions
    {
        public static async Task SetAsync<T>(this ISession session, string key, T value)
        {
            await session.LoadAsync();
            session.SetString(key, JsonConvert.SerializeObject(value));
        }

        public static async Task<T> GetAsync<T>(this ISession session, string key)
        {
            await session.LoadAsync();
            var value = session.GetString(key);
            return value == null ? default : JsonConvert.DeserializeObject<T>(value);
        }

        public static async Task RemoveAsync(this ISession session, string key)
        {
            await session.LoadAsync();
            session.Remove(key);
        }
    }
}

namespace Nop.Core.Infrastructure
{
    public static class EngineContext
    {
        public static NopEngine Current { get; } = new();
    }

    /// <summary>Resolves services from the current request's services, else from the provider the host hands in (Initialize).</summary>
    public class NopEngine
    {
        public IServiceProvider ServiceProvider { get; private set; }

        public void Initialize(IServiceProvider serviceProvider) => ServiceProvider = serviceProvider;

        public T Resolve<T>() where T : class => (T)Resolve(typeof(T));

        public object Resolve(Type type)
        {
            var root = ServiceProvider ?? throw new InvalidOperationException("EngineContext.Current.Initialize(IServiceProvider) has not been called");
            var requestServices = root.GetService<IHttpContextAccessor>()?.HttpContext?.RequestServices;
            if (requestServices != null)
                return requestServices.GetService(type);
            try
            {
                return root.GetService(type);
            }
            catch (InvalidOperationException)
            {
                //a scoped service outside a request while scopes are validated: resolve it from a new scope
                return root.CreateScope().ServiceProvider.GetService(type);
            }
        }
    }

    /// <summary>Start of a plugin or of the host: registers services and configures the pipeline.</summary>
    public interface INopStartup
    {
        void ConfigureServices(IServiceCollection services, IConfiguration configuration);
        void Configure(IApplicationBuilder application);
        int Order { get; }
    }

    public interface INopFileProvider
    {
        bool FileExists(string filePath);
        string MapPath(string path);
    }

    /// <summary>Maps "~/..." paths under the content root.</summary>
    public class NopFileProvider : INopFileProvider
    {
        private readonly string _root;

        public NopFileProvider(IWebHostEnvironment environment) => _root = environment.ContentRootPath;

        public bool FileExists(string filePath) => File.Exists(filePath);

        public string MapPath(string path)
        {
            path = (path ?? "").Replace("~/", "").TrimStart('/', '\\').Replace('/', Path.DirectorySeparatorChar);
            return Path.Combine(_root, path);
        }
    }
}
