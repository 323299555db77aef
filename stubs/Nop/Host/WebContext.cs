// Stand-in for nopCommerce's web context services (the host program, on no registry here): the
// current store, customer, language and currency of a request, and the web helper.
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Stores;
using Nop.Data;

namespace Nop.Web.Framework
{
    /// <summary>
    /// Under /Admin the customer is the store's administrator (the stand-in has no sign-in); on the
    /// storefront a guest customer kept by a cookie; with no request (scheduled tasks) the administrator.
    /// </summary>
    public class WebWorkContext : IWorkContext
    {
        public const string CustomerCookieName = ".Nop.Customer";
        public const string LanguageCookieName = ".Nop.Language";

        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly IRepository<Currency> _currencyRepository;
        private readonly IRepository<Customer> _customerRepository;
        private readonly IRepository<Language> _languageRepository;
        private Customer _cachedCustomer;
        private Language _cachedLanguage;

        public WebWorkContext(IHttpContextAccessor httpContextAccessor, IRepository<Currency> currencyRepository,
            IRepository<Customer> customerRepository, IRepository<Language> languageRepository)
        {
            _httpContextAccessor = httpContextAccessor;
            _currencyRepository = currencyRepository;
            _customerRepository = customerRepository;
            _languageRepository = languageRepository;
        }

        public async Task<Customer> GetCurrentCustomerAsync()
        {
            if (_cachedCustomer != null)
                return _cachedCustomer;

            var httpContext = _httpContextAccessor.HttpContext;
            if (httpContext == null || httpContext.Request.Path.StartsWithSegments("/Admin", StringComparison.OrdinalIgnoreCase))
            {
                return _cachedCustomer = (await _customerRepository.GetAllAsync(query => query
                    .Where(customer => customer.SystemRoleNames.Contains(NopCustomerDefaults.AdministratorsRoleName))
                    .OrderBy(customer => customer.Id).Take(1))).FirstOrDefault();
            }

            if (Guid.TryParse(httpContext.Request.Cookies[CustomerCookieName], out var guid))
            {
                var known = (await _customerRepository.GetAllAsync(query => query.Where(customer => customer.CustomerGuid == guid))).FirstOrDefault();
                if (known != null)
                    return _cachedCustomer = known;
            }

            var guest = new Customer { CustomerGuid = Guid.NewGuid(), SystemRoleNames = NopCustomerDefaults.GuestsRoleName, CreatedOnUtc = DateTime.UtcNow };
            await _customerRepository.InsertAsync(guest);
            if (!httpContext.Response.HasStarted)
                httpContext.Response.Cookies.Append(CustomerCookieName, guest.CustomerGuid.ToString(), new CookieOptions { HttpOnly = true, Expires = DateTimeOffset.UtcNow.AddYears(1) });

            return _cachedCustomer = guest;
        }

        public async Task<Language> GetWorkingLanguageAsync()
        {
            if (_cachedLanguage != null)
                return _cachedLanguage;

            var languages = await _languageRepository.GetAllAsync(query => query.Where(language => language.Published)
                .OrderBy(language => language.DisplayOrder).ThenBy(language => language.Id));
            var cookie = _httpContextAccessor.HttpContext?.Request.Cookies[LanguageCookieName];
            var customer = await GetCurrentCustomerAsync();

            return _cachedLanguage = languages.FirstOrDefault(language => int.TryParse(cookie, out var id) && language.Id == id)
                ?? languages.FirstOrDefault(language => language.Id == customer?.LanguageId)
                ?? languages.FirstOrDefault();
        }

        public async Task SetWorkingLanguageAsync(Language language)
        {
            _cachedLanguage = language;
            if (_httpContextAccessor.HttpContext is { Response.HasStarted: false } httpContext)
                httpContext.Response.Cookies.Append(LanguageCookieName, language.Id.ToString(), new CookieOptions { Expires = DateTimeOffset.UtcNow.AddYears(1) });

            if (await GetCurrentCustomerAsync() is { } customer)
            {
                customer.LanguageId = language.Id;
                await _customerRepository.UpdateAsync(customer);
            }
        }

        /// <summary>
        /// The working currency is always the first published one by display order in this stub,
        /// whereas nopCommerce also weighs the customer's chosen currency and the working
        /// language's default currency.
        /// </summary>
        public async Task<Currency> GetWorkingCurrencyAsync() =>
            (await _currencyRepository.GetAllAsync(query => query.Where(currency => currency.Published)
                .OrderBy(currency => currency.DisplayOrder).ThenBy(currency => currency.Id).Take(1))).FirstOrDefault();
    }

    /// <summary>The store whose hosts list the request's host, else the first store.</summary>
    public class WebStoreContext : IStoreContext
    {
        public const string StoreScopeCookieName = ".Nop.StoreScope";

        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly IRepository<Store> _storeRepository;

        public WebStoreContext(IHttpContextAccessor httpContextAccessor, IRepository<Store> storeRepository)
        {
            _httpContextAccessor = httpContextAccessor;
            _storeRepository = storeRepository;
        }

        public async Task<Store> GetCurrentStoreAsync()
        {
            var stores = await _storeRepository.GetAllAsync(query => query.OrderBy(store => store.DisplayOrder).ThenBy(store => store.Id));
            var host = _httpContextAccessor.HttpContext?.Request.Host.Host;

            return stores.FirstOrDefault(store => host != null && (store.Hosts ?? string.Empty)
                    .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Contains(host, StringComparer.OrdinalIgnoreCase))
                ?? stores.FirstOrDefault();
        }

        /// <summary>
        /// The scope is read from a cookie here, while nopCommerce keeps the admin's store scope as
        /// an attribute of the customer.
        /// </summary>
        public async Task<int> GetActiveStoreScopeConfigurationAsync()
        {
            var stores = await _storeRepository.GetAllAsync();
            if (stores.Count < 2)
                return 0;

            return int.TryParse(_httpContextAccessor.HttpContext?.Request.Cookies[StoreScopeCookieName], out var storeId)
                && stores.Any(store => store.Id == storeId) ? storeId : 0;
        }
    }

    public class WebHelper : IWebHelper
    {
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly INopDataProvider _dataProvider;

        public WebHelper(IHttpContextAccessor httpContextAccessor, INopDataProvider dataProvider)
        {
            _httpContextAccessor = httpContextAccessor;
            _dataProvider = dataProvider;
        }

        /// <summary>
        /// useSsl is ignored in this stub: the scheme comes from the request, or from the first
        /// store's URL when there is no request, whereas nopCommerce uses it to choose between http
        /// and https.
        /// </summary>
        public string GetStoreLocation(bool? useSsl = null)
        {
            if (_httpContextAccessor.HttpContext?.Request is { Host.HasValue: true } request)
                return $"{request.Scheme}://{request.Host}{request.PathBase}/";

            var url = _dataProvider.GetTable<Store>().OrderBy(store => store.DisplayOrder).ThenBy(store => store.Id).FirstOrDefault()?.Url ?? string.Empty;
            return url.EndsWith('/') ? url : url + "/";
        }

        public string GetCurrentIpAddress()
        {
            var address = _httpContextAccessor.HttpContext?.Connection.RemoteIpAddress;
            if (address == null)
                return string.Empty;

            return (address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address).ToString();
        }
    }
}
