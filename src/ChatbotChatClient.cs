/*
 * Sends the chat calls of the ChatBot integration API as JSON over an HttpClient: opening a
 * session, sending a message, listing conversations and reading one conversation's messages. Each
 * public method only builds a relative URL, with unitId in its query, and hands it to SendAsync.
 * SendAsync borrows CreateRequest, JsonOptions, EnsureSuccessAsync and EnsureTrailingSlash from
 * ChatbotKnowledgeClient through the static import. A conversation starts with InitSessionAsync,
 * whose ConversationId SendMessageAsync and GetConversationMessagesAsync then take.
 */
using System.Net.Http.Json;
using MiriMex.Chatbot.Contracts;
using static MiriMex.Chatbot.Client.ChatbotKnowledgeClient;

namespace MiriMex.Chatbot.Client;

/// <summary>
/// Calls ChatBot <c>/api/integration/chat</c> with the same token, UnitId header and failure rules as
/// <see cref="ChatbotKnowledgeClient"/>.
/// </summary>
public class ChatbotChatClient : IChatbotChatClient
{
    private readonly HttpClient _httpClient;

    /// <summary>
    /// The constructor writes BaseAddress onto the HttpClient it is given. A client shared with
    /// other code must therefore not have sent a request yet, because HttpClient throws
    /// InvalidOperationException when BaseAddress changes after one.
    /// </summary>
    public ChatbotChatClient(HttpClient httpClient, Microsoft.Extensions.Options.IOptions<ChatbotClientOptions> options)
    {
        _httpClient = httpClient;
        var url = options.Value.ChatbotApiUrl;
        if (!string.IsNullOrWhiteSpace(url))
            _httpClient.BaseAddress = new Uri(EnsureTrailingSlash(url));
    }

    public Task<ChatSessionInitResponse> InitSessionAsync(
        string userBearerToken,
        int unitId,
        ChatSessionInitRequest request,
        CancellationToken cancellationToken = default)
        => SendAsync<ChatSessionInitResponse>(HttpMethod.Post, $"api/integration/chat/sessions?unitId={unitId}", userBearerToken, unitId, request, "chat session", cancellationToken);

    public Task<ChatSendMessageResponse> SendMessageAsync(
        string userBearerToken,
        int unitId,
        ChatSendMessageRequest request,
        CancellationToken cancellationToken = default)
        => SendAsync<ChatSendMessageResponse>(HttpMethod.Post, $"api/integration/chat/messages?unitId={unitId}", userBearerToken, unitId, request, "chat message", cancellationToken);

    public Task<ChatConversationHistoryResponse> ListConversationsAsync(
        string userBearerToken,
        int unitId,
        int chatbotId,
        int take = 10,
        string? q = null,
        CancellationToken cancellationToken = default)
    {
        // Like sourceModule in DeleteByFileIdAsync: a blank q adds no parameter.
        var query = string.IsNullOrWhiteSpace(q) ? string.Empty : "&q=" + Uri.EscapeDataString(q.Trim());
        return SendAsync<ChatConversationHistoryResponse>(
            HttpMethod.Get,
            $"api/integration/chat/conversations?unitId={unitId}&chatbotId={chatbotId}&take={take}{query}",
            userBearerToken, unitId, null, "conversation history", cancellationToken);
    }

    /// <summary>
    /// The id is escaped as one path segment, so a/b c becomes a%2Fb%20c rather than adding a
    /// segment. A null id makes Uri.EscapeDataString throw ArgumentNullException.
    /// </summary>
    public Task<ChatConversationMessagesResponse> GetConversationMessagesAsync(
        string userBearerToken,
        int unitId,
        int chatbotId,
        string conversationId,
        int take = 10,
        CancellationToken cancellationToken = default)
        => SendAsync<ChatConversationMessagesResponse>(
            HttpMethod.Get,
            $"api/integration/chat/conversations/{Uri.EscapeDataString(conversationId)}/messages?unitId={unitId}&chatbotId={chatbotId}&take={take}",
            userBearerToken, unitId, null, "conversation messages", cancellationToken);

    /// <summary>
    /// A null body, as for the GETs, leaves the request without content. EnsureSuccessAsync checks
    /// the status before the body is read as T. A JSON null answer reads as null and becomes
    /// InvalidOperationException naming apiName.
    /// </summary>
    private async Task<T> SendAsync<T>(
        HttpMethod method, string relativeUrl, string userBearerToken, int unitId, object? body, string apiName, CancellationToken cancellationToken)
    {
        using var request = CreateRequest(method, relativeUrl, userBearerToken, unitId);
        if (body is not null)
            request.Content = JsonContent.Create(body, options: JsonOptions);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<T>(JsonOptions, cancellationToken)
               ?? throw new InvalidOperationException($"Empty response from ChatBot {apiName} API.");
    }
}
