/*
 * One knowledge file as the upload, list, status and retry-sync calls return it; Status is text,
 * such as Synced.
 */
namespace MiriMex.Chatbot.Contracts;

public class KnowledgeFileResponse
{
    public long Id { get; set; }
    public int ChatbotId { get; set; }
    public string FileName { get; set; } = string.Empty;
    public string? SourceModule { get; set; }
    public string? ExternalDocumentId { get; set; }
    public string Status { get; set; } = string.Empty;
}
