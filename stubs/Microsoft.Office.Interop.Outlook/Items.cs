// Stand-in for Outlook and its interop assembly: the items of an Inbox, each one .eml file read with MimeKit.
// Restrict evaluates DASL filters of the form @SQL="property" LIKE 'pattern' [OR ...].
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using MimeKit;

namespace Microsoft.Office.Interop.Outlook
{
    public class Items : IEnumerable
    {
        private const string Condition = @"""(?<property>[^""]+)""\s+LIKE\s+'(?<pattern>(?:[^']|'')*)'";
        private static readonly Regex Filter = new Regex($@"^@SQL=\s*{Condition}(?:\s+OR\s+{Condition})*\s*$", RegexOptions.IgnoreCase);

        private List<MailItem> _items;

        public Items(IEnumerable<MailItem> items)
        {
            _items = items.ToList();
        }

        /// <summary>
        /// Accepts only quoted-property LIKE terms joined by OR, over the three properties
        /// GetDaslValue knows; Outlook's DASL also takes AND, = and other operators.
        /// </summary>
        public Items Restrict(string filter)
        {
            var match = Filter.Match(filter);
            if (!match.Success)
            {
                throw new COMException($"Cannot parse condition: {filter}");
            }
            var conditions = match.Groups["property"].Captures.Zip(match.Groups["pattern"].Captures,
                (property, pattern) => (Property: property.Value, Pattern: Like(pattern.Value.Replace("''", "'")))).ToList();
            return new Items(_items.Where(mail => conditions.Any(c => c.Pattern.IsMatch(mail.GetDaslValue(c.Property) ?? string.Empty))));
        }

        public void Sort(string property, object descending)
        {
            var info = typeof(MailItem).GetProperty(property.Trim('[', ']'))
                ?? throw new COMException($"The property \"{property}\" is unknown.");
            _items = descending is true
                ? _items.OrderByDescending(mail => info.GetValue(mail)).ToList()
                : _items.OrderBy(mail => info.GetValue(mail)).ToList();
        }

        public IEnumerator GetEnumerator() => _items.GetEnumerator();

        private static Regex Like(string pattern)
        {
            return new Regex("^" + string.Join(".*", pattern.Split('%').Select(Regex.Escape)) + "$",
                RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }
    }

    public class MailItem
    {
        private readonly string _path;
        private MimeMessage? _message;

        public MailItem(string path)
        {
            _path = path;
            // EntryID here is a hash of the file's full path, so it is the same on every run;
            // Outlook's comes from the store.
            EntryID = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(path))));
        }

        private MimeMessage Message => _message ??= MimeMessage.Load(_path);

        private MailboxAddress? From => Message.From.Mailboxes.FirstOrDefault();

        public string EntryID { get; }

        public string? Subject => Message.Subject;

        public string? SenderName => string.IsNullOrEmpty(From?.Name) ? null : From.Name;

        public string? SenderEmailAddress => From?.Address;

        /// <summary>
        /// Taken from the Date header, which is the sender's time, whereas Outlook's ReceivedTime
        /// is when the item arrived.
        /// </summary>
        public DateTime ReceivedTime => Message.Date.LocalDateTime;

        public string? Body => Message.TextBody;

        public Attachments Attachments => new Attachments(Message.Attachments);

        internal string? GetDaslValue(string property)
        {
            return property.ToLowerInvariant() switch
            {
                "urn:schemas:httpmail:sendername" => SenderName,
                "urn:schemas:httpmail:fromemail" => SenderEmailAddress,
                "urn:schemas:httpmail:subject" => Subject,
                _ => throw new COMException($"The property \"{property}\" is unknown.")
            };
        }
    }

    public class Attachments : ReadOnlyCollection<Attachment>
    {
        public Attachments(IEnumerable<MimeEntity> entities)
            : base(entities.Select(entity => new Attachment(entity)).ToList())
        {
        }
    }

    public class Attachment
    {
        private readonly MimeEntity _entity;

        public Attachment(MimeEntity entity)
        {
            _entity = entity;
        }

        public string FileName => _entity.ContentDisposition?.FileName ?? _entity.ContentType.Name ?? "attachment";

        public void SaveAsFile(string path)
        {
            using var stream = File.Create(path);
            if (_entity is MimePart part)
            {
                part.Content?.DecodeTo(stream);
            }
            else if (_entity is MessagePart message)
            {
                message.Message?.WriteTo(stream);
            }
        }
    }
}
