/*
 * Batch upload body: a unit, a chatbot, and one SourceModule shared by all Files.
 */
namespace MiriMex.Chatbot.Contracts;

public class BatchUploadKnowledgeFilesRequest
{
    public int UnitId { get; set; }
    public int ChatbotId { get; set; }
    public string? SourceModule { get; set; }
    public List<BatchKnowledgeFileItem> Files { get; set; } = new();
}
