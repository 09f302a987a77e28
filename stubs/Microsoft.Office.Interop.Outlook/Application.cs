// Stand-in for Outlook and its interop assembly, for machines without Windows, COM or Outlook.
// Outlook's mail is the folder named by OUTLOOK_STANDIN_MAILBOX, laid out as <store name>/Inbox/*.eml;
// without that folder Outlook is not running.
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Outlook
{
    public enum OlDefaultFolders
    {
        olFolderInbox = 6
    }

    public class Application
    {
        private readonly string _mailbox;

        public Application()
        {
            var mailbox = Environment.GetEnvironmentVariable("OUTLOOK_STANDIN_MAILBOX");
            if (string.IsNullOrEmpty(mailbox) || !Directory.Exists(mailbox))
            {
                // MK_E_UNAVAILABLE, as COM answers when Outlook is not running
                throw new COMException("Operation unavailable", unchecked((int)0x800401E3));
            }
            _mailbox = mailbox;
        }

        /// <summary>
        /// The type argument is ignored here; Outlook accepts only "MAPI".
        /// </summary>
        public NameSpace GetNamespace(string type)
        {
            return new NameSpace(_mailbox);
        }
    }

    public class NameSpace
    {
        public NameSpace(string mailbox)
        {
            Stores = new Stores(mailbox);
        }

        public Stores Stores { get; }

        public MAPIFolder GetDefaultFolder(OlDefaultFolders folderType)
        {
            // The default store here is the first store folder in ordinal name order, not the
            // profile's default store as in Outlook.
            return Stores.First().GetDefaultFolder(folderType);
        }

        public object GetItemFromID(string entryId)
        {
            foreach (var store in Stores)
            {
                foreach (MailItem mail in store.GetDefaultFolder(OlDefaultFolders.olFolderInbox).Items)
                {
                    if (mail.EntryID == entryId)
                    {
                        return mail;
                    }
                }
            }
            // MAPI_E_NOT_FOUND
            throw new COMException($"The item with EntryID '{entryId}' could not be found.", unchecked((int)0x8004010F));
        }
    }

    public class Stores : ReadOnlyCollection<Store>
    {
        public Stores(string mailbox)
            : base(Directory.GetDirectories(mailbox)
                .OrderBy(path => Path.GetFileName(path), StringComparer.Ordinal)
                .Select(path => new Store(path))
                .ToList())
        {
        }
    }

    public class Store
    {
        private readonly string _path;

        public Store(string path)
        {
            _path = path;
        }

        public string DisplayName => Path.GetFileName(_path);

        public MAPIFolder GetDefaultFolder(OlDefaultFolders folderType)
        {
            // Any folder type gives the Inbox here, unlike Outlook, which returns the requested
            // default folder.
            return new MAPIFolder(Path.Combine(_path, "Inbox"));
        }
    }

    public class MAPIFolder
    {
        private readonly string _path;

        public MAPIFolder(string path)
        {
            _path = path;
        }

        public Items Items => new Items(Directory.GetFiles(_path, "*.eml")
            .OrderBy(file => file, StringComparer.Ordinal)
            .Select(file => new MailItem(file)));
    }
}
