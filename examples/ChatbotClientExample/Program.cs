// Uploads a text file to a unit's chatbot, then asks the chatbot a question about it.
using Microsoft.Extensions.Options;
using MiriMex.Chatbot.Client;
using MiriMex.Chatbot.Contracts;

if (args.Length != 4)
{
    Console.Error.WriteLine("Usage: ChatbotClientExample <server-url> <unit-id> <text-file> <question>");
    return 1;
}
// int.Parse throws FormatException on a non-numeric unit id; the other three arguments are used as
// given.
var (unitId, path, question) = (int.Parse(args[1]), args[2], args[3]);
const string token = "example-user-token";

// ChatbotChatClient's constructor writes BaseAddress onto this shared HttpClient, so both clients
// are built before the first request.
var http = new HttpClient();
var options = Options.Create(new ChatbotClientOptions { ChatbotApiUrl = args[0] });
var knowledge = new ChatbotKnowledgeClient(http, options);
var chat = new ChatbotChatClient(http, options);

// Throws HttpRequestException when the unit has no chatbot, as the knowledge tests show for a 404.
var chatbot = await knowledge.ResolveChatbotForUnitAsync(token, unitId);
Console.WriteLine($"Chatbot {chatbot.ChatbotId}: {chatbot.Name}");
await knowledge.UploadAsync(token, unitId, chatbot.ChatbotId, File.OpenRead(path), Path.GetFileName(path),
    new UploadKnowledgeFileOptions { MimeType = "text/plain" });
foreach (var file in await knowledge.ListAsync(token, unitId, chatbot.ChatbotId))
    Console.WriteLine($"File {file.Id} {file.FileName}: {file.Status}");

// The session's ConversationId ties the following message to this new conversation.
var session = await chat.InitSessionAsync(token, unitId, new ChatSessionInitRequest { ChatbotId = chatbot.ChatbotId });
var answer = await chat.SendMessageAsync(token, unitId, new ChatSendMessageRequest
{
    ChatbotId = chatbot.ChatbotId, ConversationId = session.ConversationId, Message = question,
});
Console.WriteLine($"Reply: {answer.Reply}");
return 0;
