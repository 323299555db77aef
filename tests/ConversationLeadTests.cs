/*
 * Integration tests for the admin pages that list, show and delete chatbot conversations, group
 * unanswered questions, and filter, restyle, export and delete leads. Each test builds a fresh
 * StoreFactory, seeds data through the plugin's services in a DI scope, then drives the admin
 * controllers over HTTP with an authenticated client. Grid endpoints are read through GridAsync,
 * which posts paging fields and returns the row array. Checks are made on both the HTTP replies
 * and the database tables the StoreFactory exposes.
 */
using System.Net;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Customers;
using Nop.Plugin.Misc.SalesChatbot.Domain;
using Nop.Plugin.Misc.SalesChatbot.Services;

namespace Nop.Plugin.Misc.SalesChatbot.Tests;

/// <summary>Admin conversations, transcript, unanswered questions and leads (jobs 7 and 8).</summary>
public class ConversationLeadTests
{
    /// <summary>
    /// Creates one conversation in its own DI scope and adds the given messages in order, so the
    /// stored sequence of sources matches the argument order. Each message's token count is passed
    /// as both the fourth and fifth count argument, which is why a single value of 1000 later
    /// appears as "1000 in / 1000 out tokens".
    /// </summary>
    private static async Task<ChatbotConversation> ChatAsync(StoreFactory store, int customerId, params (ChatbotMessageSource Source, string Text, int Tokens)[] messages) =>
        await store.WithScopeAsync(async services =>
        {
            var conversations = services.GetRequiredService<IChatbotConversationService>();
            var conversation = await conversations.CreateAsync(1, customerId, 1, "127.0.0.1");
            foreach (var (source, text, tokens) in messages)
                await conversations.AddMessageAsync(conversation, source, text, 0, tokens, tokens);
            return conversation;
        });

    /// <summary>
    /// Posts a grid request for the first page of 15 rows with any extra filter fields and returns
    /// the "data" array. The sent Draw value 3 must come back unchanged in "draw", which confirms
    /// the reply belongs to this request.
    /// </summary>
    private static async Task<JsonElement> GridAsync(HttpClient client, string url, params (string Name, string Value)[] filters)
    {
        // The collection expression spreads the caller's filters after the fixed paging fields
        // into one form.
        var response = await client.PostAsync(url, StoreFactory.Form([("Draw", "3"), ("Start", "0"), ("Length", "15"), .. filters]));
        response.EnsureSuccessStatusCode();
        var grid = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
        Assert.Equal(3, grid.GetProperty("draw").GetInt32());
        return grid.GetProperty("data");
    }

