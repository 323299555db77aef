/*
 * Hosts the example store in memory for tests, each factory with its own SQLite file: a fresh temp
 * file unless a path is given. Tests reach services through a new scope per call, read entities
 * through the data provider, or run raw SQL on a short-lived connection to the same file.
 * ClientWithTokenAsync reads a page first so that later POSTs carry its antiforgery token. Tests
 * in the assembly run one at a time.
 */
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Nop.Data;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Nop.Plugin.Misc.SalesChatbot.Tests;

/// <summary>The example store (stand-in host and plug-in) on its own SQLite file, served in memory.</summary>
public sealed class StoreFactory : WebApplicationFactory<Program>
{
    public StoreFactory(string databasePath = null)
    {
        // The "N" format gives 32 hex digits with no dashes, so each factory gets a distinct file
        // name.
        DatabasePath = databasePath ?? Path.Combine(Path.GetTempPath(), $"scb-test-{Guid.NewGuid():N}.db");
    }

    public string DatabasePath { get; }

    /// <summary>Service changes applied after the store's own (e.g. a test HTTP handler for a named client).</summary>
    public Action<IServiceCollection> TestServices { get; init; }

    /// <summary>
    /// Program.cs reads "StoreDatabase" and creates its directory, so the host opens this file.
    /// </summary>
    protected override void ConfigureWebHost(IWebHostBuilder builder) =>
        builder.UseSetting("StoreDatabase", DatabasePath).ConfigureServices(services => TestServices?.Invoke(services));

    /// <summary>Runs work with the services of a new scope, as a request would.</summary>
    public async Task<T> WithScopeAsync<T>(Func<IServiceProvider, Task<T>> work)
    {
        using var scope = Services.CreateScope();
        return await work(scope.ServiceProvider);
    }

    public IQueryable<T> Table<T>() where T : Core.BaseEntity => Services.GetRequiredService<INopDataProvider>().GetTable<T>();

    /// <summary>
    /// Returns the row count from ExecuteNonQuery.
    /// </summary>
    public int Execute(string sql, params (string Name, object Value)[] parameters) =>
        (int)Query(sql, parameters, command => command.ExecuteNonQuery());

    /// <summary>
    /// Convert.ToInt64 turns a null scalar into 0 and widens an integer result such as a COUNT(*).
    /// </summary>
    public long Scalar(string sql, params (string Name, object Value)[] parameters) =>
        Convert.ToInt64(Query(sql, parameters, command => command.ExecuteScalar()));

    /// <summary>
    /// Each call opens its own connection to DatabasePath and binds parameters by name, for example
    /// ("$id", 5).
    /// </summary>
    private object Query(string sql, (string Name, object Value)[] parameters, Func<SqliteCommand, object> run)
    {
        using var connection = new SqliteConnection($"Data Source={DatabasePath}");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
            command.Parameters.AddWithValue(name, value);
        return run(command);
    }

    /// <summary>A client whose POSTs carry the antiforgery token of a page it has read.</summary>
    public async Task<(HttpClient Client, string Token)> ClientWithTokenAsync(string page = "/Admin")
    {
        var client = CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        var html = await client.GetStringAsync(page);
        // When the page has no such hidden input, the token is empty and the header is still
        // added.
        var token = Regex.Match(html, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
        client.DefaultRequestHeaders.Add("RequestVerificationToken", token);
        return (client, token);
    }

    public static FormUrlEncodedContent Form(params (string Name, string Value)[] fields) =>
        new(fields.Select(field => new KeyValuePair<string, string>(field.Name, field.Value)));

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        // Clears pooled connections left by Query once the host is disposed.
        SqliteConnection.ClearAllPools();
    }
}
