// Stand-in for nopCommerce's catalog, media, SEO, directory, topic and customer services (the host
// program, on no registry here), working on the store's database.
using System.Globalization;
using System.Text.RegularExpressions;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Topics;
using Nop.Data;

namespace Nop.Services.Catalog
{
    public interface IProductService
    {
        Task<IPagedList<Product>> SearchProductsAsync(int pageIndex = 0, int pageSize = int.MaxValue, IList<int> categoryIds = null,
            IList<int> manufacturerIds = null, int storeId = 0, int vendorId = 0, int warehouseId = 0, ProductType? productType = null,
            bool visibleIndividuallyOnly = false, bool excludeFeaturedProducts = false, decimal? priceMin = null, decimal? priceMax = null,
            int productTagId = 0, string keywords = null, bool searchDescriptions = false, bool searchManufacturerPartNumber = true,
            bool searchSku = true, bool searchProductTags = false, int languageId = 0);

        Task<Product> GetProductBySkuAsync(string sku);

        Task<Product> GetProductByIdAsync(int productId);
    }

    /// <summary>Published, not deleted products; keywords match the name (and short description when asked) or equal the SKU / part number.</summary>
    public class ProductService : IProductService
    {
        private readonly IRepository<Product> _productRepository;
        private readonly IRepository<StoreMapping> _storeMappingRepository;

        public ProductService(IRepository<Product> productRepository, IRepository<StoreMapping> storeMappingRepository)
        {
            _productRepository = productRepository;
            _storeMappingRepository = storeMappingRepository;
        }

        /// <summary>
        /// This stub ignores categoryIds, manufacturerIds, vendorId, warehouseId,
        /// excludeFeaturedProducts, productTagId, searchProductTags and languageId, which
        /// nopCommerce applies as filters.
        /// </summary>
        public async Task<IPagedList<Product>> SearchProductsAsync(int pageIndex = 0, int pageSize = int.MaxValue, IList<int> categoryIds = null,
            IList<int> manufacturerIds = null, int storeId = 0, int vendorId = 0, int warehouseId = 0, ProductType? productType = null,
            bool visibleIndividuallyOnly = false, bool excludeFeaturedProducts = false, decimal? priceMin = null, decimal? priceMax = null,
            int productTagId = 0, string keywords = null, bool searchDescriptions = false, bool searchManufacturerPartNumber = true,
            bool searchSku = true, bool searchProductTags = false, int languageId = 0)
        {
            var storeProductIds = storeId > 0
                ? (await _storeMappingRepository.GetAllAsync(query => query.Where(mapping => mapping.EntityName == nameof(Product) && mapping.StoreId == storeId)))
                    .Select(mapping => mapping.EntityId).ToList()
                : null;

            return await _productRepository.GetAllPagedAsync(query =>
            {
                query = query.Where(product => product.Published && !product.Deleted);
                if (visibleIndividuallyOnly)
                    query = query.Where(product => product.VisibleIndividually);
                if (productType.HasValue)
                    query = query.Where(product => product.ProductTypeId == (int)productType.Value);
                if (priceMin.HasValue)
                    query = query.Where(product => product.Price >= priceMin.Value);
                if (priceMax.HasValue)
                    query = query.Where(product => product.Price <= priceMax.Value);
                if (storeProductIds != null)
                    query = query.Where(product => !product.LimitedToStores || storeProductIds.Contains(product.Id));
                if (!string.IsNullOrWhiteSpace(keywords))
                {
                    var text = keywords.Trim();
                    query = query.Where(product => product.Name.Contains(text)
                        || searchDescriptions && product.ShortDescription.Contains(text)
                        || searchSku && product.Sku == text
                        || searchManufacturerPartNumber && product.ManufacturerPartNumber == text);
                }

                return query.OrderBy(product => product.DisplayOrder).ThenBy(product => product.Id);
            }, pageIndex, pageSize);
        }

        public async Task<Product> GetProductBySkuAsync(string sku)
        {
            if (string.IsNullOrWhiteSpace(sku))
                return null;

            sku = sku.Trim();
            return (await _productRepository.GetAllAsync(query => query.Where(product => !product.Deleted && product.Sku == sku))).FirstOrDefault();
        }

        public async Task<Product> GetProductByIdAsync(int productId) => await _productRepository.GetByIdAsync(productId);
    }

    public interface ICategoryService
    {
        Task<IPagedList<Category>> GetAllCategoriesAsync(string categoryName, int storeId = 0, int pageIndex = 0, int pageSize = int.MaxValue, bool showHidden = false);

        Task<Category> GetCategoryByIdAsync(int categoryId);
    }

    public class CategoryService : ICategoryService
    {
        private readonly IRepository<Category> _categoryRepository;

        public CategoryService(IRepository<Category> categoryRepository)
        {
            _categoryRepository = categoryRepository;
        }