    [Fact]
    public async Task Conversation_is_listed_shown_as_transcript_and_deleted_with_its_messages()
    {
        using var store = new StoreFactory();
        var (client, token) = await store.ClientWithTokenAsync();
        // Uses the first customer with an e-mail so the list can be checked for that e-mail as the
        // customer text.
        var admin = store.Table<Customer>().First(customer => customer.Email != null);
        var conversation = await ChatAsync(store, admin.Id,
            (ChatbotMessageSource.User, "<i>Do you ship?</i>", 0),
            (ChatbotMessageSource.Rule, "<b>We ship worldwide.</b>", 0),
            (ChatbotMessageSource.Ai, "<u>AI says hi</u>", 1000));

        // Exactly one conversation exists, so the grid must return a single row with all three
        // messages counted.
        var row = Assert.Single((await GridAsync(client, "/Admin/ChatbotConversation/List")).EnumerateArray());
        Assert.Equal(conversation.Id, row.GetProperty("id").GetInt32());
        Assert.Equal(admin.Email, row.GetProperty("customerText").GetString());
        Assert.Equal("English", row.GetProperty("languageText").GetString());
        Assert.Equal(3, row.GetProperty("messageCount").GetInt32());
        var yesterday = DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd");
        // A created-to date of yesterday excludes today's conversation, while a created-from date
        // of yesterday includes it.
        Assert.Empty((await GridAsync(client, "/Admin/ChatbotConversation/List", ("SearchCreatedTo", yesterday))).EnumerateArray());
        Assert.Single((await GridAsync(client, "/Admin/ChatbotConversation/List", ("SearchCreatedFrom", yesterday))).EnumerateArray());
        Assert.Contains("/Admin/ChatbotConversation/View/", await client.GetStringAsync("/Admin/ChatbotConversation/List"));

        // The user and AI messages come back HTML-encoded, but the rule answer is rendered as
        // markup.
        var page = await client.GetStringAsync($"/Admin/ChatbotConversation/View/{conversation.Id}");
        Assert.Contains("&lt;i&gt;Do you ship?&lt;/i&gt;", page);
        Assert.Contains("<b>We ship worldwide.</b>", page);
        Assert.Contains("&lt;u&gt;AI says hi&lt;/u&gt;", page);
        Assert.Contains("1000 in / 1000 out tokens", page);

        // Viewing conversations is no right to delete them.
        store.Execute("UPDATE PermissionRecord SET CustomerRoleNames = $roles WHERE SystemName = $name", ("$roles", ""), ("$name", "Misc.SalesChatbot.Manage"));
        // Clearing the roles on the Manage permission keeps the list and view usable, yet the
        // delete post is refused and the row stays.
        var refused = await client.PostAsync("/Admin/ChatbotConversation/Delete", StoreFactory.Form(("id", conversation.Id.ToString()), ("__RequestVerificationToken", token)));
        Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
        Assert.Single(store.Table<ChatbotConversation>().ToList());
        // Gives the Manage permission back to Administrators so the next delete is allowed.
        store.Execute("UPDATE PermissionRecord SET CustomerRoleNames = $roles WHERE SystemName = $name", ("$roles", "Administrators"), ("$name", "Misc.SalesChatbot.Manage"));

        // A permitted delete redirects, removes the conversation together with its messages and
        // leaves a notice on the list page.
        var deleted = await client.PostAsync("/Admin/ChatbotConversation/Delete", StoreFactory.Form(("id", conversation.Id.ToString()), ("__RequestVerificationToken", token)));
        Assert.Equal(HttpStatusCode.Redirect, deleted.StatusCode);
        Assert.Empty(store.Table<ChatbotConversation>().ToList());
        Assert.Empty(store.Table<ChatbotMessage>().ToList());
        Assert.Contains("The conversation was deleted.", await client.GetStringAsync("/Admin/ChatbotConversation/List"));
        // Opening the deleted conversation redirects to the list instead of showing a page.
        var gone = await client.GetAsync($"/Admin/ChatbotConversation/View/{conversation.Id}");
        Assert.Equal("/Admin/ChatbotConversation/List", gone.Headers.Location?.OriginalString);
    }

    [Fact]
    public async Task Question_that_fell_back_twice_is_one_unanswered_row_asked_twice()
    {
        using var store = new StoreFactory();
        var (client, _) = await store.ClientWithTokenAsync();
        // Two questions end in a fallback reply across two conversations; "Hello" got a rule
        // answer, so it must not show up as unanswered.
        await ChatAsync(store, 0, (ChatbotMessageSource.User, "Do you ship to Mars?", 0), (ChatbotMessageSource.Fallback, "Sorry", 0),
            (ChatbotMessageSource.User, "Hello", 0), (ChatbotMessageSource.Rule, "Hi!", 0));
        await ChatAsync(store, 0, (ChatbotMessageSource.User, "do you ship to mars", 0), (ChatbotMessageSource.Fallback, "Sorry", 0));

        // Both fallback questions collapse into one row with a count of 2, and the row shows the
        // text "do you ship to mars".
        var row = Assert.Single((await GridAsync(client, "/Admin/ChatbotConversation/Unanswered")).EnumerateArray());
        Assert.Equal("do you ship to mars", row.GetProperty("questionText").GetString());
        Assert.Equal(2, row.GetProperty("timesAsked").GetInt32());
        var tomorrow = DateTime.Now.AddDays(1).ToString("yyyy-MM-dd");
        // An asked-from date of tomorrow leaves no rows, because both questions were asked today.
        Assert.Empty((await GridAsync(client, "/Admin/ChatbotConversation/Unanswered", ("SearchAskedFrom", tomorrow))).EnumerateArray());
        // The unanswered page links each question to the knowledge create page with the question
        // passed in the query.
        Assert.Contains("/Admin/ChatbotKnowledge/Create?question=", await client.GetStringAsync("/Admin/ChatbotConversation/Unanswered"));
    }

