/*
 * Reads mail from a running Outlook instance through COM interop and maps it into plain DTOs for
 * JSON serialization. Each public method first attaches to the active Outlook process through
 * GetOutlookApp without starting it, then works through the MAPI namespace. GetEmails scans the
 * default Inbox, SearchEmails filters every store's Inbox with DASL restrictions and merges the
 * results, and ReadEmail and DownloadAttachments look a message up by its EntryID. No state is
 * kept between calls; each method fetches the application object again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace TELDETRA.Outlook.MCP.Services
{
    using Outlook = Microsoft.Office.Interop.Outlook;

    /// <summary>
    /// Account is set only by SearchEmails, so GetEmails and ReadEmail leave it as the empty
    /// string.
    /// </summary>
    public class EmailSummaryDto
    {
        public string EntryId { get; set; } = string.Empty;
        public string Subject { get; set; } = string.Empty;
        public string Sender { get; set; } = string.Empty;
        public string Account { get; set; } = string.Empty;
        public DateTime ReceivedTime { get; set; }
    }

    /// <summary>
    /// Body holds the MailItem's plain-text Body. AttachmentNames lists file names only, in the
    /// order Attachments enumerates them.
    /// </summary>
    public class EmailDetailDto : EmailSummaryDto
    {
        public string Body { get; set; } = string.Empty;
        public List<string> AttachmentNames { get; set; } = new List<string>();
    }

    public class OutlookService : IOutlookService
    {
        /// <summary>
        /// PreserveSig = false makes the marshaller turn a failing HRESULT into a COMException,
        /// which GetOutlookApp filters by error code.
        /// </summary>
        [DllImport("oleaut32.dll", PreserveSig = false)]
        private static extern void GetActiveObject(ref Guid rclsid, IntPtr pvReserved,
            [MarshalAs(UnmanagedType.IUnknown)] out object ppunk);

        /// <summary>
        /// On Windows, resolves the ProgID to its registered CLSID and asks the running object
        /// table for an instance that is already running, without launching one. A ProgID missing
        /// from the registry makes GetTypeFromProgID return null, which raises a plain Exception.
        /// </summary>
        private static object GetActiveObjectInterop(string progId)
        {
            if (!OperatingSystem.IsWindows()) return new Outlook.Application();
            Type? type = Type.GetTypeFromProgID(progId);
            if (type == null) throw new Exception($"PROGID {progId} not found.");
            Guid clsid = type.GUID;
            GetActiveObject(ref clsid, IntPtr.Zero, out object app);
            return app;
        }

        /// <summary>
        /// Every caller in this class passes allowStart false. In that case a missing Outlook
        /// becomes an InvalidOperationException, whose message the tool layer returns to the
        /// client. Other COM errors are not caught and propagate unchanged.
        /// </summary>
        private Outlook.Application GetOutlookApp(bool allowStart = false)
        {
            try
            {
                return (Outlook.Application)GetActiveObjectInterop("Outlook.Application");
            }
            catch (COMException ex) when (ex.ErrorCode == unchecked((int)0x800401E3))
            {
                // MK_E_UNAVAILABLE: Outlook is not running in any process
                if (allowStart)
                {
                    object? appObj = Activator.CreateInstance(Type.GetTypeFromProgID("Outlook.Application") ?? throw new Exception("Outlook is not installed."));
                    if (appObj == null) throw new Exception("Failed to create Outlook instance.");
                    return (Outlook.Application)appObj;
                }
                else
                {
                    throw new InvalidOperationException("Outlook is not currently running. Please open Outlook first.", ex);
                }
            }
        }

        /// <summary>
        /// Any exception counts as not running, including an unregistered ProgID.
        /// </summary>
        public bool IsOutlookRunning()
        {
            try
            {
                // Attempt to find active Outlook COM object without starting it
                GetActiveObjectInterop("Outlook.Application");
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Search the Inbox of every store in the MAPI namespace.
        /// Uses DASL filter queries for reliable server-side filtering.
        /// </summary>
        public List<EmailSummaryDto> SearchEmails(string? senderFilter, string? subjectFilter, int count = 50)
        {
            var app = GetOutlookApp(allowStart: false);
            var mapi = app.GetNamespace("MAPI");
            var results = new List<EmailSummaryDto>();

            foreach (Outlook.Store store in mapi.Stores)
            {
                try
                {
                    var folder = store.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderInbox);
                    string storeName = store.DisplayName ?? "Unknown";

                    var filters = new List<string>();

                    if (!string.IsNullOrEmpty(senderFilter))
                    {
                        // Doubling single quotes escapes them inside the DASL string literal, so
                        // O'Brien becomes O''Brien.
                        string safeSender = senderFilter.Replace("'", "''");
                        // A message matches when the text appears in either the sender's display
                        // name or the sender's address.
                        filters.Add($"@SQL=\"urn:schemas:httpmail:sendername\" LIKE '%{safeSender}%' OR \"urn:schemas:httpmail:fromemail\" LIKE '%{safeSender}%'");
                    }
                    if (!string.IsNullOrEmpty(subjectFilter))
                    {
                        string safeSubject = subjectFilter.Replace("'", "''");
                        filters.Add($"@SQL=\"urn:schemas:httpmail:subject\" LIKE '%{safeSubject}%'");
                    }

                    // Each Restrict narrows the previous result, so with both filters an item must
                    // match both sender and subject; with neither, the whole Inbox is scanned.
                    Outlook.Items resultItems = folder.Items;
                    foreach (var f in filters)
                        resultItems = resultItems.Restrict(f);

                    // Sorting newest first before the capped loop means the items that get scanned
                    // are the most recent matches.
                    resultItems.Sort("[ReceivedTime]", true);
                    int scanned = 0;
                    foreach (var item in resultItems)
                    {
                        if (item is Outlook.MailItem mail)
                        {
                            results.Add(new EmailSummaryDto
                            {
                                EntryId = mail.EntryID,
                                Subject = mail.Subject ?? string.Empty,
                                Sender = mail.SenderName ?? mail.SenderEmailAddress ?? string.Empty,
                                Account = storeName,
                                ReceivedTime = mail.ReceivedTime
                            });
                        }
                        // Every item counts, mail or not, and the check runs after the increment,
                        // so at most count*3+1 items are read per store; with count 50 that is
                        // 151.
                        scanned++;
                        if (scanned > count * 3) break;
                    }
                }
                catch { /* skip stores whose Inbox cannot be searched */ }
            }

            // Each store can contribute up to count*3+1 entries, so the merged list is sorted
            // again across stores and cut to count. With two stores and count 5, up to 32 entries
            // compete for 5 slots.
            return results.OrderByDescending(e => e.ReceivedTime).Take(count).ToList();
        }

        public List<EmailSummaryDto> GetEmails(int count = 10)
        {
            var app = GetOutlookApp(allowStart: false);
            var mapi = app.GetNamespace("MAPI");
            // 6 corresponds to olFolderInbox
            var inbox = mapi.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderInbox);
            var items = inbox.Items;

            // Sort by ReceivedTime descending
            items.Sort("[ReceivedTime]", true);

            var results = new List<EmailSummaryDto>();
            // Starting at 1 and incrementing after each item makes the cap end the loop after
            // count*3 items: with count 10 the break comes on the 30th item, when processed
            // becomes 31. The loop also ends once count mail items are collected, so non-mail
            // items only use up scan budget.
            int processed = 1;
            foreach (var item in items)
            {
                if (item is Outlook.MailItem mail)
                {
                    results.Add(new EmailSummaryDto
                    {
                        EntryId = mail.EntryID,
                        Subject = mail.Subject ?? string.Empty,
                        Sender = mail.SenderName ?? mail.SenderEmailAddress ?? string.Empty,
                        ReceivedTime = mail.ReceivedTime
                    });
                    if (results.Count >= count) break;
                }
                processed++;
                if (processed > (count * 3)) break; 
            }

            return results;
        }

        public EmailDetailDto ReadEmail(string entryId)
        {
            var app = GetOutlookApp(allowStart: false);
            var mapi = app.GetNamespace("MAPI");
            // An EntryID that Outlook cannot resolve makes GetItemFromID throw, and
            // HandleToolCallAsync reports that as an isError result.
            var item = mapi.GetItemFromID(entryId);

            if (item is Outlook.MailItem mail)
            {
                var detail = new EmailDetailDto
                {
                    EntryId = mail.EntryID,
                    Subject = mail.Subject ?? string.Empty,
                    Sender = mail.SenderName ?? mail.SenderEmailAddress ?? string.Empty,
                    ReceivedTime = mail.ReceivedTime,
                    Body = mail.Body ?? string.Empty
                };

                if (mail.Attachments != null)
                {
                    foreach (Outlook.Attachment att in mail.Attachments)
                    {
                        detail.AttachmentNames.Add(att.FileName);
                    }
                }
                return detail;
            }
            // Reached when the ID resolves to an item that is not a MailItem.
            throw new Exception("Item found is not an email.");
        }

        public List<string> DownloadAttachments(string entryId, string targetFolder)
        {
            var app = GetOutlookApp(allowStart: false);
            var mapi = app.GetNamespace("MAPI");
            object? item = mapi.GetItemFromID(entryId);
            var savedPaths = new List<string>();

            // A non-mail item or a mail without attachments returns an empty list, and
            // targetFolder is not created.
            if (item is Outlook.MailItem mail && mail.Attachments != null && mail.Attachments.Count > 0)
            {
                if (!Directory.Exists(targetFolder))
                {
                    // CreateDirectory also creates any missing parent folders of the absolute
                    // path.
                    Directory.CreateDirectory(targetFolder);
                }

                foreach (Outlook.Attachment att in mail.Attachments)
                {
                    // Splitting on invalid file-name characters and rejoining with "_" replaces
                    // each such character, so "a:b?.pdf" becomes "a_b_.pdf". Path separators are
                    // among those characters, so the name cannot add subfolders under
                    // targetFolder.
                    string safeName = string.Join("_", att.FileName.Split(Path.GetInvalidFileNameChars()));
                    string savePath = Path.Combine(targetFolder, safeName);
                    att.SaveAsFile(savePath);
                    savedPaths.Add(savePath);
                }
            }
            return savedPaths;
        }
    }
}
