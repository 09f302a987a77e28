/*
 * Contract that McpServer calls for each tool. Listing defaults to 10 messages and searching to
 * 50, and results use the DTOs declared alongside OutlookService.
 */
using System.Collections.Generic;

namespace TELDETRA.Outlook.MCP.Services
{
    public interface IOutlookService
    {
        bool IsOutlookRunning();
        List<EmailSummaryDto> GetEmails(int count = 10);
        List<EmailSummaryDto> SearchEmails(string? senderFilter, string? subjectFilter, int count = 50);
        EmailDetailDto ReadEmail(string entryId);
        List<string> DownloadAttachments(string entryId, string targetFolder);
    }
}
