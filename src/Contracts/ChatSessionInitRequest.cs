/*
 * Body of InitSessionAsync, naming only the chatbot to open a conversation with.
 */
namespace MiriMex.Chatbot.Contracts;

public class ChatSessionInitRequest
{
    public int ChatbotId { get; set; }
}
