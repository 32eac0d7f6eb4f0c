using MiriMex.Chatbot.Contracts;

namespace MiriMex.Chatbot.Client;

/// <summary>
/// Client for the ChatBot chat integration API.
/// </summary>
public interface IChatbotChatClient
{
    /// <summary>
    /// Starts a chat session for the user in the given unit; the header and token rules follow the
    /// knowledge client.
    /// </summary>
    Task<ChatSessionInitResponse> InitSessionAsync(
        string userBearerToken,
        int unitId,
        ChatSessionInitRequest request,
        CancellationToken cancellationToken = default);

    Task<ChatSendMessageResponse> SendMessageAsync(
        string userBearerToken,
        int unitId,
        ChatSendMessageRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>Recent conversation summaries for a chatbot (optional keyword filter).</summary>
    Task<ChatConversationHistoryResponse> ListConversationsAsync(
        string userBearerToken,
        int unitId,
        int chatbotId,
        int take = 10,
        string? q = null,
        CancellationToken cancellationToken = default);

    /// <summary>Latest messages in a conversation.</summary>
    Task<ChatConversationMessagesResponse> GetConversationMessagesAsync(
        string userBearerToken,
        int unitId,
        int chatbotId,
        string conversationId,
        int take = 10,
        CancellationToken cancellationToken = default);
}
