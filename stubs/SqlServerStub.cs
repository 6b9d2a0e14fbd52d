// Stand-in for SQL Server, which can't be had here: a TCP listener on 127.0.0.1 speaking enough TDS 7.4
// for System.Data.SqlClient (PRELOGIN without encryption, LOGIN7, RPC) that runs the two procedures of
// src/CaptchaToken.sql, with the same rules, over an in-memory table. It accepts any login.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace EVLALIN.Common.Captcha
{
    /// <summary>
    /// SQL Server stand-in holding the CaptchaToken table in memory
    /// </summary>
    public class SqlServerStub
    {
        private class StoredToken
        {
            public DateTime MaxExpiration;
            public DateTime SessionExpiration;
            public TimeSpan SessionSpan;
        }

        private class Parameter
        {
            public string Name;
            public bool Output;
            public byte[] TypeInfo;
        }

        private static readonly DateTime BaseDate = new DateTime(1900, 1, 1);
        private readonly TcpListener listener;
        /// <summary>
        /// Tokens last only as long as this object, whereas SQL Server keeps the table's rows
        /// across a restart.
        /// </summary>
        private readonly Dictionary<string, StoredToken> tokens = new Dictionary<string, StoredToken>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Serves TDS on 127.0.0.1:port
        /// </summary>
        /// <param name="port">port to listen on</param>
        public SqlServerStub(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        /// <summary>
        /// Starts accepting connections, each served on its own thread until it closes
        /// </summary>
        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        private void Serve(TcpClient client)
        {
            try
            {
                using (client)
                {
                    NetworkStream stream = client.GetStream();
                    while (true)
                    {
                        byte type;
                        byte[] message = ReadMessage(stream, out type);
                        var reply = new BinaryWriter(new MemoryStream());
                        if (type == 0x12)
                        {
                            // PRELOGIN: ENCRYPTION = NOT_SUP, MARS = off
                            reply.Write(new byte[] { 0x01, 0, 11, 0, 1, 0x04, 0, 12, 0, 1, 0xFF, 0x02, 0x00 });
                        }
                        else if (type == 0x10)
                        {
                            // LOGIN7: collation SQL_Latin1_General_CP1_CI_AS (code page 1252), LOGINACK for TDS 7.4, DONE
                            reply.Write(new byte[] { 0xE3, 8, 0, 7, 5, 0x09, 0x04, 0xD0, 0x00, 0x34, 0 });
                            byte[] name = Encoding.Unicode.GetBytes("SqlServerStub");
                            reply.Write((byte)0xAD);
                            reply.Write((ushort)(10 + name.Length));
                            // The login acknowledgement gives this stub's name and a fixed program
                            // version, where SQL Server reports its own name and version.
                            reply.Write(new byte[] { 1, 0x74, 0, 0, 4, (byte)(name.Length / 2) });
                            reply.Write(name);
                            reply.Write(new byte[] { 15, 0, 0, 0 });
                            WriteDone(reply, 0xFD, 0);
                        }
                        else if (type == 0x03)
                        {
                            RunProcedure(message, reply);
                        }
                        else
                        {
                            // A SQL batch, an attention signal or any other request gets this
                            // error, where SQL Server would run the batch or cancel the running
                            // request.
                            WriteError(reply, 0, "Only stored procedure calls are served.");
                        }
                        WriteMessage(stream, ((MemoryStream)reply.BaseStream).ToArray());
                    }
                }
            }
            catch (Exception)
            {
                // the client closed the connection, or sent what this stand-in can't read
            }
        }

        private static byte[] ReadMessage(Stream stream, out byte type)
        {
            var message = new MemoryStream();
            byte[] header = new byte[8];
            do
            {
                stream.ReadExactly(header);
                byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
                stream.ReadExactly(body);
                message.Write(body);
            }
            while ((header[1] & 0x01) == 0);
            type = header[0];
            return message.ToArray();
        }

        private static void WriteMessage(Stream stream, byte[] body)
        {
            int length = body.Length + 8;
            // Each reply goes out as one packet whatever its length, where SQL Server splits
            // replies at the packet size agreed at login.
            stream.Write(new byte[] { 0x04, 0x01, (byte)(length >> 8), (byte)length, 0, 0, 1, 0 });
            stream.Write(body);
        }

        private static void WriteDone(BinaryWriter reply, byte token, ushort status)
        {
            reply.Write(token);
            reply.Write(status);
            reply.Write((ushort)0);
            reply.Write(0L);
        }

        private static void WriteError(BinaryWriter reply, int number, string text)
        {
            byte[] message = Encoding.Unicode.GetBytes(text);
            reply.Write((byte)0xAA);
            reply.Write((ushort)(4 + 1 + 1 + 2 + message.Length + 1 + 1 + 4));
            reply.Write(number);
            reply.Write((byte)1);
            reply.Write((byte)16);
            reply.Write((ushort)(message.Length / 2));
            reply.Write(message);
            reply.Write((byte)0);
            reply.Write((byte)0);
            reply.Write(1);
            WriteDone(reply, 0xFE, 0x0002);
        }

        private void RunProcedure(byte[] m, BinaryWriter reply)
        {
            int p = BitConverter.ToInt32(m, 0);
            int nameLength = BitConverter.ToUInt16(m, p) * 2;
            string procedure = Encoding.Unicode.GetString(m, p + 2, nameLength);
            p += 2 + nameLength + 2;
            var parameters = new List<Parameter>();
            var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            while (p < m.Length)
            {
                var parameter = new Parameter { Name = Encoding.Unicode.GetString(m, p + 1, m[p] * 2) };
                values[parameter.Name] = null;
                p += 1 + m[p] * 2;
                parameter.Output = (m[p++] & 0x01) != 0;
                byte type = m[p];
                int typeLength = type == 0xA7 ? 8 : 2;
                parameter.TypeInfo = m[p..(p + typeLength)];
                p += typeLength;
                if (type == 0xA7)
                {
                    int length = BitConverter.ToUInt16(m, p);
                    p += 2;
                    if (length != 0xFFFF)
                    {
                        values[parameter.Name] = Encoding.Latin1.GetString(m, p, length);
                        p += length;
                    }
                }
                else if (type == 0x6F || type == 0x68)
                {
                    int length = m[p++];
                    if (length == 8)
                    {
                        values[parameter.Name] = BaseDate.AddDays(BitConverter.ToInt32(m, p)).AddTicks(BitConverter.ToUInt32(m, p + 4) * 100000L / 3);
                    }
                    else if (length == 1)
                    {
                        values[parameter.Name] = m[p] != 0;
                    }
                    p += length;
                }
                else
                {
                    // Only varchar, nullable datetime and nullable bit parameters are read; any
                    // other type ends the connection through the catch in Serve, where SQL Server
                    // would accept it.
                    throw new NotSupportedException("parameter type " + type);
                }
                parameters.Add(parameter);
            }

            string name = procedure.StartsWith("dbo.", StringComparison.OrdinalIgnoreCase) ? procedure.Substring(4) : procedure;
            if (name.Equals("InsertCaptchaToken", StringComparison.OrdinalIgnoreCase))
            {
                InsertCaptchaToken(values);
            }
            else if (name.Equals("ValidateCaptchaToken", StringComparison.OrdinalIgnoreCase))
            {
                ValidateCaptchaToken(values);
            }
            else
            {
                WriteError(reply, 2812, string.Format("Could not find stored procedure '{0}'.", procedure));
                return;
            }

            // Output values follow the procedure directly, with no RETURNSTATUS token, which SQL
            // Server sends after each procedure call with its return code.
            for (int ordinal = 0; ordinal < parameters.Count; ordinal++)
            {
                Parameter parameter = parameters[ordinal];
                if (parameter.Output)
                {
                    byte[] name16 = Encoding.Unicode.GetBytes(parameter.Name);
                    object value = values[parameter.Name];
                    reply.Write((byte)0xAC);
                    reply.Write((ushort)ordinal);
                    reply.Write((byte)(name16.Length / 2));
                    reply.Write(name16);
                    reply.Write((byte)0x01);
                    reply.Write(0);
                    reply.Write((ushort)0x0001);
                    reply.Write(parameter.TypeInfo);
                    if (parameter.TypeInfo[0] == 0xA7)
                    {
                        byte[] text = value == null ? null : Encoding.Latin1.GetBytes((string)value);
                        reply.Write((ushort)(text == null ? 0xFFFF : text.Length));
                        reply.Write(text ?? new byte[0]);
                    }
                    else if (value is bool)
                    {
                        reply.Write((byte)1);
                        reply.Write((bool)value);
                    }
                    else
                    {
                        reply.Write((byte)0);
                    }
                }
            }
            WriteDone(reply, 0xFE, 0);
        }

        private void InsertCaptchaToken(Dictionary<string, object> values)
        {
            string token = (string)values["@token"];
            values["@SP_MSG_TXT"] = null;
            lock (tokens)
            {
                if (tokens.ContainsKey(token))
                {
                    values["@SP_MSG_TXT"] = "Token already registered.";
                    return;
                }
                DateTime sessionExpiration = (DateTime)values["@sessionExpiration"];
                tokens[token] = new StoredToken
                {
                    MaxExpiration = (DateTime)values["@maxExpiration"],
                    SessionExpiration = sessionExpiration,
                    SessionSpan = sessionExpiration - DateTime.UtcNow
                };
            }
        }

        private void ValidateCaptchaToken(Dictionary<string, object> values)
        {
            string token = (string)values["@token"];
            DateTime now = DateTime.UtcNow;
            values["@isValid"] = false;
            values["@SP_MSG_TXT"] = null;
            lock (tokens)
            {
                StoredToken stored;
                if (token != null && tokens.TryGetValue(token, out stored) && stored.MaxExpiration > now && stored.SessionExpiration > now)
                {
                    DateTime renewed = now + stored.SessionSpan;
                    stored.SessionExpiration = renewed < stored.MaxExpiration ? renewed : stored.MaxExpiration;
                    values["@isValid"] = true;
                }
            }
        }
    }
}
