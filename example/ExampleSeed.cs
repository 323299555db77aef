/*
 * Reads seed.json from the application's base directory and writes every row straight through
 * INopDataProvider.InsertEntity, which sets each entity's Id as it inserts. The order matters
 * because later rows use Ids set by earlier inserts: the languages come before the administrator
 * and the admin-language setting, and each product and its picture come before the row linking
 * them. Resources are spread over the languages by position. Nothing is awaited, so the returned
 * task is already complete.
 */
using System.Text.Json;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Configuration;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Topics;
using Nop.Data;

/// <summary>
/// The example store's first data, from seed.json: one store, English and Spanish, a currency, an
/// e-mail account, the administrator, and a few categories, products (each with a picture) and topics.
/// </summary>
public static class ExampleSeed
{
    private record SeedProduct(string Name, string Sku, decimal Price, string ShortDescription, string Color);

    private record SeedFile(Store Store, List<Language> Languages, Currency Currency, EmailAccount EmailAccount, string AdminEmail,
        List<string> Categories, List<SeedProduct> Products, List<Topic> Topics, Dictionary<string, string[]> Resources);

    public static Task SeedAsync(IServiceProvider services)
    {
        var data = services.GetRequiredService<INopDataProvider>();
        // The file is read synchronously with default serializer options, so its property names
        // must match the record members' names.
        var seed = JsonSerializer.Deserialize<SeedFile>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.json")))!;

        data.InsertEntity(seed.Store);
        foreach (var language in seed.Languages)
            data.InsertEntity(language);
        data.InsertEntity(seed.Currency);
        data.InsertEntity(seed.EmailAccount);
        data.InsertEntity(new Customer
        {
            CustomerGuid = Guid.NewGuid(),
            Email = seed.AdminEmail,
            SystemRoleNames = $"{NopCustomerDefaults.AdministratorsRoleName},{NopCustomerDefaults.RegisteredRoleName}",
            LanguageId = seed.Languages[0].Id,
            CreatedOnUtc = DateTime.UtcNow
        });
        // The name follows the lower-case "{settingsclass}.{property}" form for
        // LocalizationSettings.DefaultAdminLanguageId. StoreId stays 0.
        data.InsertEntity(new Setting { Name = "localizationsettings.defaultadminlanguageid", Value = seed.Languages[0].Id.ToString() });

        foreach (var category in seed.Categories)
            data.InsertEntity(new Category { Name = category, Published = true });
        foreach (var topic in seed.Topics)
            data.InsertEntity(topic);

        // The index gives the products DisplayOrder 0, 1, 2 … in the order of the file.
        foreach (var (product, index) in seed.Products.Select((product, index) => (product, index)))
        {
            var entity = data.InsertEntity(new Product
            {
                Name = product.Name,
                Sku = product.Sku,
                Price = product.Price,
                ShortDescription = product.ShortDescription,
                ProductType = ProductType.SimpleProduct,
                Published = true,
                VisibleIndividually = true,
                DisplayOrder = index
            });
            // Each picture is a 200×200 square filled with the product's colour and showing its
            // name. The name is HTML-encoded, so a name such as "Salt & Pepper" keeps the SVG
            // well-formed.
            var svg = $"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"200\" height=\"200\"><rect width=\"200\" height=\"200\" fill=\"{product.Color}\"/>"
                + $"<text x=\"100\" y=\"105\" font-size=\"16\" text-anchor=\"middle\" fill=\"#fff\">{System.Net.WebUtility.HtmlEncode(product.Name)}</text></svg>";
            var picture = data.InsertEntity(new Picture { BinaryData = System.Text.Encoding.UTF8.GetBytes(svg), MimeType = "image/svg+xml", SeoFilename = product.Sku });
            // This links the Ids set by the two inserts above. DisplayOrder stays 0.
            data.InsertEntity(new ProductPicture { ProductId = entity.Id, PictureId = picture.Id });
        }

        foreach (var (name, values) in seed.Resources)
        {
            // Value i goes to language i. With two languages and ["Hello"], only the first
            // language gets that resource. Values beyond the number of languages are dropped.
            for (var i = 0; i < seed.Languages.Count && i < values.Length; i++)
                data.InsertEntity(new LocaleStringResource { LanguageId = seed.Languages[i].Id, ResourceName = name, ResourceValue = values[i] });
        }

        return Task.CompletedTask;
    }
}
