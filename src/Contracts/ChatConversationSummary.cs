/*
 * One conversation in a history list: its id, Title, message count and the time of its last
 * message.
 */
namespace MiriMex.Chatbot.Contracts;

public class ChatConversationSummary
{
    public string ConversationId { get; set; } = string.Empty;

    /// <summary>The conversation's first user message.</summary>
    public string Title { get; set; } = string.Empty;
    public int MessageCount { get; set; }
    public DateTimeOffset LastMessageAt { get; set; }
}
