/*
 * Response holding a chatbot's conversations, one summary per conversation.
 */
namespace MiriMex.Chatbot.Contracts;

public class ChatConversationHistoryResponse
{
    public List<ChatConversationSummary> Conversations { get; set; } = new();
}
