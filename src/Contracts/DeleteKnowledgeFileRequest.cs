/*
 * Body of DeleteByExternalRefAsync, sent as JSON; a null SourceModule is written as null.
 */
namespace MiriMex.Chatbot.Contracts;

public class DeleteKnowledgeFileRequest
{
    public int UnitId { get; set; }
    public int ChatbotId { get; set; }
    public string ExternalDocumentId { get; set; } = string.Empty;
    public string? SourceModule { get; set; }
}
