// Stand-in for Outlook's object model (Microsoft.Office.Interop.Outlook: a host program's COM interop,
// not on NuGet, and Mono has no COM): the called members only, over a local folder of mail. The
// folder CENSUS_MAIL_FOLDER (this installation's setting) holds a folder per store, named as its
// account's address, with a folder per mail folder (INBOX) that holds the mails as .eml files, read
// with MimeKit. A mail's EntryID is its file's path in the store; its last modification, the file's.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using MimeKit;

namespace Microsoft.Office.Interop.Outlook
{
    public enum OlBodyFormat
    {
        olFormatUnspecified = 0,
        olFormatPlain = 1,
        olFormatHTML = 2,
        olFormatRichText = 3
    }

    public class Application
    {
        public NameSpace GetNamespace(string type)
        {
            // The type argument is ignored here, whereas Outlook accepts only "MAPI".
            return new NameSpace(Environment.GetEnvironmentVariable("CENSUS_MAIL_FOLDER") ?? "");
        }
    }

    public class NameSpace
    {
        private readonly string _root;

        internal NameSpace(string root)
        {
            _root = root;
        }

        /// <summary>The local folder is always there.</summary>
        public bool Offline
        {
            get { return false; }
        }

        /// <summary>The stores, by their address.</summary>
        public Folders Folders
        {
            get { return new Folders(_root, null, ""); }
        }

        /// <summary>The stores need no logon.</summary>
        public void Logon(object profile, object password, object showDialog, object newSession)
        {
        }

        public object GetItemFromID(string entryID, object storeID)
        {
            string store = Path.Combine(_root, (string)storeID);
            if (!File.Exists(Path.Combine(store, entryID)))
            {
                throw new COMException("The message could not be found: " + entryID);
            }
            return new MailItem(store, entryID);
        }
    }

    public class Folders
    {
        private readonly string _root;
        private readonly string _store;
        private readonly string _path;

        internal Folders(string root, string store, string path)
        {
            _root = root;
            _store = store;
            _path = path;
        }

        /// <summary>A folder by its name; Outlook throws for a name it does not know.</summary>
        public MAPIFolder this[object index]
        {
            get
            {
                string name = (string)index;
                string store = _store ?? name;
                string path = _store == null ? "" : Path.Combine(_path, name);
                if (!Directory.Exists(Path.Combine(_root, store, path)))
                {
                    throw new COMException("The attempted operation failed. An object could not be found: " + name);
                }
                return new MAPIFolder(_root, store, path, name);
            }
        }
    }

    public class MAPIFolder
    {
        private readonly string _root;
        private readonly string _path;

        internal MAPIFolder(string root, string store, string path, string name)
        {
            _root = root;
            StoreID = store;
            _path = path;
            Name = name;
        }

        public string Name { get; private set; }
        public string StoreID { get; private set; }
        /// <summary>
        /// Here ShowItemCount is a read-only bool that is always false. In Outlook it is a settable
        /// OlShowItemCount value.
        /// </summary>
        public bool ShowItemCount { get; }

        public string FolderPath
        {
            get { return "\\\\" + Path.Combine(StoreID, _path).Replace('/', '\\').TrimEnd('\\'); }
        }

        public Folders Folders
        {
            get { return new Folders(_root, StoreID, _path); }
        }

        /// <summary>The folder's mails, by their file names.</summary>
        public Items Items
        {
            get
            {
                string store = Path.Combine(_root, StoreID);
                var items = new Items();
                foreach (string file in Directory.GetFiles(Path.Combine(store, _path), "*.eml").OrderBy(f => f, StringComparer.Ordinal))
                {
                    items.Add(new MailItem(store, Path.Combine(_path, Path.GetFileName(file))));
                }
                return items;
            }
        }
    }

    public class Items : IEnumerable
    {
        // "[Property] operator 'date'", the conditions Restrict is given here.
        private static readonly Regex DateCondition = new Regex(@"^\s*\[(\w+)\]\s*(>=|<=|<>|>|<|=)\s*'([^']*)'\s*$");
        private readonly List<object> _items = new List<object>();

        public int Count
        {
            get { return _items.Count; }
        }

        public object Add(object item)
        {
            _items.Add(item);
            return item;
        }

        /// <summary>
        /// The items whose date property compares as the condition says, to the minute as Outlook
        /// compares dates; a condition it cannot read throws.
        /// </summary>
        public Items Restrict(string filter)
        {
            Match condition = DateCondition.Match(filter);
            DateTime value;
            // Only one comparison of a DateTime property with a quoted date is understood.
            // Outlook's AND/OR combinations, conditions on string properties and DASL queries all
            // throw here.
            if (!condition.Success || typeof(MailItem).GetProperty(condition.Groups[1].Value)?.PropertyType != typeof(DateTime)
                || !DateTime.TryParse(condition.Groups[3].Value, CultureInfo.InvariantCulture, DateTimeStyles.None, out value))
            {
                throw new COMException("Cannot parse condition. Error at \"" + filter + "\".");
            }
            var restricted = new Items();
            foreach (MailItem item in _items)
            {
                var date = (DateTime)typeof(MailItem).GetProperty(condition.Groups[1].Value).GetValue(item);
                int order = new DateTime(date.Ticks - date.Ticks % TimeSpan.TicksPerMinute).CompareTo(value);
                switch (condition.Groups[2].Value)
                {
                    case ">": if (order > 0) restricted.Add(item); break;
                    case ">=": if (order >= 0) restricted.Add(item); break;
                    case "<": if (order < 0) restricted.Add(item); break;
                    case "<=": if (order <= 0) restricted.Add(item); break;
                    case "=": if (order == 0) restricted.Add(item); break;
                    default: if (order != 0) restricted.Add(item); break;
                }
            }
            return restricted;
        }

