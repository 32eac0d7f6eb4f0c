/*
 * One message of a conversation, with its role, text and creation time.
 */
namespace MiriMex.Chatbot.Contracts;

public class ChatMessage
{
    /// <summary>"user" or "assistant".</summary>
    public string Role { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
    public DateTimeOffset CreatedAt { get; set; }
}
