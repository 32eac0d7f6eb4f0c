/*
 * Messages of one conversation, as GetConversationMessagesAsync returns them.
 */
namespace MiriMex.Chatbot.Contracts;

public class ChatConversationMessagesResponse
{
    public string ConversationId { get; set; } = string.Empty;
    public List<ChatMessage> Messages { get; set; } = new();
}
