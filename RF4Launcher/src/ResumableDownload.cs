/*
 * Downloads a file of known size and SHA-256 into a .part file beside the destination, and moves
 * it into place only after the hash matches. Files of 16 MiB or more are fetched as four byte
 * ranges in parallel, with each range's progress kept in a JSON state file so that an interrupted
 * run resumes from the saved offsets. A server that answers a range request with a full 200
 * response is read sequentially instead. A .lock file held for the whole run keeps two fetches of
 * one destination apart, and a verified result is recorded in FileDigestCache so later checks can
 * skip rereading it.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

internal static class ResumableDownload
{
    /// <summary>
    /// Saved beside the part file. Done[i] counts the bytes written from the start of range i, and
    /// a saved state is reused only when Format, Hash, Size and the range count all match.
    /// </summary>
    internal sealed class State
    {
        public int Format;
        public string Hash;
        public long Size;
        public long[] Done;
    }

    /// <summary>
    /// InvalidDataException derives from IOException, so it is rethrown first to keep verification
    /// failures distinct. Other I/O and web errors are wrapped in an IOException carrying the
    /// label, and the part file is left for a later retry.
    /// </summary>
    internal static void Fetch(string url, string destination, long size, string hash,
        string label, Action<string> status)
    {
        string source = DownloadSource.Resolve(url);
        try { FetchCore(source, destination, size, hash, label, status); }
        catch (InvalidDataException) { throw; }
        catch (Exception exception) when (
            exception is IOException || exception is WebException)
        {
            throw new IOException("下载服务器暂不可用，已保留断点；请稍后重试 · "
                + label, exception);
        }
    }

    static void FetchCore(string url, string destination, long size, string hash,
        string label, Action<string> status)
    {
        // Size must be positive and hash must be 64 lowercase hex characters.
        if (size < 1 || !Regex.IsMatch(hash ?? "", "^[a-f0-9]{64}$"))
            throw new InvalidDataException("下载参数无效");
        Directory.CreateDirectory(Path.GetDirectoryName(destination));
        // Opened with FileShare.None, so a concurrent fetch to the same destination fails here
        // with an IOException.
        using (new FileStream(destination + ".lock", FileMode.OpenOrCreate,
            FileAccess.ReadWrite, FileShare.None))
        {
            // An existing file of the right size whose digest (possibly a cached one) matches is
            // kept, and no request is made.
            if (File.Exists(destination) && new FileInfo(destination).Length == size
                && FileDigestCache.Digest(destination, true, false) == hash)
            {
                status("使用已下载的" + label);
                return;
            }
            string part = destination + ".part";
            string meta = part + ".json";
            // Two attempts: a hash mismatch deletes the part and state files and starts over once
            // before giving up.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                // Files of 16 MiB or more get four ranges and smaller ones get one. The count
                // depends only on size, so it is the same on resume.
                int chunks = size >= 16777216 ? 4 : 1;
                State state = new State { Format = 1, Hash = hash, Size = size,
                    Done = new long[chunks] };
                try
                {
                    // Saved state is trusted only if the part file already has its full length and
                    // each Done value lies between 0 and its range length. Any read or parse error
                    // keeps the fresh zeroed state.
                    if (File.Exists(meta) && File.Exists(part)
                        && new FileInfo(part).Length == size)
                    {
                        State saved = Program.Json.Deserialize<State>(File.ReadAllText(meta));
                        if (saved != null && saved.Format == 1 && saved.Hash == hash
                            && saved.Size == size && saved.Done != null
                            && saved.Done.Length == chunks
                            && saved.Done.Select((v, i) => v >= 0
                                && v <= End(size, chunks, i) - Start(size, chunks, i) + 1)
                                .All(x => x)) state = saved;
                    }
                }
                catch { }
                object gate = new object();
                System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
                long startValue = state.Done.Sum();
                // OpenOrCreate plus SetLength preallocates the file without discarding bytes
                // already downloaded.
                using (FileStream create = new FileStream(part, FileMode.OpenOrCreate,
                    FileAccess.Write, FileShare.ReadWrite)) create.SetLength(size);
                Action save = () => { lock (gate) Program.Save(meta, Program.Json.Serialize(state)); };
                // Writes the chosen state at once, so the state file matches the offsets used from
                // here on.
                save();
                // For example, resuming with 8 MiB done of 32 MiB reports 25%.
                status((startValue > 0 ? "继续下载" : "下载") + label + " · "
                    + startValue * 100 / size + "%");
                ServicePoint point = ServicePointManager.FindServicePoint(new Uri(url));
                // Raises the per-host connection limit so that all four ranges can be open at
                // once.
                point.ConnectionLimit = Math.Max(point.ConnectionLimit, 4);
                // Throttled to once per 500 ms, and run under gate because the ranges update Done
                // concurrently.
                Action report = () =>
                {
                    lock (gate)
                    {
                        if (clock.ElapsedMilliseconds < 500)
                            return;
                        long done = state.Done.Sum();
                        status("下载" + label + " · " + done * 100 / size + "% · "
                            + (done / 1048576) + "/" + (size / 1048576) + " MB");
                        clock.Restart();
                    }
                };
                try
                {
                    Parallel.For(0, chunks, new ParallelOptions
                    {
                        MaxDegreeOfParallelism = 4
                    }, i =>
                    {
                        // Each range resumes at start + Done[i] and gets up to three tries.
                        long start = Start(size, chunks, i), end = End(size, chunks, i);
                        int attempts = 0;
                        while (state.Done[i] < end - start + 1)
                        {
                            if (attempts >= 3)
                                throw new IOException("下载中断，已保留进度，请重试：" + label);
                            long position = start + state.Done[i];
                            string routed = null;
                            // NoRanges and InvalidDataException both derive from IOException, so
                            // the catches below rethrow them before the retry filter can treat
                            // them as retryable.
                            try
                            {
                                routed = EndpointRoutes.Resolve(url, 8443)
                                    .GetAwaiter().GetResult();
                                HttpWebRequest request = Request(routed);
                                // Asks only for the bytes this range still lacks.
                                request.AddRange(position, end);
                                using (HttpWebResponse response =
                                    (HttpWebResponse)request.GetResponse())
                                {
                                    // A 200 reply means the server ignored Range; NoRanges ends
                                    // the parallel loop and triggers the sequential fallback.
                                    if (response.StatusCode == HttpStatusCode.OK)
                                        throw new NoRanges();
                                    // Status, length and Content-Range must match exactly. For
                                    // example, one range over a 100-byte file resuming at 30 must
                                    // answer with "bytes 30-99/100" and a length of 70.
                                    if (response.StatusCode != HttpStatusCode.PartialContent
                                        || response.ContentLength != end - position + 1
                                        || response.Headers["Content-Range"]
                                            != "bytes " + position + "-" + end + "/" + size)
                                        throw new InvalidDataException("下载分段范围不匹配");
                                    using (Stream input = response.GetResponseStream())
                                    // Unbuffered (a buffer of 1), so every byte counted in
                                    // Done, which any range may save, is already in the file.
                                    using (FileStream output = new FileStream(part,
                                        FileMode.Open, FileAccess.Write, FileShare.ReadWrite,
                                        1))
                                    {
                                        output.Position = position;
                                        byte[] buffer = new byte[1048576];
                                        long unsaved = 0;
                                        try
                                        {
                                            while (state.Done[i] < end - start + 1)
                                            {
                                                // Reads no more than the range still needs, so a
                                                // longer body is never written into the next range.
                                                int read = input.Read(buffer, 0,
                                                    (int)Math.Min(buffer.Length,
                                                        end - start + 1 - state.Done[i]));
                                                // A stream that ends before the range is complete
                                                // counts as a failed try; bytes already written stay
                                                // counted.
                                                if (read == 0)
                                                    throw new IOException("下载连接提前结束");
                                                output.Write(buffer, 0, read);
                                                // Updated under gate because save and report
                                                // serialize and sum the same array from other
                                                // threads.
                                                lock (gate) state.Done[i] += read;
                                                unsaved += read;
                                                report();
                                                // Saves progress every 8 MiB, and again in finally;
                                                // it never runs ahead of what has been written.
                                                if (unsaved >= 8388608)
                                                {
                                                    output.Flush();
                                                    save();
                                                    unsaved = 0;
                                                }
                                            }
                                        }
                                        finally { output.Flush(); save(); }
                                    }
                                }
                            }
                            catch (NoRanges) { throw; }
                            catch (InvalidDataException) { throw; }
                            catch (Exception exception) when (
                                exception is IOException || exception is WebException)
                            {
                                // Failures that EndpointRoutes classifies as network failures are
                                // reported for the routed address and then retried. Other
                                // WebExceptions propagate at once, while other IOExceptions are
                                // retried.
                                if (routed != null && EndpointRoutes.NetworkFailure(exception))
                                    EndpointRoutes.Failure(routed, 8443);
                                else if (exception is WebException)
                                    throw;
                                // The third failed try of a range gives up, and the saved progress
                                // is kept.
                                if (attempts >= 2)
                                    throw new IOException("下载中断，已保留进度：" + label, exception);
                            }
                            attempts++;
                        }
                    });
                }
                catch (AggregateException exception)
                {
                    // Any NoRanges among the range failures switches to the sequential download,
                    // even if other ranges also failed. Otherwise the first inner error is
                    // rethrown as an IOException, which is why a range mismatch reaches the caller
                    // as an IOException.
                    if (!exception.Flatten().InnerExceptions.Any(x => x is NoRanges))
                        throw new IOException("下载未完成，已保存断点：" + label,
                            exception.Flatten().InnerExceptions[0]);
                    status("下载" + label + " · 此线路不支持分段，使用普通下载");
                    // Rewrites the whole part file from a single plain request.
                    Sequential(url, part, size, label, status);
                }
                status("校验下载 · " + label);
                // FileShare.Delete lets Replace or Move act on the part file while this handle
                // stays open, so RecordVerified can still take the stamp of the moved file through
                // it. Forcing the digest keeps any cached entry for the part path from being used.
                using (FileStream source = new FileStream(part, FileMode.Open,
                    FileAccess.Read, FileShare.Read | FileShare.Delete))
                if (source.Length == size && FileDigestCache.Digest(source, part, true, true,
                    s => status("校验下载 · " + label + " · " + s)) == hash)
                {
                    if (File.Exists(destination))
                        File.Replace(part, destination, null);
                    else
                        File.Move(part, destination);
                    // Records the moved file under the destination key, then drops the state file
                    // and persists the cache.
                    FileDigestCache.RecordVerified(source, destination, true, hash);
                    if (File.Exists(meta))
                        File.Delete(meta);
                    FileDigestCache.Flush();
                    return;
                }
                // A mismatch discards the part and state files, so the next attempt downloads
                // everything again; the destination is not touched.
                File.Delete(part);
                if (File.Exists(meta))
                    File.Delete(meta);
                status("下载校验不符，重新获取 · " + label);
            }
            // Reached after both attempts fail verification; any existing destination is left as
            // it was.
            throw new InvalidDataException("资源下载校验失败，原文件保留：" + label);
        }
    }

    /// <summary>
    /// Splits size into count near-equal inclusive ranges; for example, size 10 in 4 ranges gives
    /// 0-1, 2-4, 5-6 and 7-9.
    /// </summary>
    static long Start(long size, int count, int i) { return size * i / count; }
    static long End(long size, int count, int i) { return size * (i + 1) / count - 1; }
    /// <summary>
    /// Uses no proxy, follows no redirects and turns off decompression, so the reply comes from the
    /// routed address and its length counts the file's own bytes. Connects and reads time out after
    /// 30 seconds.
    /// </summary>
    static HttpWebRequest Request(string url)
    {
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
        request.Proxy = null;
        request.AllowAutoRedirect = false;
        request.Timeout = 30000;
        request.ReadWriteTimeout = 30000;
        request.AutomaticDecompression = DecompressionMethods.None;
        DownloadSource.Configure(request);
        return request;
    }

    /// <summary>
    /// Marker thrown when a range request gets a full 200 reply.
    /// </summary>
    sealed class NoRanges : IOException { }

    /// <summary>
    /// Create truncates the part file, so all partial ranges are discarded and the whole file is
    /// written again. The reply must be a 200 with Content-Length equal to size, and the byte count
    /// must end exactly at size.
    /// </summary>
    static void Sequential(string url, string path, long size, string label,
        Action<string> status)
    {
        using (HttpWebResponse response = (HttpWebResponse)Request(
            EndpointRoutes.Resolve(url, 8443).GetAwaiter().GetResult()).GetResponse())
        {
            if (response.StatusCode != HttpStatusCode.OK
                || response.ContentLength != size)
                throw new InvalidDataException("下载长度不符");
            using (Stream input = response.GetResponseStream())
            using (FileStream output = new FileStream(path, FileMode.Create,
                FileAccess.Write, FileShare.None))
            {
                byte[] buffer = new byte[1048576];
                long done = 0;
                int read;
                System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    done += read;
                    if (done > size)
                        throw new InvalidDataException("下载长度超限");
                    output.Write(buffer, 0, read);
                    if (clock.ElapsedMilliseconds >= 500)
                    {
                        status("下载" + label + " · " + done * 100 / size + "%");
                        clock.Restart();
                    }
                }
                if (done != size)
                    throw new IOException("普通下载未完成");
            }
        }
    }
}
