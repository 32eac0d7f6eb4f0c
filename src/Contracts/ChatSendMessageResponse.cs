/*
 * Answer to SendMessageAsync: the conversation id and the chatbot's reply text.
 */
namespace MiriMex.Chatbot.Contracts;

public class ChatSendMessageResponse
{
    public string ConversationId { get; set; } = string.Empty;
    public string Reply { get; set; } = string.Empty;
}
