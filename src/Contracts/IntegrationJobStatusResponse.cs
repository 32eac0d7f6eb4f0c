/*
 * Batch upload job as UploadBatchAsync and GetJobStatusAsync return it, with its files.
 */
namespace MiriMex.Chatbot.Contracts;

public class IntegrationJobStatusResponse
{
    public Guid JobId { get; set; }
    public string Status { get; set; } = string.Empty;
    public List<KnowledgeFileResponse> Files { get; set; } = new();
}
