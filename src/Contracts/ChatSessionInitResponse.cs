/*
 * Answer to InitSessionAsync; its ConversationId is passed on to SendMessageAsync.
 */
namespace MiriMex.Chatbot.Contracts;

public class ChatSessionInitResponse
{
    public string ConversationId { get; set; } = string.Empty;
    public int ChatbotId { get; set; }
}
