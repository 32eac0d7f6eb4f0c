// Stand-in for the ChatBot service, its sign-in and its language model, so that the library can be
// run against a real HTTP server (../shared/API.md). Any non-blank bearer token is accepted, the
// chatbots come from chatbots.json, all other state is in memory, and a reply is the first stored
// line that shares a word with the message.
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Mvc;
using MiriMex.Chatbot.Contracts;

var app = WebApplication.CreateBuilder(args).Build();
var chatbots = System.Text.Json.JsonSerializer.Deserialize<List<UnitChatbotResponse>>(
    File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "chatbots.json")), System.Text.Json.JsonSerializerOptions.Web)!;
var files = new List<(KnowledgeFileResponse File, string Text)>();
var jobs = new Dictionary<Guid, IntegrationJobStatusResponse>();
var conversations = new List<(ChatSessionInitResponse Session, List<ChatMessage> Messages)>();
var gate = new SemaphoreSlim(1);
long lastFileId = 0;

// Sign-in stand-in; requests then run one at a time over the in-memory state.
app.Use(async (context, next) =>
{
    var auth = context.Request.Headers.Authorization.ToString();
    if (!auth.StartsWith("Bearer ") || string.IsNullOrWhiteSpace(auth[7..]))
    {
        await Fail(401, "A bearer token is required.").ExecuteAsync(context);
        return;
    }
    await gate.WaitAsync();
    try { await next(context); }
    finally { gate.Release(); }
});

const string knowledgeFiles = "/api/integration/knowledge-files";
app.MapPost(knowledgeFiles, async (HttpRequest r, int chatbotId) =>
{
    if (Bot(r, chatbotId) is null) return NoBot();
    var form = await r.ReadFormAsync();
    if (form.Files["file"] is not { } file) return Fail(400, "A file is required.");
    using var reader = new StreamReader(file.OpenReadStream());
    return Results.Ok(Store(chatbotId, file.FileName, await reader.ReadToEndAsync(), form["sourceModule"], form["externalDocumentId"]));
});
app.MapGet(knowledgeFiles, (HttpRequest r, int chatbotId) =>
    Bot(r, chatbotId) is null ? NoBot() : Results.Ok(files.Where(f => f.File.ChatbotId == chatbotId).Select(f => f.File)));
app.MapPost(knowledgeFiles + "/batch", (HttpRequest r, BatchUploadKnowledgeFilesRequest body) =>
{
    if (Bot(r, body.ChatbotId) is null) return NoBot();
    var job = new IntegrationJobStatusResponse { JobId = Guid.NewGuid(), Status = "Completed" };
    foreach (var item in body.Files)
        job.Files.Add(Store(body.ChatbotId, item.FileName, Encoding.UTF8.GetString(item.Content), body.SourceModule, item.ExternalDocumentId));
    return Results.Ok(jobs[job.JobId] = job);
});
app.MapGet(knowledgeFiles + "/{fileId:long}", (HttpRequest r, long fileId) =>
    FileOf(r, fileId, null) is { } f ? Results.Ok(f.File) : Fail(404, "File not found."));
app.MapPost(knowledgeFiles + "/{fileId:long}/sync", (HttpRequest r, long fileId, int chatbotId) =>
{
    if (FileOf(r, fileId, chatbotId) is not { } f) return Fail(404, "File not found.");
    f.File.Status = SyncStatus(f.Text);
    return Results.Ok(f.File);
});
app.MapGet(knowledgeFiles + "/jobs/{jobId:guid}", (Guid jobId) =>
    jobs.TryGetValue(jobId, out var job) ? Results.Ok(job) : Fail(404, "Job not found."));
app.MapDelete(knowledgeFiles + "/{fileId:long}", (HttpRequest r, long fileId, int chatbotId, string? sourceModule) =>
    Remove(r, chatbotId, f => f.Id == fileId && (sourceModule is null || f.SourceModule == sourceModule)));
app.MapDelete(knowledgeFiles, (HttpRequest r, [FromBody] DeleteKnowledgeFileRequest body) =>
    Remove(r, body.ChatbotId, f => f.ExternalDocumentId == body.ExternalDocumentId
        && (string.IsNullOrWhiteSpace(body.SourceModule) || f.SourceModule == body.SourceModule)));
app.MapGet(knowledgeFiles + "/chatbot", (HttpRequest r) =>
    chatbots.FirstOrDefault(b => b.UnitId == Unit(r) && b.IsActive) is { } bot ? Results.Ok(bot) : Fail(404, "The unit has no active chatbot."));
app.MapGet(knowledgeFiles + "/chatbots", (HttpRequest r, bool? activeOnly) =>
    chatbots.Where(b => b.UnitId == Unit(r) && (activeOnly != true || b.IsActive)));
app.MapGet(knowledgeFiles + "/chatbot/{chatbotId:int}", (HttpRequest r, int chatbotId) => Bot(r, chatbotId) is { } bot ? Results.Ok(bot) : NoBot());

