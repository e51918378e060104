// Stand-in for the CRM's SQL Server, which is not on this machine: it listens on 127.0.0.1 at the
// port given on its command line and speaks just the TDS that System.Data.SqlClient sends for the
// synchronisation (PRELOGIN without encryption, LOGIN7, RPC). It accepts the Windows sign-in that
// LOGIN7 carries without checking it, and serves three stored procedures from a data folder:
// lsp_adgetgroups (the group elements of groups.xml) and lsp_adgetattributes (the attribute
// elements of attributes.xml), returned as FOR XML returns them, and lsp_adsynchronize, which
// merges the batch's users into users.xml by objectSid and sets @@haschanged to 1 when a user was
// added or differed from what was stored. Any other procedure gives SQL Server's error.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace SqlServerStub
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: SqlServerStub.exe PORT DATAFOLDER");
                return 2;
            }
            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("Listening on 127.0.0.1," + ((IPEndPoint)listener.LocalEndpoint).Port);
            Serve(listener, args[1]);
            return 0;
        }

        /// <summary>
        /// Serves each connection on a thread of its own until the listener is stopped.
        /// </summary>
        public static void Serve(TcpListener listener, string folder)
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => new Session(client, folder).Run()) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
            }
        }
    }

    internal class Session
    {
        private const int PacketSize = 4096;
        private static readonly object Gate = new object();
        private readonly TcpClient _client;
        private readonly Stream _stream;
        private readonly string _folder;

        public Session(TcpClient client, string folder)
        {
            _client = client;
            _stream = client.GetStream();
            _folder = folder;
        }

        public void Run()
        {
            try
            {
                byte type;
                byte[] message;
                while ((message = ReadMessage(out type)) != null)
                {
                    switch (type)
                    {
                        case 0x12:
                            Send(PreLoginResponse());
                            break;
                        case 0x10:
                            Send(LoginResponse(message));
                            break;
                        case 0x03:
                            Send(Rpc(message));
                            break;
                        default:
                            // An attention (cancel) message also gets this error, whereas SQL
                            // Server answers it with a DONE token that carries the attention flag.
                            Send(Error(0, "The stand-in does not serve TDS messages of type " + type + ".", 0xFD));
                            break;
                    }
                }
            }
            catch (IOException)
            {
            }
            finally
            {
                _client.Close();
            }
        }

        /// <summary>
        /// Reads the packets of one message; null when the client has closed the connection.
        /// </summary>
        private byte[] ReadMessage(out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            do
            {
                if (!ReadFully(header))
                {
                    return null;
                }
                type = header[0];
                byte[] payload = new byte[(header[2] << 8 | header[3]) - 8];
                if (!ReadFully(payload))
                {
                    return null;
                }
                message.Write(payload, 0, payload.Length);
            }
            while ((header[1] & 0x01) == 0);
            return message.ToArray();
        }

        private bool ReadFully(byte[] buffer)
        {
            for (int read = 0, n; read < buffer.Length; read += n)
            {
                if ((n = _stream.Read(buffer, read, buffer.Length - read)) == 0)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Sends a tabular result in packets of at most the negotiated packet size.
        /// </summary>
        private void Send(byte[] payload)
        {
            int offset = 0;
            byte id = 1;
            do
            {
                int length = Math.Min(PacketSize - 8, payload.Length - offset);
                bool last = offset + length == payload.Length;
                byte[] packet = new byte[length + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)(packet.Length >> 8);
                packet[3] = (byte)packet.Length;
                // The SPID bytes of the header stay zero, whereas SQL Server puts the session's
                // process id there.
                packet[6] = id++;
                Array.Copy(payload, offset, packet, 8, length);
                _stream.Write(packet, 0, packet.Length);
                offset += length;
            }
            while (offset < payload.Length);
        }

        private static byte[] PreLoginResponse()
        {
            // VERSION, ENCRYPTION (not supported), INSTOPT, THREADID and MARS, then the terminator.
            byte[][] options = { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[4], new byte[] { 0 } };
            MemoryStream head = new MemoryStream(), data = new MemoryStream();
            int offset = options.Length * 5 + 1;
            for (int i = 0; i < options.Length; i++)
            {
                head.Write(new byte[] { (byte)i, (byte)(offset >> 8), (byte)offset, 0, (byte)options[i].Length }, 0, 5);
                data.Write(options[i], 0, options[i].Length);
                offset += options[i].Length;
            }
            head.WriteByte(0xFF);
            data.WriteTo(head);
            return head.ToArray();
        }

        private static byte[] LoginResponse(byte[] login)
        {
            // Any database named in LOGIN7 becomes the current one, whereas SQL Server fails the
            // login when that database does not exist.
            string database = Encoding.Unicode.GetString(login, BitConverter.ToUInt16(login, 68), BitConverter.ToUInt16(login, 70) * 2);
            Tokens tokens = new Tokens();
            tokens.EnvChange(1, BVarChar(database), BVarChar("master"));
            tokens.EnvChange(7, new byte[] { 5, 0x09, 0x04, 0xD0, 0x00, 0x34 }, new byte[] { 0 });
            // The packet size is always announced as 4096 and Send always cuts packets at that
            // size, whatever LOGIN7 asked for, whereas SQL Server grants the size the client
            // requests.
            tokens.EnvChange(4, BVarChar(PacketSize.ToString()), BVarChar("4096"));
            byte[] name = BVarChar("Microsoft SQL Server");
            tokens.Byte(0xAD).UInt16(10 + name.Length).Byte(1).Bytes(0x74, 0x00, 0x00, 0x04).Bytes(name).Bytes(15, 0, 0x07, 0xD0);
            return tokens.Done(0xFD, 0, 0, 0).ToArray();
        }

        private byte[] Rpc(byte[] message)
        {
            Reader reader = new Reader(message, BitConverter.ToInt32(message, 0));
            string procedure = reader.Unicode(reader.UInt16());
            reader.UInt16();
            Dictionary<string, object> parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            while (!reader.AtEnd)
            {
                string name = reader.Unicode(reader.Byte());
                reader.Byte();
                parameters[name] = reader.Value();
            }

            lock (Gate)
            {
                switch (procedure.ToLower())
                {
                    case "lsp_adgetgroups":
                        return XmlResult(Load("groups.xml").Elements("group"));
                    case "lsp_adgetattributes":
                        return XmlResult(Load("attributes.xml").Elements("attribute"));
                    case "lsp_adsynchronize":
                        return Synchronize((string)parameters["@@xml"]);
                    default:
                        return Error(2812, "Could not find stored procedure '" + procedure + "'.", 0xFE);
                }
            }
        }

        private XElement Load(string file)
        {
            string path = Path.Combine(_folder, file);
            return File.Exists(path) ? XElement.Load(path) : new XElement("users");
        }

        /// <summary>
        /// One nvarchar column of FOR XML text, over as many rows as it takes.
        /// </summary>
        private static byte[] XmlResult(IEnumerable<XElement> elements)
        {
            string xml = string.Concat(elements.Select(e => e.ToString(SaveOptions.DisableFormatting)));
            Tokens tokens = new Tokens();
            tokens.Byte(0x81).UInt16(1).Bytes(0, 0, 0, 0).UInt16(1).Byte(0xE7).UInt16(8000).Bytes(0x09, 0x04, 0xD0, 0x00, 0x34)
                .Bytes(BVarChar("XML_F52E2B61-18A1-11d1-B105-00805F49916B"));
            int rows = 0;
            // The text is split into rows of 4000 characters, whereas SQL Server splits FOR XML
            // output into rows of 2033 characters. For example, 9000 characters give three rows
            // here: 4000, 4000 and 1000.
            for (int i = 0; i < xml.Length; i += 4000, rows++)
            {
                byte[] chunk = Encoding.Unicode.GetBytes(xml.Substring(i, Math.Min(4000, xml.Length - i)));
                tokens.Byte(0xD1).UInt16(chunk.Length).Bytes(chunk);
            }
            tokens.Done(0xFF, 0x11, 0xC1, rows);
            tokens.Byte(0x79).Bytes(0, 0, 0, 0);
            return tokens.Done(0xFE, 0, 0, 0).ToArray();
        }

        private byte[] Synchronize(string xml)
        {
            XElement stored = Load("users.xml");
            int changed = 0;
            foreach (XElement user in XElement.Parse(xml).Elements("user"))
            {
                XElement old = stored.Elements("user").FirstOrDefault(u => (string)u.Attribute("objectSid") == (string)user.Attribute("objectSid"));
                if (old == null || !XNode.DeepEquals(old, user))
                {
                    old?.Remove();
                    stored.Add(user);
                    changed = 1;
                }
            }
            stored.Save(Path.Combine(_folder, "users.xml"));

            Tokens tokens = new Tokens();
            tokens.Byte(0x79).Bytes(0, 0, 0, 0);
            tokens.Byte(0xAC).UInt16(0).Bytes(BVarChar("@@haschanged")).Byte(1).Bytes(0, 0, 0, 0).UInt16(1).Bytes(0x26, 4, 4).Bytes(BitConverter.GetBytes(changed));
            return tokens.Done(0xFE, 0, 0, 0).ToArray();
        }

        private static byte[] Error(int number, string text, byte done)
        {
            byte[] message = Encoding.Unicode.GetBytes(text);
            byte[] server = BVarChar("127.0.0.1");
            Tokens tokens = new Tokens();
            tokens.Byte(0xAA).UInt16(4 + 1 + 1 + 2 + message.Length + server.Length + 1 + 4).Bytes(BitConverter.GetBytes(number)).Byte(1).Byte(16)
                .UInt16(text.Length).Bytes(message).Bytes(server).Byte(0).Bytes(0, 0, 0, 0);
            return tokens.Done(done, 0x02, 0, 0).ToArray();
        }

        private static byte[] BVarChar(string text)
        {
            return new[] { (byte)text.Length }.Concat(Encoding.Unicode.GetBytes(text)).ToArray();
        }
    }

    /// <summary>
    /// Writes the tokens of a tabular result, little-endian.
    /// </summary>
    internal class Tokens : MemoryStream
    {
        public Tokens Byte(int value)
        {
            WriteByte((byte)value);
            return this;
        }

        public Tokens UInt16(int value)
        {
            return Bytes((byte)value, (byte)(value >> 8));
        }

        public Tokens Bytes(params byte[] bytes)
        {
            Write(bytes, 0, bytes.Length);
            return this;
        }

        public void EnvChange(int type, byte[] newValue, byte[] oldValue)
        {
            Byte(0xE3).UInt16(1 + newValue.Length + oldValue.Length).Byte(type).Bytes(newValue).Bytes(oldValue);
        }

        public Tokens Done(int token, int status, int command, long rows)
        {
            return Byte(token).UInt16(status).UInt16(command).Bytes(BitConverter.GetBytes(rows));
        }
    }

    /// <summary>
    /// Reads an RPC request: names, and the values of the types that SqlClient sends for these
    /// procedures (int, nvarchar, xml).
    /// </summary>
    internal class Reader
    {
        private readonly byte[] _data;
        private int _position;

        public Reader(byte[] data, int position)
        {
            _data = data;
            _position = position;
        }

        public bool AtEnd
        {
            get { return _position >= _data.Length; }
        }

        public byte Byte()
        {
            return _data[_position++];
        }

        public int UInt16()
        {
            _position += 2;
            return BitConverter.ToUInt16(_data, _position - 2);
        }

        public string Unicode(int characters)
        {
            _position += characters * 2;
            return Encoding.Unicode.GetString(_data, _position - characters * 2, characters * 2);
        }

        public object Value()
        {
            byte type = Byte();
            switch (type)
            {
                case 0x26:
                    Byte();
                    int length = Byte();
                    _position += length;
                    return length == 0 ? null : (object)BitConverter.ToInt32(_data, _position - length);
                case 0xF1:
                    Byte(); // no XML schema
                    return Plp();
                // Only the two types above are read, whereas SQL Server accepts parameters of
                // every TDS type.
                default:
                    throw new NotSupportedException("The stand-in does not read parameters of TDS type " + type + ".");
            }
        }

        /// <summary>
        /// A partially length-prefixed value: chunks until one of length 0; UTF-16, with or without
        /// its byte order mark.
        /// </summary>
        private string Plp()
        {
            ulong total = BitConverter.ToUInt64(_data, _position);
            _position += 8;
            if (total == ulong.MaxValue)
            {
                return null;
            }
            MemoryStream value = new MemoryStream();
            for (int chunk; (chunk = BitConverter.ToInt32(_data, _position)) != 0; _position += chunk)
            {
                _position += 4;
                value.Write(_data, _position, chunk);
            }
            _position += 4;
            byte[] text = value.ToArray();
            int start = text.Length >= 2 && text[0] == 0xFF && text[1] == 0xFE ? 2 : 0;
            return Encoding.Unicode.GetString(text, start, text.Length - start);
        }
    }
}
