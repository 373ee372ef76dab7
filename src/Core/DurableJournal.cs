/*
 * Keeps a key-to-payload map that survives restarts by appending checksummed records to one file.
 * Each frame is an int32 body length, the body, then the 32-byte SHA-256 of the body. The
 * constructor replays the frames through Apply, cutting off an incomplete tail. Put records the
 * latest payload for a key. Checkpoint drops every entry whose sequence is at or below a given
 * number.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace BuildPieceSwap.Core
{
    public sealed class DurableJournal
    {
        readonly string path;
        readonly Dictionary<string, Entry> entries = new Dictionary<string, Entry>(StringComparer.Ordinal);
        /// <summary>
        /// The 4 MiB limit is enforced both when reading frames and when writing them.
        /// </summary>
        const int MaximumFrame = 4 * 1024 * 1024;
        bool faulted;
        public long Sequence { get; private set; }
        public IReadOnlyDictionary<string, Entry> Entries => entries;
        public DurableJournal(string path)
        {
            this.path = Path.GetFullPath(path); Directory.CreateDirectory(Path.GetDirectoryName(this.path));
            if (!File.Exists(this.path)) return;
            // Holds the end offset of the last frame that was fully read and verified.
            long good = 0;
            using (FileStream stream = new FileStream(this.path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (BinaryReader reader = new BinaryReader(stream, Encoding.UTF8, true))
                while (stream.Position < stream.Length)
                {
                    // A header or body cut short at the end is treated as a torn write and ends
                    // replay. A bad size or a checksum mismatch throws instead.
                    if (stream.Length - stream.Position < 4) break;
                    int size = reader.ReadInt32();
                    if (size <= 0 || size > MaximumFrame) throw new InvalidDataException("Invalid operation journal frame");
                    if (stream.Length - stream.Position < size + 32) break;
                    byte[] body = reader.ReadBytes(size), expected = reader.ReadBytes(32);
                    using (SHA256 hash = SHA256.Create()) if (!hash.ComputeHash(body).SequenceEqual(expected)) throw new InvalidDataException("Operation journal checksum mismatch");
                    Apply(body); good = stream.Position;
                }
            // Trailing bytes that were never read are first copied with the whole file to
            // path.partial, overwriting it, and then truncated to good and flushed to disk.
            if (good != new FileInfo(this.path).Length) { File.Copy(this.path, this.path + ".partial", true); using (FileStream truncation = new FileStream(this.path, FileMode.Open, FileAccess.Write, FileShare.Read)) { truncation.SetLength(good); truncation.Flush(true); } }
        }
        public void Put(string key, byte[] payload) { if (string.IsNullOrEmpty(key) || payload == null) throw new ArgumentException("Operation key and payload required"); Append(1, key, payload, 0); }
        /// <summary>
        /// Writes nothing unless some live entry would be removed, so no sequence number is used.
        /// With entries at sequences 3 and 7, Checkpoint(5) removes only the first.
        /// </summary>
        public void Checkpoint(long through) { if (entries.Values.Any(e => e.Sequence <= through)) Append(2, "", Array.Empty<byte>(), through); }
        void Append(byte operation, string key, byte[] payload, long through)
        {
            if (faulted) throw new IOException("Journal must be reopened after a failed append");
            byte[] body; using (MemoryStream buffer = new MemoryStream())
            {
                // The layout is: operation byte, int64 sequence, length-prefixed UTF-8 key, int64
                // through, int32 payload length, then the payload. Put writes through as 0;
                // Checkpoint writes an empty key and an empty payload.
                using (BinaryWriter writer = new BinaryWriter(buffer, Encoding.UTF8, true)) { writer.Write(operation); writer.Write(Sequence + 1); writer.Write(key); writer.Write(through); writer.Write(payload.Length); writer.Write(payload); }
                body = buffer.ToArray();
            }
            if (body.Length > MaximumFrame) throw new InvalidDataException("Operation journal record too large");
            // The frame is flushed to disk before Apply changes memory. After a failed write the
            // file may end in a partial frame, so appends are refused until a new instance reopens
            // and truncates it.
            using (SHA256 hash = SHA256.Create())
                try { using (FileStream stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read))
                    using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8, true)) { writer.Write(body.Length); writer.Write(body); writer.Write(hash.ComputeHash(body)); writer.Flush(); stream.Flush(true); } }
                catch { faulted = true; throw; }
            Apply(body);
        }
        void Apply(byte[] body)
        {
            using (MemoryStream buffer = new MemoryStream(body, false))
            using (BinaryReader reader = new BinaryReader(buffer, Encoding.UTF8, true))
            {
                byte operation = reader.ReadByte(); long sequence = reader.ReadInt64(); string key = reader.ReadString();
                long through = reader.ReadInt64();
                int length = reader.ReadInt32(); byte[] payload = reader.ReadBytes(length);
                // Sequences must strictly increase across the whole file; a repeated or lower one
                // throws.
                if (length < 0 || payload.Length != length || sequence <= Sequence) throw new InvalidDataException("Invalid operation journal sequence");
                // A later Put to the same key replaces both its payload and its sequence.
                if (operation == 1) entries[key] = new Entry(sequence, payload);
                else if (operation == 2) foreach (string finished in entries.Where(e => e.Value.Sequence <= through).Select(e => e.Key).ToArray()) entries.Remove(finished);
                else throw new InvalidDataException("Unknown operation journal record");
                Sequence = sequence;
            }
        }
        public sealed class Entry { public long Sequence { get; } public byte[] Payload { get; } internal Entry(long sequence, byte[] payload) { Sequence = sequence; Payload = payload; } }
    }
}
