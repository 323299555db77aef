// Local stand-in for an OpenAI-compatible chat-completions server. It exists so the plug-in's AI path
// (OpenAiCompatibleChatProvider, which posts to {AiBaseUrl}/chat/completions) can run on this machine:
// set AiBaseUrl to http://127.0.0.1:5100/v1 and any non-empty API key.
// The reply is computed from what is sent, with no canned answers: it is the system-text line that shares
// the most words with the last user message.
// Start: dotnet run --project stubs/AiServer   (listens on http://127.0.0.1:5100 unless --urls or
// ASPNETCORE_URLS says otherwise, e.g. dotnet run --project stubs/AiServer -- --urls http://127.0.0.1:5200)

using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

var builder = WebApplication.CreateBuilder(args);
if (string.IsNullOrEmpty(builder.Configuration["urls"]))
{
    builder.WebHost.UseUrls("http://127.0.0.1:5100");
}

var app = builder.Build();

app.MapPost("/v1/chat/completions", async (HttpRequest request) =>
{
    var auth = request.Headers.Authorization.ToString().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    if (auth.Length < 2 || !auth[0].Equals("Bearer", StringComparison.OrdinalIgnoreCase))
    {
        return Error(StatusCodes.Status401Unauthorized, "missing API key");
    }

    JsonObject body;
    try
    {
        body = await JsonNode.ParseAsync(request.Body) as JsonObject;
    }
    catch (JsonException)
    {
        return Error(StatusCodes.Status400BadRequest, "malformed JSON body");
    }

    if (body?["messages"] is not JsonArray messages || messages.Count == 0)
    {
        return Error(StatusCodes.Status400BadRequest, "no messages in the request");
    }

    var systemText = new List<string>();
    var userText = string.Empty;
    var promptTokens = 0;
    foreach (var message in messages)
    {
        var role = TextOf(message?["role"]);
        var content = TextOf(message?["content"]);
        promptTokens += CountWords(content);
        if (role == "system")
        {
            systemText.Add(content);
        }
        else if (role == "user")
        {
            userText = content;
        }
    }

    var answer = systemText.Count == 0 ? userText : BestLine(string.Join("\n", systemText), userText);

    var maxTokens = body["max_tokens"] is JsonValue max && max.TryGetValue(out int limit) && limit > 0 ? limit : 400;
    var words = answer.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
    var cut = words.Length > maxTokens;
    if (cut)
    {
        answer = string.Join(" ", words.Take(maxTokens));
    }

    var completionTokens = CountWords(answer);
    promptTokens = Math.Max(promptTokens, 1);

    return Results.Json(new JsonObject
    {
        ["choices"] = new JsonArray(new JsonObject
        {
            ["message"] = new JsonObject { ["content"] = answer },
            ["finish_reason"] = cut ? "length" : "stop"
        }),
        ["usage"] = new JsonObject
        {
            ["prompt_tokens"] = promptTokens,
            ["completion_tokens"] = completionTokens
        }
    });
});

app.Run();

// Picks the system line (headers starting with "===" left out) that shares the most words with the
// question (for a knowledge question, its answer line); when none shares a word, the first such line is used.
static string BestLine(string systemText, string question)
{
    var lines = systemText.Split('\n').Select(line => line.Trim()).Where(line => line.Length > 0 && !line.StartsWith("===")).ToList();
    var questionWords = MatchWords(question);
    var best = lines.FirstOrDefault() ?? string.Empty;
    var bestScore = 0;
    foreach (var line in lines)
    {
        var score = MatchWords(line).Count(questionWords.Contains);
        if (score > bestScore)
        {
            best = line;
            bestScore = score;
        }
    }

    // A knowledge question that matched is answered with its answer line.
    var index = lines.IndexOf(best);
    if (best.StartsWith("Q: ") && index + 1 < lines.Count && lines[index + 1].StartsWith("A: "))
        best = lines[index + 1];

    // An answer line's "A: " label is the context's layout, not part of the reply.
    return best.StartsWith("A: ") ? best[3..] : best;
}

// Words used for matching: letters/digits runs of three or more characters, case-insensitive.
static HashSet<string> MatchWords(string text)
{
    return Regex.Matches(text.ToLowerInvariant(), @"[\p{L}\p{N}]{3,}").Select(match => match.Value).ToHashSet();
}

// One whitespace-separated word counts as one token.
static int CountWords(string text)
{
    return text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Length;
}

static string TextOf(JsonNode node)
{
    return node is JsonValue value && value.TryGetValue(out string text) ? text : string.Empty;
}

static IResult Error(int statusCode, string message)
{
    return Results.Json(new JsonObject { ["error"] = new JsonObject { ["message"] = message } }, statusCode: statusCode);
}
