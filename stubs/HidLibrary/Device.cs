// Stand-in for the USB HID device (VID 0x0471, PID 0x114A) that WeldeVik drives; no such device is on
// these machines. It takes the command frames that WeldeVik writes and answers each command from the
// state it keeps in memory for the life of the process: files and folders, mode, identity, log and the
// sections of the unique file. It holds no vendor secret: it refuses every unlock or erase key and every
// credit charge. The disk side of mass storage (Windows' WMI) is not rebuilt: the device only leaves HID.
//
// Error codes of its negative answers:
//   0x8F  file, folder or section not found
//   0x90  key or credit charge refused
//   0xE1  the frame does not start with 0x10
//   0xE2  a length, offset or size out of range
//   0xE3  unknown command, or not allowed now (no open buffer, manager commands outside boot mode)
//   0xE4  bad checksum
//   0xE5  CRC-32 differs
using System;
using System.Collections.Generic;
using System.IO.Hashing;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace HidLibrary
{
    public class Device
    {
        public const int VendorId = 0x0471;
        public const int ProductId = 0x114A;

        /// <summary>
        /// True while the device is plugged in and in HID mode: set it false to unplug it, true to plug it back.
        /// </summary>
        public static bool PluggedIn = true;

        internal static readonly Device Instance = new Device();

        private const byte NOT_FOUND = 0x8F, REFUSED = 0x90, ERR_ID = 0xE1, ERR_LENG = 0xE2, ERR_COMMAND = 0xE3, ERR_CKS = 0xE4, ERR_CRC = 0xE5;
        private const byte POSITIVE = 0x00, RUNNING = 0x01, TERMINATED = 0x02, NEGATIVE = 0x7F;
        private const byte PHASE_START = 0xA0, PHASE_STATUS = 0xA1, PHASE_RESULT = 0xA2;
        private const byte MODE_BOOT = 0x00;
        private static readonly byte[] LongCommands = { 0x51, 0x19, 0x1A, 0xD2 };

        private readonly List<byte> Incoming = new List<byte>();
        private readonly Queue<byte[]> Outgoing = new Queue<byte[]>();
        private readonly Random Rnd = new Random();
        private byte[] Pending;

        // Identity and state
        private byte Mode = 0x11;
        private readonly ushort Type = 0x0001, Contracts = 0x0000, HW = 0x0100, SW = 0x0102;
        private readonly string OwnerID = "STAND";
        private readonly byte Locked = 0;
        private byte[] Serial = { 0x20, 0x26, 0x12, 0x13, 0x00, 0x00, 0x00, 0x01 };
        private readonly byte[] FileSystemVersion = { 0x00, 0x00, 0x00, 0x03 };
        private readonly string NandVersion = "NAND0001";
        private bool Formatted;
        private byte LastStatus, LastCmd;
        private readonly ushort Credits = 0;
        private readonly Dictionary<byte, byte[]> Settings = new Dictionary<byte, byte[]>();
        private readonly List<byte> Log = new List<byte>();

        // Files and folders by path ("Data\\a.bin"), case ignored; a folder holds null.
        private readonly Dictionary<string, byte[]> Entries = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        private byte[] WriteBuffer, ReadFile, AppImage, Manager;
        private readonly SortedDictionary<byte, byte[]> Sections = new SortedDictionary<byte, byte[]>();
        private byte[] SectionBuffer;
        private byte SectionNo;

        internal void Receive(byte[] report)
        {
            if (!PluggedIn)
                return;
            Incoming.AddRange(report.Skip(1).Take(64));
            if (Incoming[0] != 0x10)
            {
                Answer(Fail(Incoming.Count > 4 ? Incoming[4] : (byte)0, ERR_ID));
                Incoming.Clear();
                return;
            }
            int length = (Incoming[2] << 8) | Incoming[3];
            if (Incoming.Count < 5 + length)
                return;
            byte[] frame = Incoming.Take(5 + length).ToArray();
            Incoming.Clear();
            Answer(Handle(frame, length));
        }

        internal byte[] NextReport()
        {
            return Outgoing.Count > 0 ? Outgoing.Dequeue() : null;
        }

        private void Answer(byte[] frame)
        {
            for (int offset = 0; offset < frame.Length; offset += 64)
            {
                byte[] report = new byte[65];
                Array.Copy(frame, offset, report, 1, Math.Min(64, frame.Length - offset));
                Outgoing.Enqueue(report);
            }
        }

        private byte[] Handle(byte[] frame, int length)
        {
            if (length == 0)
                return Fail(0, ERR_LENG);
            byte cmd = frame[4];
            if (Sum(frame, frame.Length - 1) != frame[frame.Length - 1])
                return Fail(cmd, ERR_CKS);

            switch (frame[1])
            {
                case PHASE_START:
                    byte[] p = frame.Skip(5).Take(length - 1).ToArray();
                    byte[] answer;
                    try
                    {
                        answer = Execute(cmd, p);
                    }
                    catch (Exception e) when (e is IndexOutOfRangeException || e is ArgumentException)
                    {
                        answer = Fail(cmd, ERR_LENG);
                    }
                    LastStatus = answer[3];
                    LastCmd = cmd;
                    if (!LongCommands.Contains(cmd))
                        return answer;
                    Pending = answer;
                    return Reply(RUNNING, 0);

                case PHASE_STATUS:
                    return Pending != null ? Reply(TERMINATED, 100) : Fail(cmd, ERR_COMMAND);

                case PHASE_RESULT:
                    if (Pending == null)
                        return Fail(cmd, ERR_COMMAND);
                    byte[] result = Pending;
                    Pending = null;
                    return result;
            }
            return Fail(cmd, ERR_COMMAND);
        }

        private byte[] Execute(byte cmd, byte[] p)
        {
            int i = 0;
            byte[] data;
            switch (cmd)
            {
                // Identity and state
                case 0x10:
                    return Ok(new[] { (byte)(Type >> 8), (byte)Type, (byte)(Contracts >> 8), (byte)Contracts }
                        .Concat(Encoding.ASCII.GetBytes(OwnerID)).Concat(new[] { Locked }).Concat(Serial).ToArray());
                case 0x11:
                    return Ok(Mode, (byte)(HW >> 8), (byte)HW, (byte)(SW >> 8), (byte)SW);
                case 0x12:
                    Mode = p[0];
                    return Ok();
                case 0x13:
                    return Ok(Serial);
                case 0xD3:
                    byte[] serial = new byte[8];
                    Array.Copy(p, serial, 8);
                    Serial = serial;
                    return Ok();
                case 0x1F:
                    return Ok(LastStatus, LastCmd);
                case 0x53:
                    return Ok(Formatted ? (byte)1 : (byte)0);
                case 0x54:
                    return Ok(FileSystemVersion);
                case 0x55:
                    return Ok(Encoding.ASCII.GetBytes(NandVersion));
                case 0x3F: case 0x41: case 0x49: case 0x50: case 0x15: case 0xFC: case 0x47:
                    Settings[cmd] = p;
                    return Ok();

                // Files
                case 0x23:
                    WriteBuffer = new byte[U24(p, 0)];
                    return Ok();
                case 0x3C:
                    return Fill(cmd, WriteBuffer, p, 0);
                case 0x25: case 0x46:
                    string name = Name(p, ref i);
                    if (WriteBuffer == null)
                        return Fail(cmd, ERR_COMMAND);
                    if (Crc(WriteBuffer) != U32(p, i))
                        return Fail(cmd, ERR_CRC);
                    Store(name, WriteBuffer);
                    WriteBuffer = null;
                    return Ok();
                case 0x20:
                    data = FileAt(Name(p, ref i));
                    if (data == null)
                        return Fail(cmd, NOT_FOUND);
                    ReadFile = data;
                    return Ok((byte)(data.Length >> 16), (byte)(data.Length >> 8), (byte)data.Length);
                case 0x3B:
                    return Block(cmd, ReadFile, U24(p, 0), U16(p, 3));
                case 0x22:
                    if (ReadFile == null)
                        return Fail(cmd, ERR_COMMAND);
                    if (Crc(ReadFile) != U32(p, 0))
                        return Fail(cmd, ERR_CRC);
                    ReadFile = null;
                    return Ok();
                case 0x26:
                    name = Norm(Name(p, ref i));
                    if (FileAt(name) == null)
                        return Fail(cmd, NOT_FOUND);
                    Entries.Remove(name);
                    return Ok();
                case 0x27:
                    MakeDir(Norm(Name(p, ref i)));
                    return Ok();
                case 0x28:
                    name = Norm(Name(p, ref i));
                    if (!IsFolder(name))
                        return Fail(cmd, NOT_FOUND);
                    foreach (string key in Below(name).ToList())
                        Entries.Remove(key);
                    return Ok();
                case 0x29:
                    name = Norm(Name(p, ref i));
                    string newName = Norm(Name(p, ref i));
                    if (!Entries.ContainsKey(name))
                        return Fail(cmd, NOT_FOUND);
                    MakeDir(Parent(newName));
                    foreach (string key in Below(name).ToList())
                    {
                        byte[] moved = Entries[key];
                        Entries.Remove(key);
                        Entries[newName + key.Substring(name.Length)] = moved;
                    }
                    return Ok();
                case 0x44:
                    name = Name(p, ref i);
                    return Exists(Join(name, Name(p, ref i))) ? Ok() : Fail(cmd, NOT_FOUND);
                case 0x45:
                    data = FileAt(Name(p, ref i));
                    if (data == null)
                        return Fail(cmd, NOT_FOUND);
                    return Ok(BitConverter.GetBytes(Crc(data)));
                case 0x30:
                    name = Norm(Name(p, ref i));
                    if (!IsFolder(name))
                        return Fail(cmd, NOT_FOUND);
                    List<byte> list = new List<byte>();
                    foreach (var entry in Entries.Where(e => Parent(e.Key).Equals(name, StringComparison.OrdinalIgnoreCase)))
                    {
                        string entryName = entry.Key.Substring(entry.Key.LastIndexOf('\\') + 1);
                        int size = entry.Value == null ? 0 : entry.Value.Length;
                        list.Add(entry.Value == null ? (byte)0 : (byte)1);
                        list.AddRange(BigEndian(size, 4));
                        list.Add((byte)entryName.Length);
                        list.AddRange(Encoding.ASCII.GetBytes(entryName));
                    }
                    list.Add(0xFF);
                    return Ok(list.ToArray());
                case 0x51:
                    Entries.Clear();
                    Formatted = true;
                    return Ok();
                case 0x1C:
                    return FileAt("Protocol\\PF0" + Encoding.ASCII.GetString(p, 0, 3) + ".prt") != null ? Ok() : Fail(cmd, NOT_FOUND);

                // Files the device makes
                case 0x17:
                    Log.AddRange(p.Skip(2).Take(p[1]));
                    Log.AddRange(new byte[] { 13, 10 });
                    return Ok();
                case 0x14:
                    Store("tmp\\log.bin", Log.ToArray());
                    return Ok();
                case 0x1B:
                    var files = Entries.Where(e => e.Value != null).ToList();
                    StringBuilder report = new StringBuilder("Report of " + files.Count + " files\r\n");
                    foreach (var file in files)
                        report.Append("\\" + file.Key + ";0x" + Crc(file.Value).ToString("X8") + ";0x" + file.Value.Length.ToString("X8") + "\r\n");
                    Store("tmp\\report.txt", Encoding.ASCII.GetBytes(report.ToString()));
                    return Ok();
                case 0x1A:
                    return p[0] == 0 ? PackBackup() : p[0] == 1 ? UnpackBackup(cmd) : Fail(cmd, ERR_COMMAND);
                case 0x19:
                    data = FileAt("tmp\\UNIQUE.TMP");
                    if (data == null)
                        return Fail(cmd, NOT_FOUND);
                    Entries.Remove("tmp\\UNIQUE.TMP");
                    Store("data\\UNIQUE.BIN", data);
                    return Ok();
                case 0x52:
                    return Entries.Remove("data\\UNIQUE.BIN") ? Ok() : Fail(cmd, NOT_FOUND);

                // Sections of the unique file
                case 0x31: case 0x38:
                    return Ok();
                case 0x35:
                    SectionNo = p[0];
                    SectionBuffer = new byte[U24(p, 1)];
                    return Ok();
                case 0x3E:
                    return p[0] == SectionNo ? Fill(cmd, SectionBuffer, p, 1) : Fail(cmd, ERR_COMMAND);
                case 0x37:
                    if (SectionBuffer == null || p[0] != SectionNo)
                        return Fail(cmd, ERR_COMMAND);
                    if (Crc(SectionBuffer) != U32(p, 1))
                        return Fail(cmd, ERR_CRC);
                    Sections[SectionNo] = SectionBuffer;
                    SectionBuffer = null;
                    return Ok();
                case 0x33:
                    return Sections.ContainsKey(p[0]) ? Ok() : Fail(cmd, NOT_FOUND);
                case 0x3D:
                    return Sections.TryGetValue(p[0], out data) ? Block(cmd, data, U24(p, 1), U16(p, 4)) : Fail(cmd, NOT_FOUND);
                case 0x39:
                    Sections.Remove(p[0]);
                    return Ok();
                case 0x32:
                    byte[] header = new byte[16 * (Sections.Count + 1)];
                    BigEndian(Sections.Values.Sum(s => s.Length), 4).CopyTo(header, 0);
                    BigEndian(Sections.Count, 2).CopyTo(header, 12);
                    int at = 16;
                    foreach (var section in Sections)
                    {
                        BigEndian(section.Key, 2).CopyTo(header, at);
                        BigEndian(section.Value.Length, 4).CopyTo(header, at + 2);
                        BigEndian((int)Crc(section.Value), 4).CopyTo(header, at + 6);
                        at += 16;
                    }
                    return Ok(header);
                case 0x3A:
                    if (!Sections.TryGetValue(p[0], out data))
                        return Fail(cmd, NOT_FOUND);
                    byte[] text = Encoding.UTF8.GetBytes("Section " + p[0] + ": " + data.Length + " bytes");
                    return Ok(new[] { (byte)text.Length }.Concat(text).ToArray());

                // Manager, in boot mode only
                case 0xD0: case 0xD1: case 0xD2:
                    if (Mode != MODE_BOOT || (cmd != 0xD0 && AppImage == null))
                        return Fail(cmd, ERR_COMMAND);
                    if (cmd == 0xD0)
                        AppImage = new byte[U24(p, 0)];
                    else if (cmd == 0xD1)
                        Array.Copy(p, 5, AppImage, U24(p, 0), U16(p, 3));
                    else
                    {
                        Manager = AppImage;
                        AppImage = null;
                    }
                    return Ok();

                // Mass storage: the device answers, then leaves HID
                case 0x48:
                    PluggedIn = false;
                    return Ok();

                // Keys, credits and signatures
                case 0x18:
                    return p[0] == 0x01 ? Ok(RandomBytes(4)) : p[0] == 0x02 ? Fail(cmd, REFUSED) : Fail(cmd, ERR_COMMAND);
                case 0x40:
                    return p[0] == 0x00 ? Ok(RandomBytes(643)) : p[0] == 0x01 ? Fail(cmd, REFUSED) : Fail(cmd, ERR_COMMAND);
                case 0x16:
                    if (p[0] == 0x00)
                        return Ok((byte)(Credits >> 8), (byte)Credits);
                    return p[0] == 0x01 ? Ok(RandomBytes(256)) : p[0] == 0x02 ? Fail(cmd, REFUSED) : Fail(cmd, ERR_COMMAND);
                case 0x42:
                    byte[] seed = p.Take(4).Concat(Serial).ToArray();
                    using (SHA512 sha = SHA512.Create())
                        return Ok(sha.ComputeHash(seed.Concat(new byte[] { 0 }).ToArray()).Concat(sha.ComputeHash(seed.Concat(new byte[] { 1 }).ToArray())).ToArray());

                // Database records: the write buffer opened and filled but not closed is the RAM file
                case 0x1E: case 0x1D:
                    if (WriteBuffer == null)
                        return Fail(cmd, ERR_COMMAND);
                    if (cmd == 0x1E && Crc(WriteBuffer) != U32(p, 0))
                        return Fail(cmd, ERR_CRC);
                    if (cmd == 0x1D && U24(p, 0) != WriteBuffer.Length)
                        return Fail(cmd, ERR_LENG);
                    byte[] record = new byte[68];
                    Array.Copy(WriteBuffer, record, Math.Min(68, WriteBuffer.Length));
                    return Ok(record);
            }
            return Fail(cmd, ERR_COMMAND);
        }

        // [mode, value or 0xFF, offset (3), size (2), data]: 0x80 fills the block with one byte.
        private byte[] Fill(byte cmd, byte[] buffer, byte[] p, int i)
        {
            if (buffer == null)
                return Fail(cmd, ERR_COMMAND);
            int offset = U24(p, i + 2), size = U16(p, i + 5);
            if (offset + size > buffer.Length)
                return Fail(cmd, ERR_LENG);
            if (p[i] == 0x80)
                for (int n = 0; n < size; n++)
                    buffer[offset + n] = p[i + 1];
            else
                Array.Copy(p, i + 7, buffer, offset, size);
            return Ok();
        }

        private byte[] Block(byte cmd, byte[] data, int offset, int size)
        {
            if (data == null)
                return Fail(cmd, ERR_COMMAND);
            if (offset + size > data.Length)
                return Fail(cmd, ERR_LENG);
            byte[] block = data.Skip(offset).Take(size).ToArray();
            if (block.All(b => b == block[0]))
                return Ok(0x80, block[0]);
            return Ok(new byte[] { 0x00, 0xFF }.Concat(block).ToArray());
        }

        // Backup: [name length (2), name, data length (4), data] for each file.
        private byte[] PackBackup()
        {
            List<byte> pack = new List<byte>();
            foreach (var file in Entries.Where(e => e.Value != null && !e.Key.Equals("tmp\\backup.tmp", StringComparison.OrdinalIgnoreCase)).ToList())
            {
                byte[] name = Encoding.UTF8.GetBytes(file.Key);
                pack.AddRange(BigEndian(name.Length, 2));
                pack.AddRange(name);
                pack.AddRange(BigEndian(file.Value.Length, 4));
                pack.AddRange(file.Value);
            }
            Store("tmp\\backup.tmp", pack.ToArray());
            return Ok();
        }

        private byte[] UnpackBackup(byte cmd)
        {
            byte[] pack = FileAt("tmp\\backup.tmp");
            if (pack == null)
                return Fail(cmd, NOT_FOUND);
            for (int i = 0; i < pack.Length;)
            {
                int nameLength = U16(pack, i);
                string name = Encoding.UTF8.GetString(pack, i + 2, nameLength);
                i += 2 + nameLength;
                int length = (int)U32(pack, i);
                byte[] data = new byte[length];
                Array.Copy(pack, i + 4, data, 0, length);
                i += 4 + length;
                Store(name, data);
            }
            return Ok();
        }

        // Paths: split on '\' and '/', empty parts dropped, "<root>" the root, case ignored.
        private static string Norm(string path)
        {
            return string.Join("\\", path.Split('\\', '/').Where(part => part.Length > 0 && part != "<root>"));
        }

        private static string Join(string path, string name)
        {
            return Norm(path + "\\" + name);
        }

        private static string Parent(string path)
        {
            int split = path.LastIndexOf('\\');
            return split < 0 ? "" : path.Substring(0, split);
        }

        private bool IsFolder(string path)
        {
            return path.Length == 0 || (Entries.ContainsKey(path) && Entries[path] == null);
        }

        private bool Exists(string path)
        {
            return path.Length == 0 || Entries.ContainsKey(path);
        }

        private byte[] FileAt(string path)
        {
            byte[] data;
            return Entries.TryGetValue(Norm(path), out data) ? data : null;
        }

        private IEnumerable<string> Below(string path)
        {
            return Entries.Keys.Where(key => key.Equals(path, StringComparison.OrdinalIgnoreCase) || key.StartsWith(path + "\\", StringComparison.OrdinalIgnoreCase));
        }

        private void MakeDir(string path)
        {
            if (path.Length == 0 || Entries.ContainsKey(path))
                return;
            MakeDir(Parent(path));
            Entries[path] = null;
        }

        private void Store(string path, byte[] data)
        {
            path = Norm(path);
            MakeDir(Parent(path));
            Entries[path] = data;
        }

        private static string Name(byte[] p, ref int i)
        {
            int length = p[i];
            string name = Encoding.UTF8.GetString(p, i + 1, length);
            i += 1 + length;
            return name;
        }

        private static int U16(byte[] p, int i) { return (p[i] << 8) | p[i + 1]; }

        private static int U24(byte[] p, int i) { return (p[i] << 16) | (p[i + 1] << 8) | p[i + 2]; }

        private static uint U32(byte[] p, int i) { return ((uint)p[i] << 24) | ((uint)p[i + 1] << 16) | ((uint)p[i + 2] << 8) | p[i + 3]; }

        private static byte[] BigEndian(int value, int size)
        {
            byte[] bytes = new byte[size];
            for (int n = 0; n < size; n++)
                bytes[n] = (byte)(value >> (8 * (size - 1 - n)));
            return bytes;
        }

        private static uint Crc(byte[] data)
        {
            return Crc32.HashToUInt32(data);
        }

        private byte[] RandomBytes(int count)
        {
            byte[] bytes = new byte[count];
            Rnd.NextBytes(bytes);
            return bytes;
        }

        private static byte Sum(byte[] bytes, int count)
        {
            byte sum = 0;
            for (int n = 0; n < count; n++)
                sum += bytes[n];
            return sum;
        }

        private static byte[] Reply(byte status, params byte[] payload)
        {
            byte[] frame = new byte[payload.Length + 5];
            frame[0] = 0x30;
            frame[1] = (byte)((payload.Length + 1) >> 8);
            frame[2] = (byte)(payload.Length + 1);
            frame[3] = status;
            payload.CopyTo(frame, 4);
            frame[frame.Length - 1] = Sum(frame, frame.Length - 1);
            return frame;
        }

        private static byte[] Ok(params byte[] payload) { return Reply(POSITIVE, payload); }

        private static byte[] Fail(byte cmd, byte code) { return Reply(NEGATIVE, cmd, code); }
    }
}
