/*
 * A chatbot of a unit, as the resolve, list and get-by-id calls return it.
 */
namespace MiriMex.Chatbot.Contracts;

public class UnitChatbotResponse
{
    public int ChatbotId { get; set; }
    public int UnitId { get; set; }
    public string Name { get; set; } = string.Empty;
    public bool IsActive { get; set; }
}
