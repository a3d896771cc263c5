// Part of the System.DirectoryServices.AccountManagement stand-in (see AccountManagement.cs).
// Active Directory takes a simple bind by account name; slapd takes only a DN, and refuses any
// other name as "invalid DN syntax" before its password policy sees the bind. The DirectoryEntry
// objects that Principal.GetUnderlyingObject hands out reach the server through this relay, on a
// port of 127.0.0.1 of its own: it passes every LDAP message on as it is, except that a bind
// request naming a plain account gets that account's DN (uid=NAME in the domain) in its place.
// So a bind by user name with a wrong password, as ManageActiveDirectory.LockUser makes, is a
// failed bind of the account that ppolicy counts and locks the account for.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace System.DirectoryServices.AccountManagement
{
    internal class NameBindRelay
    {
        private static readonly Dictionary<string, NameBindRelay> Relays = new Dictionary<string, NameBindRelay>();

        private readonly PrincipalContext _context;
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);

        private NameBindRelay(PrincipalContext context)
        {
            _context = context;
            _listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        /// <summary>The relay's address, as a DirectoryEntry path begins.</summary>
        internal string Url => "LDAP://127.0.0.1:" + ((IPEndPoint)_listener.LocalEndpoint).Port;

        /// <summary>The relay to the context's server, started on first use.</summary>
        internal static NameBindRelay For(PrincipalContext context)
        {
            lock (Relays)
            {
                var server = context.Host + ":" + context.Port;
                if (!Relays.TryGetValue(server, out var relay))
                {
                    Relays[server] = relay = new NameBindRelay(context);
                }
                return relay;
            }
        }

        private void Accept()
        {
            while (true)
            {
                var client = _listener.AcceptTcpClient();
                try
                {
                    var server = new TcpClient(_context.Host, _context.Port);
                    Start(() => server.GetStream().CopyTo(client.GetStream()), client, server);
                    Start(() => ForwardRequests(client.GetStream(), server.GetStream()), client, server);
                }
                catch (Exception)
                {
                    client.Close();
                }
            }
        }

        private static void Start(Action pump, TcpClient client, TcpClient server)
        {
            new Thread(() =>
            {
                try
                {
                    pump();
                }
                catch (Exception)
                {
                    // Either side closed, or the account could not be looked up: this connection ends.
                }
                finally
                {
                    client.Close();
                    server.Close();
                }
            }) { IsBackground = true }.Start();
        }

        private void ForwardRequests(Stream from, Stream to)
        {
            byte[] message;
            while ((message = ReadElement(from)) != null)
            {
                message = RenameBind(message);
                to.Write(message, 0, message.Length);
            }
        }

        /// <summary>
        /// LDAPMessage ::= SEQUENCE { messageID, protocolOp, controls OPTIONAL }; a BindRequest is
        /// [APPLICATION 0] SEQUENCE { version, name OCTET STRING, authentication }.
        /// </summary>
        private byte[] RenameBind(byte[] message)
        {
            var parts = Children(message);
            if (parts.Count < 2 || parts[1][0] != 0x60)
            {
                return message;
            }
            var bind = Children(parts[1]);
            var name = Encoding.UTF8.GetString(Content(bind[1]));
            if (name.Length == 0 || name.Contains("="))
            {
                return message;
            }
            var dn = _context.Run(null, null, c => _context.FindDn(c, "(uid=" + PrincipalContext.Escape(name) + ")"));
            if (dn == null)
            {
                return message;
            }
            bind[1] = Element(0x04, Encoding.UTF8.GetBytes(dn));
            parts[1] = Element(0x60, bind.SelectMany(b => b).ToArray());
            return Element(0x30, parts.SelectMany(p => p).ToArray());
        }

        /// <summary>One BER element (tag, length, content) from the stream; null at its end.</summary>
        private static byte[] ReadElement(Stream stream)
        {
            var tag = stream.ReadByte();
            if (tag < 0)
            {
                return null;
            }
            var head = new List<byte> { (byte)tag, ReadByte(stream) };
            var length = (int)head[1];
            if (length >= 0x80)
            {
                length = 0;
                for (var i = 0; i < (head[1] & 0x7f); i++)
                {
                    head.Add(ReadByte(stream));
                    length = length << 8 | head[head.Count - 1];
                }
            }
            var element = new byte[head.Count + length];
            head.CopyTo(element);
            for (int at = head.Count, read; at < element.Length; at += read)
            {
                read = stream.Read(element, at, element.Length - at);
                if (read == 0)
                {
                    throw new EndOfStreamException();
                }
            }
            return element;
        }

        private static byte ReadByte(Stream stream)
        {
            var value = stream.ReadByte();
            if (value < 0)
            {
                throw new EndOfStreamException();
            }
            return (byte)value;
        }

        private static byte[] Content(byte[] element)
        {
            var headLength = element[1] < 0x80 ? 2 : 2 + (element[1] & 0x7f);
            return element.Skip(headLength).ToArray();
        }

        private static List<byte[]> Children(byte[] element)
        {
            var children = new List<byte[]>();
            var content = new MemoryStream(Content(element));
            byte[] child;
            while ((child = ReadElement(content)) != null)
            {
                children.Add(child);
            }
            return children;
        }

        private static byte[] Element(byte tag, byte[] content)
        {
            var length = BitConverter.GetBytes(content.Length).Reverse().SkipWhile(b => b == 0).ToArray();
            var head = content.Length < 0x80 ? new[] { tag, (byte)content.Length }
                : new[] { tag, (byte)(0x80 | length.Length) }.Concat(length).ToArray();
            return head.Concat(content).ToArray();
        }
    }
}