        public IEnumerator GetEnumerator()
        {
            return _items.GetEnumerator();
        }
    }

    /// <summary>A mail: an .eml file of a store's folder.</summary>
    public class MailItem
    {
        private readonly string _file;
        private MimeMessage _message;

        internal MailItem(string store, string entryID)
        {
            _file = Path.Combine(store, entryID);
            EntryID = entryID.Replace('\\', '/');
        }

        private MimeMessage Message
        {
            get { return _message ?? (_message = MimeMessage.Load(_file)); }
        }

        public string EntryID { get; private set; }

        public string Subject
        {
            get { return Message.Subject ?? ""; }
        }

        public string Body
        {
            // A mail that has only an HTML body gives an empty Body here, where Outlook gives the
            // plain text of that HTML body.
            get { return Message.TextBody ?? ""; }
        }

        public string HTMLBody
        {
            get { return Message.HtmlBody ?? ""; }
        }

        public OlBodyFormat BodyFormat
        {
            get { return Message.HtmlBody != null ? OlBodyFormat.olFormatHTML : OlBodyFormat.olFormatPlain; }
        }

        /// <summary>The display names of the copies' recipients, as Outlook lists them.</summary>
        public string CC
        {
            get { return DisplayList(Message.Cc); }
        }

        public string BCC
        {
            get { return DisplayList(Message.Bcc); }
        }

        public AddressEntry Sender
        {
            get { return new AddressEntry(Message.From.Mailboxes.FirstOrDefault()?.Address ?? ""); }
        }

        /// <summary>To, Cc and Bcc.</summary>
        public Recipients Recipients
        {
            // These Recipients can only be enumerated. Outlook's Count and Item members are absent
            // here.
            get { return new Recipients(Message.To.Mailboxes.Concat(Message.Cc.Mailboxes).Concat(Message.Bcc.Mailboxes).Select(m => new Recipient(m.Address))); }
        }

        /// <summary>Its Date, the time it came in; the item was made then.</summary>
        public DateTime ReceivedTime
        {
            get { return Message.Date.LocalDateTime; }
        }

        public DateTime CreationTime
        {
            get { return ReceivedTime; }
        }

        public DateTime LastModificationTime
        {
            get { return File.GetLastWriteTime(_file); }
        }

        public Attachments Attachments
        {
            get { return new Attachments(Message.Attachments.Select(a => new Attachment(a))); }
        }

        private static string DisplayList(InternetAddressList addresses)
        {
            return string.Join("; ", addresses.Mailboxes.Select(m => string.IsNullOrEmpty(m.Name) ? m.Address : m.Name));
        }
    }

    public class AddressEntry
    {
        internal AddressEntry(string address)
        {
            Address = address;
        }

        public string Address { get; private set; }
    }

    public class Recipient
    {
        internal Recipient(string address)
        {
            Address = address;
        }

        public string Address { get; private set; }
    }

    public class Recipients : IEnumerable
    {
        private readonly List<Recipient> _recipients;

        internal Recipients(IEnumerable<Recipient> recipients)
        {
            _recipients = recipients.ToList();
        }

        public IEnumerator GetEnumerator()
        {
            return _recipients.GetEnumerator();
        }
    }

    public class Attachments : IEnumerable
    {
        private readonly List<Attachment> _attachments;

        internal Attachments(IEnumerable<Attachment> attachments)
        {
            _attachments = attachments.ToList();
        }

        public int Count
        {
            get { return _attachments.Count; }
        }

        public IEnumerator GetEnumerator()
        {
            return _attachments.GetEnumerator();
        }
    }

    public class Attachment
    {
        private readonly MimeEntity _entity;

        internal Attachment(MimeEntity entity)
        {
            _entity = entity;
        }

        public string FileName
        {
            get { return _entity.ContentDisposition?.FileName ?? _entity.ContentType.Name ?? ""; }
        }

        public string DisplayName
        {
            get { return FileName.Length > 0 ? FileName : "Untitled attachment"; }
        }

        /// <summary>Writes its content (a mail attached: the mail) to the file.</summary>
        public void SaveAsFile(string path)
        {
            using (FileStream file = File.Create(path))
            {
                if (_entity is MimePart part)
                {
                    part.Content.DecodeTo(file);
                }
                else
                {
                    ((MessagePart)_entity).Message.WriteTo(file);
                }
            }
        }
    }
}
