// The host's part and no more: starts a store on the nopCommerce stand-in (stubs/Nop) with the
// Sales Chatbot plug-in, on 127.0.0.1, its SQLite file under App_Data/.
using Nop.Plugin.Misc.SalesChatbot;
using Nop.Web.Framework;

var builder = WebApplication.CreateBuilder(args);
if (string.IsNullOrEmpty(builder.Configuration["urls"]))
    builder.WebHost.UseUrls("http://127.0.0.1:5000");

var database = builder.Configuration["StoreDatabase"] ?? Path.Combine(builder.Environment.ContentRootPath, "App_Data", "store.db");
Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(database))!);
builder.AddNopHost($"Data Source={database}", typeof(SalesChatbotPlugin).Assembly);

var app = builder.Build();
await app.UseNopHostAsync(ExampleSeed.SeedAsync);
await app.RunAsync();

public partial class Program;
