/*
 * Optional UploadAsync settings: MimeType sets the file part's Content-Type, and the others become
 * form fields.
 */
namespace MiriMex.Chatbot.Contracts;

public class UploadKnowledgeFileOptions
{
    public string? MimeType { get; set; }
    public string? SourceModule { get; set; }
    public string? ExternalDocumentId { get; set; }
}
