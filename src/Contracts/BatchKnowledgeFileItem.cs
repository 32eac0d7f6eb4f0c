namespace MiriMex.Chatbot.Contracts;

public class BatchKnowledgeFileItem
{
    public string FileName { get; set; } = string.Empty;

    /// <summary>The file bytes; base64 in JSON.</summary>
    public byte[] Content { get; set; } = [];
    public string? ExternalDocumentId { get; set; }
}
