/*
 * Body of SendMessageAsync: the chatbot, the conversation from InitSessionAsync and the text.
 */
namespace MiriMex.Chatbot.Contracts;

public class ChatSendMessageRequest
{
    public int ChatbotId { get; set; }
    public string ConversationId { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
}