    [Fact]
    public async Task Lead_is_found_its_status_changed_and_exported_with_formulas_neutralised()
    {
        using var store = new StoreFactory();
        var (client, token) = await store.ClientWithTokenAsync();
        // The name begins with "=" and the message with "+" so the export can be checked for
        // values a spreadsheet would read as formulas.
        var lead = new ChatbotLead { StoreId = 1, Name = "=HYPERLINK(\"x\")", Email = "ana@example.test", Message = "+1 call me", IpAddress = "127.0.0.1" };
        await store.WithScopeAsync(async services =>
        {
            var leads = services.GetRequiredService<IChatbotLeadService>();
            await leads.InsertLeadAsync(lead);
            await leads.InsertLeadAsync(new ChatbotLead { StoreId = 1, Name = "Bob", Email = "bob@example.test", IpAddress = "127.0.0.1" });
            return 0;
        });
        // Local helper posting a status change for the first lead. It reads lead.Id when called,
        // after the insert has filled it in.
        Task<HttpResponseMessage> SetStatus(int statusId) => client.PostAsync("/Admin/ChatbotLead/SetStatus",
            StoreFactory.Form(("id", lead.Id.ToString()), ("statusId", statusId.ToString()), ("__RequestVerificationToken", token)));

        // The keyword "ana@" matches only the first lead's e-mail.
        var row = Assert.Single((await GridAsync(client, "/Admin/ChatbotLead/List", ("SearchKeywords", "ana@"))).EnumerateArray());
        Assert.Equal(lead.Id, row.GetProperty("id").GetInt32());
        // Before any change, the status filter value 2 matches no lead.
        Assert.Empty((await GridAsync(client, "/Admin/ChatbotLead/List", ("SearchStatusId", "2"))).EnumerateArray());

        (await SetStatus(10)).EnsureSuccessStatusCode();
        (await SetStatus(5)).EnsureSuccessStatusCode();
        // Setting 10 and then 5 both return success, yet the lead keeps status 10, shown as
        // "Contacted", and is now the one row the filter value 2 returns.
        row = Assert.Single((await GridAsync(client, "/Admin/ChatbotLead/List", ("SearchStatusId", "2"))).EnumerateArray());
        Assert.Equal(10, row.GetProperty("statusId").GetInt32());
        Assert.Equal("Contacted", row.GetProperty("statusText").GetString());
        // The filter value 0 returns both leads.
        Assert.Equal(2, (await GridAsync(client, "/Admin/ChatbotLead/List", ("SearchStatusId", "0"))).GetArrayLength());

        var csv = await client.GetStringAsync("/Admin/ChatbotLead/ExportCsv");
        Assert.Contains($"{lead.Id},", csv);
        // In the export, the name and the message gain a leading apostrophe. The name is also
        // quoted, with its inner quotes doubled, and an empty column comes between the e-mail and
        // the status.
        Assert.Contains("\"'=HYPERLINK(\"\"x\"\")\",ana@example.test,,Contacted,'+1 call me", csv);
        Assert.Contains("Bob,bob@example.test", csv);

        var page = await client.GetStringAsync("/Admin/ChatbotLead/List");
        Assert.Contains("/Admin/ChatbotLead/ExportCsv", page);
        // Deleting a lead answers with success instead of a redirect and leaves only the second
        // lead.
        var deleted = await client.PostAsync("/Admin/ChatbotLead/Delete", StoreFactory.Form(("id", lead.Id.ToString()), ("__RequestVerificationToken", token)));
        deleted.EnsureSuccessStatusCode();
        Assert.Equal(1, store.Table<ChatbotLead>().Count());
    }
}
