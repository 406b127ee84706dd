using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ReefCharacters
{
    // The two messages and their chunking.
    internal static class Transport
    {
        internal const string RpcProfile       = "Reef_Profile";
        internal const string RpcProfileLoad   = "Reef_ProfileLoad";
        /// <summary>
        /// Each fragment carries at most this many bytes of the deflated payload. The reassembler
        /// drops any part larger than this, so the sender and receiver must agree on it.
        /// </summary>
        internal const int    ChunkSize        = 250 * 1000;           // of compressed bytes
        internal const int    SendQueueLimit   = 20000;                // queued bytes before we yield
        internal const float  SendTimeoutSeconds = 30f;
        internal const float  CacheExpirySeconds = 60f;

        // Nothing here is a real profile above this size, on disk or on the wire.
        private const int MaxProfileBytes = 64 * 1024 * 1024;
        /// <summary>
        /// This is the largest count a 64 MiB payload could need, plus slack. For example, 67108864
        /// / 250000 = 268, so the limit is 270. Anything above it is rejected before memory is set
        /// aside for it.
        /// </summary>
        private const int MaxFragments = MaxProfileBytes / ChunkSize + 2;

        // A host name made only of digits is taken as a SteamID and gets the "Steam_" prefix;
        // any other name is used as it is.
        private static readonly Regex Digits = new Regex(@"^\d+$", RegexOptions.Compiled);

        internal static string ReefId(string hostName)
        {
            if (string.IsNullOrEmpty(hostName)) return "Unknown";
            if (!Digits.IsMatch(hostName)) return hostName;
            return "Steam_" + hostName;
        }

        internal static string CharacterFolder
        {
            get { return SaveSystem.GetCharacterFolderPath(FileHelpers.FileSource.Local); }
        }

        internal static byte[] Deflate(byte[] data)
        {
            using (var ms = new MemoryStream())
            {
                using (var ds = new DeflateStream(ms, CompressionLevel.Optimal, leaveOpen: true))
                    ds.Write(data, 0, data.Length);
                return ms.ToArray();
            }
        }

        internal static byte[] Inflate(byte[] data)
        {
            using (var inStream = new MemoryStream(data))
            using (var ds = new DeflateStream(inStream, CompressionMode.Decompress))
            using (var outStream = new MemoryStream())
            {
                ds.CopyTo(outStream);
                return outStream.ToArray();
            }
        }

        // Like Inflate, but stops with InvalidDataException once the output would pass the limit.
        private static byte[] InflateCapped(byte[] data, int limit)
        {
            using (var inStream = new MemoryStream(data))
            using (var ds = new DeflateStream(inStream, CompressionMode.Decompress))
            using (var outStream = new MemoryStream())
            {
                var buffer = new byte[81920];
                int read;
                while ((read = ds.Read(buffer, 0, buffer.Length)) > 0)
                {
                    if (outStream.Length + read > limit)
                        throw new InvalidDataException($"inflated payload exceeds {limit} bytes");
                    outStream.Write(buffer, 0, read);
                }
                return outStream.ToArray();
            }
        }

        /// <summary>
        /// Seeding from the clock makes ids from one session unlikely to match ids from an earlier
        /// run. The receiver keys on id and sender, so a stale entry still in its cache is not
        /// mixed with a new transfer.
        /// </summary>
        private static long packageCounter = DateTime.UtcNow.Ticks;

        // Each step yields true after a fragment went out and false while the peer's send queue
        // is too full, so the caller can wait or flush between steps.
        internal static IEnumerable<bool> Send(
            ZNetPeer peer, string rpcName, byte[] payload)
        {
            long id = ++packageCounter;

            // An empty payload goes out uncompressed as a single package with a count of zero,
            // which the reassembler answers with an empty array.
            if (payload == null || payload.Length == 0)
            {
                var empty = new ZPackage();
                empty.Write(id);
                empty.Write(0);
                empty.Write(0);
                empty.Write(Array.Empty<byte>());
                peer.m_rpc.Invoke(rpcName, new object[] { empty });
                yield return true;
                yield break;
            }

            var data = Deflate(payload);
            // This is ceiling division on a non-empty array. For example, 600000 bytes give 1 +
            // 599999/250000 = 3 fragments.
            int fragments = 1 + (data.Length - 1) / ChunkSize;
            // A single deadline covers the whole transfer, not each fragment, so a queue that
            // keeps refilling still ends the send after 30 s.
            float deadline = Time.realtimeSinceStartup + SendTimeoutSeconds;
            for (int fragment = 0; fragment < fragments; fragment++)
            {
                // A null or closed socket leaves this wait loop, and the check below then stops
                // the send instead of spinning until the deadline.
                while (peer.m_socket != null && peer.m_socket.IsConnected()
                    && peer.m_socket.GetSendQueueSize() > SendQueueLimit)
                {
                    if (Time.realtimeSinceStartup > deadline)
                    {
                        ReefCharactersPlugin.Log.LogWarning(
                            $"{rpcName}: send queue never drained in {SendTimeoutSeconds:0} s, giving up after {fragment}/{fragments} fragments");
                        yield break;
                    }
                    yield return false;
                }
                if (peer.m_socket == null || !peer.m_socket.IsConnected())
                {
                    ReefCharactersPlugin.Log.LogWarning(
                        $"{rpcName}: peer disconnected after {fragment}/{fragments} fragments");
                    yield break;
                }
                var package = new ZPackage();
                package.Write(id);
                package.Write(fragment);
                package.Write(fragments);
                package.Write(data.Skip(ChunkSize * fragment).Take(ChunkSize).ToArray());
                peer.m_rpc.Invoke(rpcName, new object[] { package });
                yield return true;
            }
        }

        // Runs the steps as a coroutine, waiting a frame whenever the send queue is full.
        internal static System.Collections.IEnumerator RunAsync(IEnumerable<bool> steps)
        {
            foreach (bool sent in steps)
            {
                if (!sent)
                    yield return null;
            }
        }

        // Runs the steps on the calling thread, flushing the socket and sleeping briefly whenever
        // the send queue is full, and flushing once more at the end.
        internal static void RunSync(IEnumerable<bool> steps, ISocket socket)
        {
            foreach (bool sent in steps)
            {
                if (!sent)
                {
                    // Flush failures are ignored because the loop only needs the queue to drain. A
                    // dead socket is caught by the connection check inside Send.
                    try
                    {
                        if (socket != null)
                            socket.Flush();
                    }
                    catch (Exception)
                    {
                    }
                    // This blocks the calling thread, so it should only be used where a coroutine
                    // cannot run, such as during shutdown.
                    System.Threading.Thread.Sleep(10);
                }
            }
            try
            {
                if (socket != null)
                    socket.Flush();
            }
            catch (Exception)
            {
            }
        }

        // Entries expire on their own. Keyed by the sender's hash code plus the package id.
        internal sealed class Reassembler
        {
            private sealed class Entry
            {
                public int Total;
                public float Expires;
                public readonly SortedDictionary<int, byte[]> Parts = new SortedDictionary<int, byte[]>();
            }

            private readonly Dictionary<string, Entry> cache = new Dictionary<string, Entry>();

            // Null until the last fragment arrives.
            public byte[] Receive(ZRpc sender, ZPackage pkg)
            {
                float now = Time.realtimeSinceStartup;
                // Expired entries are pruned on every receive, so transfers that never complete
                // are only dropped once any further package arrives.
                foreach (string key in cache.Where(kv => kv.Value.Expires < now).Select(kv => kv.Key).ToList())
                    cache.Remove(key);

                long packageId = pkg.ReadLong();
                int index = pkg.ReadInt();
                int count = pkg.ReadInt();
                byte[] part = pkg.ReadByteArray();
                // An empty payload is sent with a count of zero.
                if (count <= 0)
                    return Array.Empty<byte>();
                if (count > MaxFragments || index < 0 || index >= count
                    || part == null || part.Length > ChunkSize)
                    return null;

                // The key uses the sender's hash code, so two distinct senders with equal hash
                // codes and the same id would share an entry. The expiry is fixed when the entry
                // is created and is not extended as parts arrive.
                string cacheKey = sender.GetHashCode().ToString() + ":" + packageId;
                if (!cache.TryGetValue(cacheKey, out var entry))
                {
                    entry = new Entry { Total = count, Expires = now + CacheExpirySeconds };
                    cache[cacheKey] = entry;
                }
                // A fragment whose count disagrees with the first one seen for this key is
                // dropped. The entry itself is left alone.
                if (entry.Total != count)
                    return null;
                // Repeated indices overwrite, so duplicates never count twice toward completion.
                // The sorted keys join the parts in index order.
                entry.Parts[index] = part;
                if (entry.Parts.Count < entry.Total)
                    return null;
                cache.Remove(cacheKey);
                // Inflation is capped because the combined compressed size alone does not bound
                // the output. A corrupt or oversized stream throws InvalidDataException to the
                // caller.
                return InflateCapped(entry.Parts.Values.SelectMany(a => a).ToArray(), MaxProfileBytes);
            }
        }

        // Writes the payload with its length, followed by its hash with the hash's length.
        internal static void WriteProfileFile(string path, byte[] bytes, FileHelpers.FileSource source)
        {
            // The hash is taken over the uncompressed payload bytes. It is written after them in
            // the layout the game's own profile reader expects.
            var hash = new ZPackage(bytes).GenerateHash();

            var fileWriter = new FileWriter(path,
                Splatform.CloudStorageFileGrouping.CurrentUser,
                FileHelpers.FileHelperType.Binary,
                source);
            fileWriter.m_binary.Write(bytes.Length);
            fileWriter.m_binary.Write(bytes);
            fileWriter.m_binary.Write(hash.Length);
            fileWriter.m_binary.Write(hash);
            fileWriter.Finish();

            // Finish only reports its outcome through Status, so a failed write would pass
            // silently without this check.
            if (fileWriter.Status != FileWriter.WriterStatus.CloseSucceeded)
                throw new IOException($"FileWriter status {fileWriter.Status} for {path}");
        }

        internal static byte[] ReadProfileFile(string path, FileHelpers.FileSource source)
        {
            var reader = new FileReader(path, source, FileHelpers.FileHelperType.Binary);
            try
            {
                int length = reader.m_binary.ReadInt32();
                // Nothing here is a real profile at an implausible size, and checking before the read
                // keeps a corrupt prefix from asking for gigabytes.
                if (length <= 0 || length > MaxProfileBytes)
                    throw new IOException($"implausible profile length {length}");
                // ReadBytes may return fewer bytes than asked at end of file. The trailing hash is
                // not read or checked here.
                return reader.m_binary.ReadBytes(length);
            }
            finally
            {
                reader.Dispose();
            }
        }
    }
}
