/*
 * Keeps a write-ahead log of one transaction's recovery phases as a folder of fixed-size files
 * named 0.rec to 4.rec, one file per step. RecoveryRecord checks the phase order and converts each
 * step to and from a 62-byte form with a checksum. RecoveryJournal.Read checks the whole folder
 * and replays the chain to find the latest record. Append validates the next step against that
 * record, writes it to a new file, and then reads the whole chain again to confirm it.
 */
using System; using System.IO; using System.Security.Cryptography;
/// <summary>
/// The byte values run from 0 to 5, but Committed is stored at sequence 3 because it comes straight
/// after Applying, which is at 2.
/// </summary>
internal enum RecoveryPhase : byte { Preparing, Prepared, Applying, Restoring, Restored, Committed }
internal sealed class RecoveryRecord {
    internal readonly Guid Transaction; internal readonly RecoveryPhase Phase; internal readonly ulong Sequence;
    internal RecoveryRecord(Guid transaction, RecoveryPhase phase, ulong sequence) {
        if (transaction == Guid.Empty || !Enum.IsDefined(typeof(RecoveryPhase), phase)) throw new InvalidDataException("Invalid recovery record.");
        // The sequence is fixed by the phase: Applying must have 2, and both Restoring and
        // Committed must have 3.
        ulong expected = phase == RecoveryPhase.Committed ? 3UL : (byte)phase; if (sequence != expected) throw new InvalidDataException("Invalid recovery sequence.");
        Transaction = transaction; Phase = phase; Sequence = sequence;
    }
    /// <summary>
    /// The only allowed paths are Preparing, Prepared, Applying, then either Committed, or
    /// Restoring followed by Restored. Any other step throws.
    /// </summary>
    internal RecoveryRecord Advance(RecoveryPhase next) {
        bool valid = (Phase == RecoveryPhase.Preparing && next == RecoveryPhase.Prepared) || (Phase == RecoveryPhase.Prepared && next == RecoveryPhase.Applying)
            || (Phase == RecoveryPhase.Applying && (next == RecoveryPhase.Restoring || next == RecoveryPhase.Committed)) || (Phase == RecoveryPhase.Restoring && next == RecoveryPhase.Restored);
        if (!valid) throw new InvalidDataException("Invalid recovery transition."); return new RecoveryRecord(Transaction, next, Sequence + 1UL);
    }
    /// <summary>
    /// The 30-byte header holds 4 magic bytes, a version, the phase, a 16-byte Guid and an 8-byte
    /// sequence. The SHA-256 of that header (32 bytes) is appended, so the output is always 62
    /// bytes.
    /// </summary>
    internal byte[] Encode() { using (MemoryStream stream = new MemoryStream()) using (BinaryWriter w = new BinaryWriter(stream)) { w.Write(new byte[] { 65, 86, 80, 74 }); w.Write((byte)1); w.Write((byte)Phase); w.Write(Transaction.ToByteArray()); w.Write(Sequence); w.Flush(); byte[] header = stream.ToArray(); using (SHA256 sha = SHA256.Create()) w.Write(sha.ComputeHash(header)); w.Flush(); return stream.ToArray(); } }
    internal static RecoveryRecord Decode(byte[] bytes, Guid expectedTransaction) {
        // The hash of bytes 0 to 29 must match the 32 bytes stored at offset 30, or decoding
        // throws before any field is read.
        if (bytes == null || bytes.Length != 62) throw new InvalidDataException("Invalid recovery size."); using (SHA256 sha = SHA256.Create()) { byte[] h = sha.ComputeHash(bytes, 0, 30); for (int i = 0; i < h.Length; i++) if (h[i] != bytes[30 + i]) throw new InvalidDataException("Corrupt recovery record."); }
        // The little-endian UInt32 is compared with the four magic bytes that Encode writes. Phase
        // and sequence are checked again by the constructor.
        using (BinaryReader r = new BinaryReader(new MemoryStream(bytes, false))) { if (r.ReadUInt32() != 0x4A505641u || r.ReadByte() != 1) throw new InvalidDataException("Unsupported recovery schema."); RecoveryPhase phase = (RecoveryPhase)r.ReadByte(); Guid transaction = new Guid(r.ReadBytes(16)); if (transaction != expectedTransaction) throw new InvalidDataException("Wrong recovery transaction."); return new RecoveryRecord(transaction, phase, r.ReadUInt64()); }
    }
}
internal static class RecoveryJournal {
 static void CheckDirectory(string directory) { if (!new DirectoryInfo(directory).Exists) throw new InvalidDataException("Missing journal directory.");
     // Walks from the directory up to the root and rejects it if the directory or any ancestor is
     // a reparse point.
     for (DirectoryInfo d = new DirectoryInfo(directory); d != null; d = d.Parent) if ((d.Attributes & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Unsafe journal directory."); }
    internal static RecoveryRecord Read(string directory, Guid transaction) {
        CheckDirectory(directory); RecoveryRecord current = null; int count = 0;
        // More than five entries, or any name other than a digit from 0 to 4 followed by ".rec",
        // fails the whole read.
        foreach (string path in Directory.EnumerateFileSystemEntries(directory)) { if (++count > 5) throw new InvalidDataException("Unexpected journal entries."); string name = Path.GetFileName(path); if (name.Length != 5 || name[0] < '0' || name[0] > '4' || name.Substring(1) != ".rec") throw new InvalidDataException("Unknown journal entry."); }
        // Each file from 0 to count-1 must exist, so names with gaps fail here. Files 0 and 3
        // alone, for example, fail because 1.rec is missing.
        for (int i = 0; i < count; i++) {
 string path = Path.Combine(directory, i + ".rec"); if (!File.Exists(path) || (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Missing or unsafe journal entry.");
  byte[] bytes = new byte[62]; using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) { if (stream.Length != bytes.Length) throw new InvalidDataException("Invalid journal entry size."); for (int done = 0; done < bytes.Length;) { int read = stream.Read(bytes, done, bytes.Length - done); if (read == 0) throw new InvalidDataException("Truncated journal entry."); done += read; } }
            RecoveryRecord next = RecoveryRecord.Decode(bytes, transaction); if (next.Sequence != (ulong)i || (current == null && next.Phase != RecoveryPhase.Preparing)) throw new InvalidDataException("Invalid journal chain.");
            // Advance is called only so that an illegal step throws. Its return value is not used.
            if (current != null) current.Advance(next.Phase); current = next;
        } return current;
    }
    /// <summary>
    /// An empty journal accepts only Preparing. Otherwise the step must be legal and its sequence
    /// must equal the current sequence plus 1, so after Applying (2) a Committed record must have
    /// sequence 3.
    /// </summary>
    internal static void Append(string directory, RecoveryRecord next) { RecoveryRecord current = Read(directory, next.Transaction); if (current == null) { if (next.Phase != RecoveryPhase.Preparing) throw new InvalidDataException("Journal must start at Preparing."); } else { RecoveryRecord expected = current.Advance(next.Phase); if (expected.Sequence != next.Sequence) throw new InvalidDataException("Stale journal transition."); } byte[] bytes;
        // CreateNew throws if the file already exists, so a sequence number is never overwritten.
        // Flush(true) pushes the bytes to disk.
        using (FileStream stream = new FileStream(Path.Combine(directory, next.Sequence + ".rec"), FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough)) { bytes = next.Encode(); stream.Write(bytes, 0, bytes.Length); stream.Flush(true); }
        RecoveryRecord readback = Read(directory, next.Transaction); if (readback == null || readback.Phase != next.Phase || readback.Sequence != next.Sequence) throw new InvalidDataException("Journal transition readback failed.");
    }
}
