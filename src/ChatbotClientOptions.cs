namespace MiriMex.Chatbot.Client;

public class ChatbotClientOptions
{
    /// <summary>
    /// Base URL of the ChatBot API; when blank, the HttpClient's own BaseAddress is used.
    /// </summary>
    public string? ChatbotApiUrl { get; set; }
}