        /// <summary>
        /// storeId is ignored here, unlike nopCommerce, which limits the categories to those mapped
        /// to that store.
        /// </summary>
        public async Task<IPagedList<Category>> GetAllCategoriesAsync(string categoryName, int storeId = 0, int pageIndex = 0, int pageSize = int.MaxValue, bool showHidden = false) =>
            await _categoryRepository.GetAllPagedAsync(query =>
            {
                query = query.Where(category => !category.Deleted && (showHidden || category.Published));
                if (!string.IsNullOrWhiteSpace(categoryName))
                    query = query.Where(category => category.Name.Contains(categoryName));
                return query.OrderBy(category => category.DisplayOrder).ThenBy(category => category.Id);
            }, pageIndex, pageSize);

        public async Task<Category> GetCategoryByIdAsync(int categoryId) => await _categoryRepository.GetByIdAsync(categoryId);
    }

    public interface IPriceCalculationService
    {
        Task<(decimal priceWithoutDiscounts, decimal finalPrice, decimal appliedDiscountAmount)> GetFinalPriceAsync(Product product,
            Customer customer, Store store, decimal additionalCharge = 0, bool includeDiscounts = true, int quantity = 1);
    }

    /// <summary>The stand-in has no discounts: the final price is the product's price plus any charge.</summary>
    public class PriceCalculationService : IPriceCalculationService
    {
        /// <summary>
        /// quantity and customer are ignored, so no tier prices or customer-role prices apply as
        /// they do in nopCommerce.
        /// </summary>
        public Task<(decimal priceWithoutDiscounts, decimal finalPrice, decimal appliedDiscountAmount)> GetFinalPriceAsync(Product product,
            Customer customer, Store store, decimal additionalCharge = 0, bool includeDiscounts = true, int quantity = 1)
        {
            var price = product.Price + additionalCharge;
            return Task.FromResult((price, price, 0m));
        }
    }

    public interface IPriceFormatter
    {
        Task<string> FormatPriceAsync(decimal price);
    }

    /// <summary>Formats an amount in the working currency, with its display culture.</summary>
    public class PriceFormatter : IPriceFormatter
    {
        private readonly IWorkContext _workContext;

        public PriceFormatter(IWorkContext workContext)
        {
            _workContext = workContext;
        }

        public async Task<string> FormatPriceAsync(decimal price)
        {
            var currency = await _workContext.GetWorkingCurrencyAsync();
            if (currency is null || string.IsNullOrEmpty(currency.DisplayLocale))
                return $"{price:N2} {currency?.CurrencyCode}".Trim();

            return price.ToString("C", new CultureInfo(currency.DisplayLocale));
        }
    }
}

namespace Nop.Services.Directory
{
    public interface ICurrencyService
    {
        Task<decimal> ConvertFromPrimaryStoreCurrencyAsync(decimal amount, Currency targetCurrency);
    }

    /// <summary>Rates are relative to the primary store currency (rate 1).</summary>
    public class CurrencyService : ICurrencyService
    {
        public Task<decimal> ConvertFromPrimaryStoreCurrencyAsync(decimal amount, Currency targetCurrency) =>
            Task.FromResult(targetCurrency is null || targetCurrency.Rate <= 0 ? amount : amount * targetCurrency.Rate);
    }
}

namespace Nop.Services.Media
{
    public interface IPictureService
    {
        Task<IList<Picture>> GetPicturesByProductIdAsync(int productId, int recordsToReturn = 0);
        Task<string> GetPictureUrlAsync(int pictureId, int targetSize = 0, bool showDefaultPicture = true, string storeLocation = null);
        Task<Picture> GetPictureByIdAsync(int pictureId);
        Task<Picture> InsertPictureAsync(byte[] binary, string mimeType, string seoFilename);
    }

    /// <summary>Pictures are stored in the database and served by the host at /picture/{id}.</summary>
    public class PictureService : IPictureService
    {
        private readonly IRepository<Picture> _pictureRepository;
        private readonly IRepository<ProductPicture> _productPictureRepository;
        private readonly IWebHelper _webHelper;

        public PictureService(IRepository<Picture> pictureRepository, IRepository<ProductPicture> productPictureRepository, IWebHelper webHelper)
        {
            _pictureRepository = pictureRepository;
            _productPictureRepository = productPictureRepository;
            _webHelper = webHelper;
        }

        public async Task<IList<Picture>> GetPicturesByProductIdAsync(int productId, int recordsToReturn = 0)
        {
            var mappings = await _productPictureRepository.GetAllAsync(query =>
            {
                query = query.Where(mapping => mapping.ProductId == productId).OrderBy(mapping => mapping.DisplayOrder).ThenBy(mapping => mapping.Id);
                return recordsToReturn > 0 ? query.Take(recordsToReturn) : query;
            });

            var pictures = new List<Picture>();
            foreach (var mapping in mappings)
            {
                if (await _pictureRepository.GetByIdAsync(mapping.PictureId) is { } picture)
                    pictures.Add(picture);
            }

            return pictures;
        }

