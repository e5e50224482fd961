// Stand-in for Microsoft SQL Server, which can't be had here. A TCP server on 127.0.0.1 (port from
// the command line, 1433 by default) speaking just enough TDS 7.4 for Mono's SqlClient. It holds
// PATIENTS in memory and does what src/myMvcDataLayer/Patients.sql's procedures
// and DataLayer's "DELETE FROM PATIENTS" do; anything else is answered with an error.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

class SqlServer
{
    static readonly string[] Columns = { "PATIENT_NUMBER", "PATIENT_ID", "FIRST_NAME", "LAST_NAME", "ADDRESS_LINE1",
        "ADDRESS_LINE2", "CITY", "STATE", "ZIP_CODE", "DATE_OF_BIRTH" };
    static readonly Type[] ColumnTypes = { typeof(long), typeof(string), typeof(string), typeof(string), typeof(string),
        typeof(string), typeof(string), typeof(string), typeof(string), typeof(DateTime) };
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };  // SQL_Latin1_General_CP1_CI_AS
    static readonly Encoding Latin1 = Encoding.GetEncoding(28591);
    static readonly DateTime Epoch = new DateTime(1900, 1, 1);
    static readonly List<object[]> patients = new List<object[]>();
    static long lastIdentity;

    static void Main(string[] args)
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, args.Length > 0 ? int.Parse(args[0]) : 1433);
        listener.Start();
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            new Thread(() => Serve(client)) { IsBackground = true }.Start();
        }
    }

    static void Serve(TcpClient client)
    {
        List<object[]> snapshot = null;  // PATIENTS as it was when this connection's transaction began
        using (NetworkStream stream = client.GetStream())
        {
            try
            {
                int type;
                byte[] message;
                while ((message = ReadMessage(stream, out type)) != null)
                {
                    BinaryReader r = new BinaryReader(new MemoryStream(message), Encoding.Unicode);
                    BinaryWriter w = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
                    lock (patients)
                    {
                        try
                        {
                            if (type == 0x12) PreLogin(w);
                            else if (type == 0x10) Login(w);
                            else if (type == 0x0E) Transaction(r, w, ref snapshot);
                            else if (type == 0x01) Batch(r, w);
                            else if (type == 0x03) Procedure(r, w);
                            else throw new NotSupportedException("Message type " + type + " is not supported.");
                        }
                        catch (Exception e)
                        {
                            w.BaseStream.SetLength(0);
                            Error(w, e.Message);
                        }
                    }
                    Send(stream, ((MemoryStream)w.BaseStream).ToArray());
                }
            }
            catch (IOException) { }
        }
    }

    // A message is one or more packets, each with an 8-byte header; status bit 0x01 marks the last.
    static byte[] ReadMessage(Stream stream, out int type)
    {
        MemoryStream message = new MemoryStream();
        byte[] header = new byte[8];
        type = 0;
        do
        {
            if (!ReadFully(stream, header)) return null;
            type = header[0];
            byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
            if (!ReadFully(stream, body)) return null;
            message.Write(body, 0, body.Length);
        } while ((header[1] & 0x01) == 0);
        return message.ToArray();
    }

    static bool ReadFully(Stream stream, byte[] buffer)
    {
        for (int read = 0, n; read < buffer.Length; read += n)
            if ((n = stream.Read(buffer, read, buffer.Length - read)) == 0) return false;
        return true;
    }

    static void Send(Stream stream, byte[] message)
    {
        const int chunk = 4088;
        byte packetId = 1;
        for (int offset = 0; ; offset += chunk)
        {
            int length = Math.Min(chunk, message.Length - offset);
            bool last = offset + length >= message.Length;
            stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packetId++, 0 }, 0, 8);
            stream.Write(message, offset, length);
            if (last) break;
        }
    }

    static void PreLogin(BinaryWriter w)
    {
        // option tokens VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS; then their data
        byte[][] options = { new byte[] { 14, 0, 0, 0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[] { 0, 0, 0, 0 }, new byte[] { 0 } };
        int offset = options.Length * 5 + 1;
        for (int i = 0; i < options.Length; i++)
        {
            w.Write(new byte[] { (byte)i, (byte)(offset >> 8), (byte)offset, 0, (byte)options[i].Length });
            offset += options[i].Length;
        }
        w.Write((byte)0xFF);
        foreach (byte[] option in options) w.Write(option);
    }

    static void Login(BinaryWriter w)
    {
        // The LOGIN7 record is never read, so any user name, password and database are accepted,
        // unlike SQL Server, which checks them before acknowledging the login.
        EnvChange(w, 7, Collation, new byte[0]);
        byte[] name = Encoding.Unicode.GetBytes("SqlServer stand-in");
        w.Write((byte)0xAD);
        w.Write((short)(1 + 4 + 1 + name.Length + 4));
        w.Write((byte)1);
        w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
        w.Write((byte)(name.Length / 2));
        w.Write(name);
        w.Write(new byte[] { 14, 0, 0, 0 });
        Done(w, 0xFD, 0, -1);
    }

    static void Transaction(BinaryReader r, BinaryWriter w, ref List<object[]> snapshot)
    {
        r.ReadBytes(r.ReadInt32() - 4);  // ALL_HEADERS
        short request = r.ReadInt16();
        byte[] descriptor = BitConverter.GetBytes(DateTime.Now.Ticks);
        if (request == 5)
        {
            // Rollback restores this copy of the whole table, so it also undoes other connections'
            // changes made in the meantime. Other connections see uncommitted rows, and a
            // connection that closes mid-transaction keeps its changes. SQL Server instead
            // isolates the transaction, undoes only its own work, and rolls back on disconnect.
            snapshot = patients.Select(row => (object[])row.Clone()).ToList();
            EnvChange(w, 8, descriptor, new byte[0]);
        }
        else if (request == 7 || request == 8)
        {
            if (request == 8 && snapshot != null)
            {
                patients.Clear();
                patients.AddRange(snapshot);
            }
            snapshot = null;
            EnvChange(w, (byte)(request == 7 ? 10 : 11), new byte[0], descriptor);
        }
        else throw new NotSupportedException("Transaction request " + request + " is not supported.");
        Done(w, 0xFD, 0, -1);
    }

    static void Batch(BinaryReader r, BinaryWriter w)
    {
        r.ReadBytes(r.ReadInt32() - 4);  // ALL_HEADERS
        string sql = Encoding.Unicode.GetString(r.ReadBytes((int)(r.BaseStream.Length - r.BaseStream.Position))).Trim();
        if (!string.Equals(sql, "DELETE FROM PATIENTS", StringComparison.OrdinalIgnoreCase))
            throw new NotSupportedException("Statement not supported: " + sql);
        int count = patients.Count;
        patients.Clear();
        Done(w, 0xFD, 0xC4, count);
    }

    static void Procedure(BinaryReader r, BinaryWriter w)
    {
        r.ReadBytes(r.ReadInt32() - 4);  // ALL_HEADERS
        string name = new string(r.ReadChars(r.ReadUInt16()));
        r.ReadUInt16();  // option flags
        Dictionary<string, object> p = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        while (r.BaseStream.Position < r.BaseStream.Length)
        {
            string parameter = new string(r.ReadChars(r.ReadByte()));
            r.ReadByte();  // status
            p[parameter] = ReadValue(r, ReadTypeInfo(r));
        }
        Func<string, object> column = c => p["@" + c];
        object[] row;
        switch (name.ToUpperInvariant())
        {
            case "VALIDATE_PATIENT_ID":
                int count = patients.Count(x => SameId(x[1], p["@PATIENT_ID"]) && !Equals(x[0], p["@PATIENT_NUMBER"]));
                ResultSet(w, new[] { "" }, new[] { typeof(int) }, new List<object[]> { new object[] { count } });
                break;
            case "GET_PATIENT_INFORMATION":
                ResultSet(w, Columns, ColumnTypes, patients.Where(x => SameId(x[1], p["@PATIENT_ID"])).ToList());
                break;
            case "CREATE_PATIENT":
                row = Columns.Select(column).ToArray();
                row[0] = ++lastIdentity;
                patients.Add(row);
                Done(w, 0xFF, 0xC3, 1);
                ReturnStatus(w);
                w.Write((byte)0xAC);
                w.Write((ushort)(p.Keys.ToList().IndexOf("@PATIENT_NUMBER")));
                WriteName(w, "@PATIENT_NUMBER");
                w.Write((byte)1);
                w.Write(0);
                w.Write((short)0);
                WriteTypeInfo(w, typeof(long));
                WriteData(w, typeof(long), row[0]);
                Done(w, 0xFE, 0, -1);
                return;
            case "UPDATE_PATIENT":
                row = patients.FirstOrDefault(x => Equals(x[0], p["@PATIENT_NUMBER"]));
                if (row != null)
                    for (int i = 1; i < Columns.Length; i++) row[i] = column(Columns[i]);
                Done(w, 0xFF, 0xC5, row == null ? 0 : 1);
                break;
            default:
                throw new NotSupportedException("Could not find stored procedure '" + name + "'.");
        }
        ReturnStatus(w);
        Done(w, 0xFE, 0, -1);
    }

    static bool SameId(object a, object b)
    {
        return string.Equals(a as string, b as string, StringComparison.OrdinalIgnoreCase);
    }

    static byte ReadTypeInfo(BinaryReader r)
    {
        byte type = r.ReadByte();
        if (type == 0xA7) { r.ReadUInt16(); r.ReadBytes(5); }
        else if (type == 0x26 || type == 0x6F) r.ReadByte();
        else throw new NotSupportedException("Parameter type " + type + " is not supported.");
        return type;
    }

    static object ReadValue(BinaryReader r, byte type)
    {
        if (type == 0xA7)
        {
            ushort length = r.ReadUInt16();
            // Text is decoded as ISO Latin-1 rather than the collation's code page 1252, so bytes
            // 0x80 to 0x9F come out differently than on SQL Server.
            return length == 0xFFFF ? null : Latin1.GetString(r.ReadBytes(length));
        }
        byte[] bytes = r.ReadBytes(r.ReadByte());
        if (bytes.Length == 0) return null;
        if (type == 0x6F)
            return Epoch.AddDays(BitConverter.ToInt32(bytes, 0)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(bytes, 4) * 10 / 3.0));
        return bytes.Length == 8 ? BitConverter.ToInt64(bytes, 0) : (object)(long)BitConverter.ToInt32(bytes, 0);
    }

    static void WriteTypeInfo(BinaryWriter w, Type type)
    {
        if (type == typeof(string))
        {
            w.Write((byte)0xA7);
            w.Write((ushort)100);
            w.Write(Collation);
        }
        else
        {
            w.Write((byte)(type == typeof(DateTime) ? 0x6F : 0x26));
            w.Write((byte)(type == typeof(int) ? 4 : 8));
        }
    }

    static void WriteData(BinaryWriter w, Type type, object value)
    {
        if (type == typeof(string))
        {
            byte[] bytes = value == null ? new byte[0] : Latin1.GetBytes((string)value);
            w.Write((ushort)(value == null ? 0xFFFF : bytes.Length));
            w.Write(bytes);
        }
        else if (value == null) w.Write((byte)0);
        else if (type == typeof(int)) { w.Write((byte)4); w.Write((int)value); }
        else if (type == typeof(long)) { w.Write((byte)8); w.Write((long)value); }
        else
        {
            DateTime d = (DateTime)value;
            w.Write((byte)8);
            w.Write((d.Date - Epoch).Days);
            w.Write((uint)Math.Round(d.TimeOfDay.TotalMilliseconds * 3 / 10));
        }
    }

    // COLMETADATA, then a ROW token a row
    static void ResultSet(BinaryWriter w, string[] names, Type[] types, List<object[]> rows)
    {
        w.Write((byte)0x81);
        w.Write((ushort)names.Length);
        for (int i = 0; i < names.Length; i++)
        {
            w.Write(0);
            w.Write((short)0x0001);  // nullable
            WriteTypeInfo(w, types[i]);
            WriteName(w, names[i]);
        }
        foreach (object[] row in rows)
        {
            w.Write((byte)0xD1);
            for (int i = 0; i < names.Length; i++) WriteData(w, types[i], row[i]);
        }
        Done(w, 0xFF, 0xC1, rows.Count);
    }

    static void WriteName(BinaryWriter w, string name)
    {
        w.Write((byte)name.Length);
        w.Write(Encoding.Unicode.GetBytes(name));
    }

    static void EnvChange(BinaryWriter w, byte type, byte[] newValue, byte[] oldValue)
    {
        w.Write((byte)0xE3);
        w.Write((ushort)(3 + newValue.Length + oldValue.Length));
        w.Write(type);
        w.Write((byte)newValue.Length);
        w.Write(newValue);
        w.Write((byte)oldValue.Length);
        w.Write(oldValue);
    }

    static void ReturnStatus(BinaryWriter w)
    {
        w.Write((byte)0x79);
        w.Write(0);
    }

    // DONE (0xFD), DONEPROC (0xFE) or DONEINPROC (0xFF); a count of -1 is left unset
    static void Done(BinaryWriter w, byte token, short command, long count, short status = 0)
    {
        w.Write(token);
        w.Write((short)(status | (count >= 0 ? 0x10 : 0)));
        w.Write(command);
        w.Write(Math.Max(count, 0));
    }

    static void Error(BinaryWriter w, string message)
    {
        byte[] text = Encoding.Unicode.GetBytes(message);
        w.Write((byte)0xAA);
        w.Write((ushort)(4 + 1 + 1 + 2 + text.Length + 1 + 1 + 4));
        // Every failure is reported as error number 50000, state 1, severity 16, with empty server
        // and procedure names, where SQL Server gives each error its own number.
        w.Write(50000);
        w.Write((byte)1);
        w.Write((byte)16);
        w.Write((ushort)(text.Length / 2));
        w.Write(text);
        w.Write((byte)0);
        w.Write((byte)0);
        w.Write(0);
        Done(w, 0xFD, 0, -1, 0x02);
    }
}
