/*
 * Caches SHA-256 and SHA-1 file digests across runs, keyed by full path and algorithm, so files
 * that have not changed need not be read again. A file counts as unchanged when its stamp matches
 * the one saved with the digest. The stamp is built from Win32 handle queries of volume, file
 * index, size and creation, write and change times. Digest checks the table under Gate, hashes
 * outside the lock, and stores the result only if the stamp held throughout. Flush writes the
 * whole table encrypted with DPAPI for the current user, and Load reads it back on first use,
 * after Reset or after the cache path changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;

internal static class FileDigestCache
{
    /// <summary>
    /// Guards entries and loadedPath; every call to Load, and so every read or change of the table,
    /// happens inside this lock.
    /// </summary>
    static readonly object Gate = new object();
    /// <summary>
    /// In-memory table, null until the first Load; keys are the upper-cased full path plus "|256"
    /// or "|1".
    /// </summary>
    static Dictionary<string, Entry> entries;
    static string loadedPath;
    /// <summary>
    /// When set, this replaces the default cache file location; Load notices the changed path and
    /// rereads the table from the new file.
    /// </summary>
    internal static string CachePathOverride;
    /// <summary>
    /// Running totals since the last Reset: bytes fed to a hasher, and digests served from the
    /// table. BytesHashed is added to with Interlocked because hashing runs outside Gate.
    /// </summary>
    internal static long BytesHashed;
    internal static long Hits;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandle(
        SafeFileHandle h, out Info info);

    /// <summary>
    /// Called with class 0 (basic info) to get the change time, which BY_HANDLE_FILE_INFORMATION
    /// does not carry.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandleEx(
        SafeFileHandle h, int cls, out Basic info, uint size);

    static string CachePath
    {
        get
        {
            return CachePathOverride ?? Path.Combine(Program.Data,
                "file-digests-v1.bin");
        }
    }

    /// <summary>
    /// Returns null when either query fails or the change time is zero, and a null stamp turns off
    /// both lookup and storage in Digest. The NTFS change time moves on a content write even when
    /// the write time is set back, so a same-size rewrite with a restored write time still yields a
    /// different stamp.
    /// </summary>
    internal static string Stamp(FileStream stream)
    {
        Info info;
        Basic basic;
        if (!GetFileInformationByHandle(stream.SafeFileHandle, out info)
            || !GetFileInformationByHandleEx(stream.SafeFileHandle, 0, out basic,
                (uint)Marshal.SizeOf(typeof(Basic))) || basic.Changed == 0)
            return null;
        return info.Volume + ":" + info.IdHigh + ":" + info.IdLow + ":" + info.SizeHigh
            + ":" + info.SizeLow + ":" + basic.Created + ":" + basic.Written + ":"
            + basic.Changed;
    }

    /// <summary>
    /// True only when the query succeeds and the file has exactly one hard link.
    /// </summary>
    internal static bool SingleLink(FileStream stream)
    {
        Info info;
        return GetFileInformationByHandle(stream.SafeFileHandle, out info)
            && info.Links == 1;
    }

    /// <summary>
    /// Uses the same volume, file index and size as Stamp but no times, so the result stays equal
    /// across edits that keep the size.
    /// </summary>
    internal static string Identity(FileStream stream)
    {
        Info info;
        if (!GetFileInformationByHandle(stream.SafeFileHandle, out info))
            return null;
        return info.Volume + ":" + info.IdHigh + ":" + info.IdLow + ":"
            + info.SizeHigh + ":" + info.SizeLow;
    }

    /// <summary>
    /// Keeps the current table unless it was never loaded or CachePath has changed since. A failed
    /// decrypt, bad JSON, a null result or more than 4096 entries all leave an empty table, so a
    /// damaged file only costs a rehash.
    /// </summary>
    static void Load()
    {
        if (entries != null && loadedPath == CachePath)
            return;
        loadedPath = CachePath;
        entries = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (File.Exists(loadedPath))
            {
                // The entropy bytes must match those that Flush passes to Protect, or Unprotect
                // throws and the catch empties the table.
                byte[] plain = ProtectedData.Unprotect(File.ReadAllBytes(loadedPath),
                    Encoding.UTF8.GetBytes("RF4.FileDigest.v1"),
                    DataProtectionScope.CurrentUser);
                var data = Program.Json.Deserialize<Dictionary<string, Entry>>(
                    Encoding.UTF8.GetString(plain));
                if (data != null && data.Count <= 4096)
                    entries = new Dictionary<string, Entry>(data,
                        StringComparer.OrdinalIgnoreCase);
            }
        }
        catch
        {
            entries.Clear();
        }
    }

    /// <summary>
    /// Saves hash as verified for path, using the stamp of the stream that is already open, so a
    /// caller can record a file it checked under another name. Nothing is recorded when no stamp
    /// can be read.
    /// </summary>
    internal static void RecordVerified(FileStream stream, string path,
        bool sha256, string hash)
    {
        string stamp = Stamp(stream);
        if (stamp == null)
            return;
        lock (Gate)
        {
            Load();
            entries[Path.GetFullPath(path).ToUpperInvariant() + "|"
                + (sha256 ? "256" : "1")] = new Entry
            { Stamp = stamp, Hash = hash, VerifiedUtc = DateTime.UtcNow.Ticks };
        }
    }

    /// <summary>
    /// Forgets the table and both counters without touching the file, so the next call reloads the
    /// table from disk.
    /// </summary>
    internal static void Reset()
    {
        lock (Gate)
        {
            entries = null;
            loadedPath = null;
            BytesHashed = 0;
            Hits = 0;
        }
    }

    /// <summary>
    /// Loads first, so a Flush after Reset writes back the table read from disk rather than working
    /// on a null table.
    /// </summary>
    internal static void Flush()
    {
        lock (Gate)
        {
            Load();
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(CachePath));
                byte[] data = Encoding.UTF8.GetBytes(Program.Json.Serialize(entries));
                byte[] protectedData = ProtectedData.Protect(data,
                    Encoding.UTF8.GetBytes("RF4.FileDigest.v1"),
                    DataProtectionScope.CurrentUser);
                // Writes to a uniquely named temporary file and then swaps it in with Replace or
                // Move. The finally removes the temporary file if the swap did not happen, and the
                // empty catch swallows every error, so Flush never throws.
                string temporary = CachePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    File.WriteAllBytes(temporary, protectedData);
                    if (File.Exists(CachePath))
                        File.Replace(temporary, CachePath, null);
                    else
                        File.Move(temporary, CachePath);
                }
                finally
                {
                    if (File.Exists(temporary))
                        File.Delete(temporary);
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Opens path for shared reading with a 4 MiB buffer and the sequential-scan hint, then hands
    /// the stream to the overload below.
    /// </summary>
    internal static string Digest(string path, bool sha256, bool force = false,
        Action<string> progress = null)
    {
        using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.Read, 4194304, FileOptions.SequentialScan))
            return Digest(stream, path, sha256, force, progress);
    }

    internal static string Digest(FileStream file, string path, bool sha256, bool force = false,
        Action<string> progress = null)
    {
        // Uses the same key format as RecordVerified, so an entry recorded there is found here.
        string key = Path.GetFullPath(path).ToUpperInvariant() + "|"
            + (sha256 ? "256" : "1");
        // Taken before hashing and compared again afterwards, to catch a change made while the
        // file was being read.
        string stamp = Stamp(file);
        lock (Gate)
        {
            Load();
            Entry previous;
            // A cached hash is returned only when the call is not forced, the stamp matches, the
            // entry is not dated in the future, it is under seven days old, and the hash is
            // lowercase hex of the right length (64 for SHA-256, 40 for SHA-1). An entry verified
            // eight days ago, for example, is hashed again.
            if (!force && stamp != null && entries.TryGetValue(key, out previous)
                && previous != null && previous.Stamp == stamp
                && previous.VerifiedUtc <= DateTime.UtcNow.Ticks
                && DateTime.UtcNow.Ticks - previous.VerifiedUtc
                    < TimeSpan.FromDays(7).Ticks
                && System.Text.RegularExpressions.Regex.IsMatch(previous.Hash ?? "",
                    sha256 ? "^[a-f0-9]{64}$" : "^[a-f0-9]{40}$"))
            {
                Hits++;
                return previous.Hash;
            }
        }
        // Rewinds because the caller's stream may already have been read.
        file.Position = 0;
        HashAlgorithm hasher;
        // Prefers the CNG implementations and falls back to the Create factories if constructing
        // them throws.
        try { hasher = sha256 ? (HashAlgorithm)new SHA256Cng() : new SHA1Cng(); }
        catch { hasher = sha256 ? (HashAlgorithm)SHA256.Create() : SHA1.Create(); }
        using (hasher)
        {
            byte[] buffer = new byte[4194304];
            int count;
            long done = 0;
            System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
            while ((count = file.Read(buffer, 0, buffer.Length)) > 0)
            {
                hasher.TransformBlock(buffer, 0, count, buffer, 0);
                done += count;
                Interlocked.Add(ref BytesHashed, count);
                if (progress != null && clock.ElapsedMilliseconds >= 500)
                {
                    // Math.Max keeps an empty file from dividing by zero; for example, 6 MiB done
                    // of 12 MiB reports "50% · 6/12 MB".
                    progress((done * 100 / Math.Max(1, file.Length)) + "% · "
                        + (done / 1048576) + "/" + (file.Length / 1048576) + " MB");
                    clock.Restart();
                }
            }
            hasher.TransformFinalBlock(new byte[0], 0, 0);
            string result = BitConverter.ToString(hasher.Hash).Replace("-", "").ToLowerInvariant();
            // Stores the result only when the stamp read after hashing equals the one read before,
            // so content changed mid-read is never cached.
            if (stamp != null && stamp == Stamp(file))
            {
                lock (Gate)
                {
                    Load();
                    // Clearing the table at 4096 entries keeps it within the size that Load
                    // accepts.
                    if (entries.Count >= 4096)
                        entries.Clear();
                    entries[key] = new Entry { Stamp = stamp, Hash = result,
                        VerifiedUtc = DateTime.UtcNow.Ticks };
                }
            }
            return result;
        }
    }

    /// <summary>
    /// One cached result: the stamp it was checked against, the lowercase hex digest, and the UTC
    /// ticks of the check.
    /// </summary>
    internal sealed class Entry
    {
        public string Stamp;
        public string Hash;
        public long VerifiedUtc;
    }

    /// <summary>
    /// Field order mirrors BY_HANDLE_FILE_INFORMATION; Volume is the volume serial number and
    /// IdHigh/IdLow form the file index.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Info
    {
        public uint Attributes;
        public System.Runtime.InteropServices.ComTypes.FILETIME Created;
        public System.Runtime.InteropServices.ComTypes.FILETIME Accessed;
        public System.Runtime.InteropServices.ComTypes.FILETIME Written;
        public uint Volume;
        public uint SizeHigh;
        public uint SizeLow;
        public uint Links;
        public uint IdHigh;
        public uint IdLow;
    }

    /// <summary>
    /// Mirrors FILE_BASIC_INFO; the times are raw FILETIME values held as longs.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Basic
    {
        public long Created;
        public long Accessed;
        public long Written;
        public long Changed;
        public uint Attributes;
    }
}