        /// <summary>
        /// A missing picture gives an empty string whatever showDefaultPicture says, where
        /// nopCommerce returns the default image URL when it is true.
        /// </summary>
        public async Task<string> GetPictureUrlAsync(int pictureId, int targetSize = 0, bool showDefaultPicture = true, string storeLocation = null)
        {
            var picture = await _pictureRepository.GetByIdAsync(pictureId);
            if (picture is null)
                return string.Empty;

            var size = targetSize > 0 ? $"?size={targetSize}" : string.Empty;
            return $"{storeLocation ?? _webHelper.GetStoreLocation()}picture/{picture.Id}{size}";
        }

        public async Task<Picture> GetPictureByIdAsync(int pictureId) => await _pictureRepository.GetByIdAsync(pictureId);

        public async Task<Picture> InsertPictureAsync(byte[] binary, string mimeType, string seoFilename)
        {
            var picture = new Picture { BinaryData = binary, MimeType = mimeType, SeoFilename = seoFilename };
            await _pictureRepository.InsertAsync(picture);
            return picture;
        }
    }
}

namespace Nop.Services.Seo
{
    public interface IUrlRecordService
    {
        Task<string> GetSeNameAsync<T>(T entity, int? languageId = null, bool returnDefaultValue = true, bool ensureTwoPublishedLanguages = true) where T : BaseEntity;
    }

    /// <summary>An entity's slug, made from its name.</summary>
    public partial class UrlRecordService : IUrlRecordService
    {
        [GeneratedRegex("[^a-z0-9]+")]
        private static partial Regex NotSlugCharacters();

        public static string MakeSlug(string name) => NotSlugCharacters().Replace((name ?? string.Empty).ToLowerInvariant(), "-").Trim('-');

        /// <summary>
        /// The slug is built from the entity's Name property, or its Id, rather than read from the
        /// UrlRecord table as in nopCommerce, and languageId is ignored.
        /// </summary>
        public Task<string> GetSeNameAsync<T>(T entity, int? languageId = null, bool returnDefaultValue = true, bool ensureTwoPublishedLanguages = true) where T : BaseEntity =>
            Task.FromResult(returnDefaultValue ? MakeSlug(entity.GetType().GetProperty("Name")?.GetValue(entity) as string ?? entity.Id.ToString()) : string.Empty);
    }
}

namespace Nop.Services.Topics
{
    public interface ITopicService
    {
        Task<Topic> GetTopicBySystemNameAsync(string systemName, int storeId = 0, bool showHidden = false);

        Task<Topic> GetTopicByIdAsync(int topicId);
    }

    public class TopicService : ITopicService
    {
        private readonly IRepository<Topic> _topicRepository;

        public TopicService(IRepository<Topic> topicRepository)
        {
            _topicRepository = topicRepository;
        }

        /// <summary>
        /// storeId is ignored here, unlike nopCommerce, which also checks the topic's store
        /// mappings.
        /// </summary>
        public async Task<Topic> GetTopicBySystemNameAsync(string systemName, int storeId = 0, bool showHidden = false) =>
            string.IsNullOrEmpty(systemName)
                ? null
                : (await _topicRepository.GetAllAsync(query => query.Where(topic => topic.SystemName == systemName && (showHidden || topic.Published)))).FirstOrDefault();

        public async Task<Topic> GetTopicByIdAsync(int topicId) => await _topicRepository.GetByIdAsync(topicId);
    }
}

namespace Nop.Services.Customers
{
    public interface ICustomerService
    {
        Task<Customer> GetCustomerByIdAsync(int customerId);
        Task<bool> IsRegisteredAsync(Customer customer, bool onlyActiveCustomerRoles = true);
        Task<bool> IsInCustomerRoleAsync(Customer customer, string customerRoleSystemName);
    }

    public class CustomerService : ICustomerService
    {
        private readonly IRepository<Customer> _customerRepository;

        public CustomerService(IRepository<Customer> customerRepository)
        {
            _customerRepository = customerRepository;
        }

        public async Task<Customer> GetCustomerByIdAsync(int customerId) => await _customerRepository.GetByIdAsync(customerId);

        /// <summary>
        /// Roles come from the comma-separated SystemRoleNames text in this stub, rather than from
        /// the customer-role mapping table that nopCommerce reads.
        /// </summary>
        public Task<bool> IsInCustomerRoleAsync(Customer customer, string customerRoleSystemName) =>
            Task.FromResult((customer?.SystemRoleNames ?? string.Empty)
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Contains(customerRoleSystemName, StringComparer.OrdinalIgnoreCase));

        /// <summary>
        /// onlyActiveCustomerRoles is ignored in this stub.
        /// </summary>
        public Task<bool> IsRegisteredAsync(Customer customer, bool onlyActiveCustomerRoles = true) =>
            IsInCustomerRoleAsync(customer, NopCustomerDefaults.RegisteredRoleName);
    }
}