const string chat = "/api/integration/chat";
app.MapPost(chat + "/sessions", (HttpRequest r, ChatSessionInitRequest body) =>
{
    if (Bot(r, body.ChatbotId) is null) return NoBot();
    var session = new ChatSessionInitResponse { ConversationId = Guid.NewGuid().ToString("N"), ChatbotId = body.ChatbotId };
    conversations.Add((session, new List<ChatMessage>()));
    return Results.Ok(session);
});
app.MapPost(chat + "/messages", (HttpRequest r, ChatSendMessageRequest body) =>
{
    if (Conversation(r, body.ChatbotId, body.ConversationId) is not { } messages) return Fail(404, "Conversation not found.");
    var botFiles = files.Where(f => f.File.ChatbotId == body.ChatbotId).ToList();
    var asked = Words(body.Message);
    var reply = botFiles.SelectMany(f => f.Text.Split('\n')).Select(l => l.Trim()).FirstOrDefault(l => Words(l).Overlaps(asked))
        ?? $"None of the chatbot's {botFiles.Count} files answer that.";
    messages.Add(new ChatMessage { Role = "user", Content = body.Message, CreatedAt = DateTimeOffset.UtcNow });
    messages.Add(new ChatMessage { Role = "assistant", Content = reply, CreatedAt = DateTimeOffset.UtcNow });
    return Results.Ok(new ChatSendMessageResponse { ConversationId = body.ConversationId, Reply = reply });
});
app.MapGet(chat + "/conversations", (HttpRequest r, int chatbotId, int take, string? q) =>
    Bot(r, chatbotId) is null ? NoBot() : Results.Ok(new ChatConversationHistoryResponse
    {
        Conversations = conversations.AsEnumerable().Reverse()
            .Where(x => x.Session.ChatbotId == chatbotId && (q is null || x.Messages.Any(m => m.Content.Contains(q, StringComparison.OrdinalIgnoreCase))))
            .Select(x => new ChatConversationSummary
            {
                ConversationId = x.Session.ConversationId,
                Title = x.Messages.FirstOrDefault(m => m.Role == "user")?.Content ?? string.Empty,
                MessageCount = x.Messages.Count,
                LastMessageAt = x.Messages.LastOrDefault()?.CreatedAt ?? default,
            })
            .OrderByDescending(s => s.LastMessageAt).Take(take).ToList(),
    }));
app.MapGet(chat + "/conversations/{conversationId}/messages", (HttpRequest r, string conversationId, int chatbotId, int take) =>
    Conversation(r, chatbotId, conversationId) is { } messages
        ? Results.Ok(new ChatConversationMessagesResponse { ConversationId = conversationId, Messages = messages.TakeLast(take).ToList() })
        : Fail(404, "Conversation not found."));

app.Run();

int Unit(HttpRequest r) => int.TryParse(r.Headers["UnitId"], out var unit) ? unit : 0;
UnitChatbotResponse? Bot(HttpRequest r, int chatbotId) => chatbots.FirstOrDefault(b => b.ChatbotId == chatbotId && b.UnitId == Unit(r));
IResult Fail(int status, string message) => Results.Json(new { message }, statusCode: status);
IResult NoBot() => Fail(404, "Chatbot not found for the unit.");
string SyncStatus(string text) => string.IsNullOrWhiteSpace(text) ? "Failed" : "Synced";
HashSet<string> Words(string text) => Regex.Matches(text.ToLowerInvariant(), @"\p{L}{3,}").Select(m => m.Value).ToHashSet();

KnowledgeFileResponse Store(int chatbotId, string fileName, string text, string? sourceModule, string? externalDocumentId)
{
    var file = new KnowledgeFileResponse
    {
        Id = ++lastFileId, ChatbotId = chatbotId, FileName = fileName,
        SourceModule = sourceModule, ExternalDocumentId = externalDocumentId, Status = SyncStatus(text),
    };
    files.Add((file, text));
    return file;
}

(KnowledgeFileResponse File, string Text)? FileOf(HttpRequest r, long fileId, int? chatbotId)
{
    var found = files.Find(f => f.File.Id == fileId && (chatbotId is null || f.File.ChatbotId == chatbotId));
    return found.File is not null && Bot(r, found.File.ChatbotId) is not null ? found : null;
}

IResult Remove(HttpRequest r, int chatbotId, Func<KnowledgeFileResponse, bool> match) =>
    Bot(r, chatbotId) is not null && files.RemoveAll(f => f.File.ChatbotId == chatbotId && match(f.File)) > 0
        ? Results.NoContent()
        : Fail(404, "No matching file.");

List<ChatMessage>? Conversation(HttpRequest r, int chatbotId, string conversationId) => Bot(r, chatbotId) is null ? null
    : conversations.Find(x => x.Session.ConversationId == conversationId && x.Session.ChatbotId == chatbotId).Messages;
