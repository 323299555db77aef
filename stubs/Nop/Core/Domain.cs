// Stand-in for nopCommerce's Nop.Core domain entities (the host program, on no registry here): the
// columns the plug-in reads and those the stand-in host itself stores.
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Configuration
{
    /// <summary>A setting row: name "{settingsclass}.{property}" in lower case, its value and store.</summary>
    public class Setting : BaseEntity
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public int StoreId { get; set; }
    }
}

namespace Nop.Core.Domain.Cms
{
    public class WidgetSettings : ISettings
    {
        public List<string> ActiveWidgetSystemNames { get; set; } = new();
    }
}

namespace Nop.Core.Domain.Stores
{
    public class Store : BaseEntity
    {
        public string Name { get; set; }
        public string Url { get; set; }
        public string Hosts { get; set; }
        public int DisplayOrder { get; set; }
    }

    /// <summary>Limits an entity (e.g. a product) to a store.</summary>
    public class StoreMapping : BaseEntity
    {
        public int EntityId { get; set; }
        public string EntityName { get; set; }
        public int StoreId { get; set; }
    }
}

namespace Nop.Core.Domain.Localization
{
    public class Language : BaseEntity
    {
        public string Name { get; set; }
        public string LanguageCulture { get; set; }
        public string UniqueSeoCode { get; set; }
        public bool Published { get; set; }
        public int DisplayOrder { get; set; }
    }

    public class LocaleStringResource : BaseEntity
    {
        public int LanguageId { get; set; }
        public string ResourceName { get; set; }
        public string ResourceValue { get; set; }
    }

    public class LocalizationSettings : ISettings
    {
        public int DefaultAdminLanguageId { get; set; }
    }
}

namespace Nop.Core.Domain.ScheduleTasks
{
    public class ScheduleTask : BaseEntity
    {
        public string Name { get; set; }
        public int Seconds { get; set; }
        public string Type { get; set; }
        public DateTime? LastEnabledUtc { get; set; }
        public bool Enabled { get; set; }
        public bool StopOnError { get; set; }
    }
}

namespace Nop.Core.Domain.Customers
{
    /// <summary>
    /// nopCommerce keeps a customer's roles as CustomerRole rows joined through a mapping table.
    /// This stub keeps them instead as a comma-separated string on the customer.
    /// </summary>
    public class Customer : BaseEntity
    {
        public Guid CustomerGuid { get; set; }
        public string Email { get; set; }

        /// <summary>Comma-separated system names of the customer's roles.</summary>
        public string SystemRoleNames { get; set; }

        public int LanguageId { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }

    public static class NopCustomerDefaults
    {
        public static string AdministratorsRoleName => "Administrators";
        public static string RegisteredRoleName => "Registered";
        public static string GuestsRoleName => "Guests";
    }
}

namespace Nop.Core.Domain.Catalog
{
    public enum ProductType
    {
        SimpleProduct = 5,
        GroupedProduct = 10
    }

    public class Product : BaseEntity
    {
        public int ProductTypeId { get; set; }
        public ProductType ProductType
        {
            get => (ProductType)ProductTypeId;
            set => ProductTypeId = (int)value;
        }

        public string Name { get; set; }
        public string ShortDescription { get; set; }
        public string Sku { get; set; }
        public string ManufacturerPartNumber { get; set; }
        public decimal Price { get; set; }
        public bool CallForPrice { get; set; }
        public bool VisibleIndividually { get; set; }
        public bool Published { get; set; }
        public bool Deleted { get; set; }
        public bool LimitedToStores { get; set; }
        public int DisplayOrder { get; set; }
    }

    public class Category : BaseEntity
    {
        public string Name { get; set; }
        public bool Published { get; set; }
        public bool Deleted { get; set; }
        public int DisplayOrder { get; set; }
    }
}

namespace Nop.Core.Domain.Topics
{
    public class Topic : BaseEntity
    {
        public string SystemName { get; set; }
        public string Title { get; set; }
        public string Body { get; set; }
        public bool Published { get; set; }
    }
}

namespace Nop.Core.Domain.Media
{
    public class Picture : BaseEntity
    {
        public string MimeType { get; set; }
        public string SeoFilename { get; set; }
        public byte[] BinaryData { get; set; }
    }

    public class ProductPicture : BaseEntity
    {
        public int ProductId { get; set; }
        public int PictureId { get; set; }
        public int DisplayOrder { get; set; }
    }
}

namespace Nop.Core.Domain.Directory
{
    public class Currency : BaseEntity
    {
        public string Name { get; set; }
        public string CurrencyCode { get; set; }
        public decimal Rate { get; set; }
        public string DisplayLocale { get; set; }
        public bool Published { get; set; }
        public int DisplayOrder { get; set; }
    }
}

namespace Nop.Core.Domain.Messages
{
    public enum QueuedEmailPriority
    {
        Low = 0,
        High = 5
    }

    public class EmailAccount : BaseEntity
    {
        public string Email { get; set; }
        public string DisplayName { get; set; }
    }

    /// <summary>An e-mail waiting in the queue; the stand-in never sends it.</summary>
    public class QueuedEmail : BaseEntity
    {
        public int PriorityId { get; set; }
        public string From { get; set; }
        public string FromName { get; set; }
        public string To { get; set; }
        public string ToName { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public DateTime CreatedOnUtc { get; set; }
        public int EmailAccountId { get; set; }
    }
}

namespace Nop.Core.Domain.Security
{
    /// <summary>
    /// nopCommerce grants a permission to roles through a mapping table. This stub keeps the role
    /// names as a comma-separated string on the record.
    /// </summary>
    public class PermissionRecord : BaseEntity
    {
        public string Name { get; set; }
        public string SystemName { get; set; }
        public string Category { get; set; }

        /// <summary>Comma-separated system names of the roles the permission is granted to.</summary>
        public string CustomerRoleNames { get; set; }
    }

    public class SecuritySettings : ISettings
    {
        public string EncryptionKey { get; set; } = string.Empty;
    }
}

namespace Nop.Core.Domain.Logging
{
    public class Log : BaseEntity
    {
        public int LogLevelId { get; set; }
        public string ShortMessage { get; set; }
        public string FullMessage { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }
}

namespace Nop.Core.Domain.Plugins
{
    /// <summary>The stand-in host's record of an installed plug-in and its version.</summary>
    public class InstalledPlugin : BaseEntity
    {
        public string SystemName { get; set; }
        public string Version { get; set; }
    }
}
