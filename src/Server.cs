using System;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

namespace ReefCharacters
{
    // Server side of the login gate: on a peer's PeerInfo the stored copy (or an empty answer for a
    // new character) is sent to it; copies pushed by clients are validated and stored, with dated
    // backups of the previous file.
    static class Server
    {
        internal static void Register(ZNetPeer peer)
        {
            peer.m_rpc.Register<ZPackage>(Transport.RpcProfile, (rpc, pkg) => OnProfile(rpc, pkg));
        }

        static ZNetPeer PeerOf(ZRpc rpc)
        {
            ZNet net = ZNet.instance;
            if (net == null)
                return null;
            // Peers are matched by their RPC object; a message from a connection not in the list
            // gives null.
            return net.GetPeers().FirstOrDefault(p => p != null && p.m_rpc == rpc);
        }

        static string HostOf(ZRpc rpc)
        {
            // An unreadable host gives an empty account id rather than an exception.
            try { return rpc.GetSocket()?.GetHostName() ?? ""; }
            catch (Exception) { return ""; }
        }

        /// <summary>
        /// Must build the same name as OnPeerInfo, or pushes and joins would use different files.
        /// </summary>
        static string FileNameFor(ZNetPeer peer)
        {
            // Account id plus the lowercased character name (peer.m_playerName).
            return Transport.ReefId(HostOf(peer.m_rpc)) + "_" + (peer.m_playerName ?? "").ToLower();
        }

        // <summary>Serializes the staging and replacement of character files, so two concurrent
        //          pushes never share the staging file.</summary>
        static readonly object fileLock = new object();

        static string FinalPath(string fileName)
        {
            return Transport.CharacterFolder + fileName + ".fch";
        }

        // <summary>True when the name is a single file name inside the character folder (no
        //          directory parts, no characters the file system refuses).</summary>
        static bool IsPlainFileName(string fileName)
        {
            // The name includes the player's chosen name; a separator or invalid character could
            // reach another folder or make the path unusable.
            return fileName.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 &&
                   fileName.IndexOf(Path.DirectorySeparatorChar) < 0 &&
                   fileName.IndexOf(Path.AltDirectorySeparatorChar) < 0;
        }

        static void OnProfile(ZRpc rpc, ZPackage pkg)
        {
            try
            {
                byte[] bytes = reassembler.Receive(rpc, pkg);
                // Chunk arrived, message not complete.
                if (bytes == null)
                    return;
                StoreProfile(rpc, bytes);
            }
            catch (Exception e)
            {
                ReefCharactersPlugin.Log.LogError("Reef_Profile from " + Transport.ReefId(HostOf(rpc)) + ": " + e);
            }
        }

        static readonly Transport.Reassembler reassembler = new Transport.Reassembler();

        static void StoreProfile(ZRpc rpc, byte[] bytes)
        {
            string who = Transport.ReefId(HostOf(rpc));
            ZNetPeer peer = PeerOf(rpc);
            // m_uid is 0 until the peer's PeerInfo is handled; pushes before that have no known
            // name to store under.
            if (peer == null || peer.m_uid == 0L)
            {
                ReefCharactersPlugin.Log.LogWarning("rejected profile from " + who + ": peer not logged in");
                return;
            }
            // An empty push would otherwise replace a stored copy with nothing.
            if (bytes.Length == 0)
            {
                ReefCharactersPlugin.Log.LogWarning("rejected profile from " + who + ": empty");
                return;
            }
            if (string.IsNullOrEmpty(peer.m_playerName))
            {
                ReefCharactersPlugin.Log.LogWarning("rejected profile from " + who + ": no player name yet");
                return;
            }
            string fileName = FileNameFor(peer);
            if (!IsPlainFileName(fileName))
            {
                ReefCharactersPlugin.Log.LogWarning("rejected profile from " + who + ": player name is not usable as a file name");
                return;
            }
            // Incoming copies get a prefix so the vanilla loader can check them by name without
            // touching the stored file.
            string incomingName = "reef-incoming_" + fileName;
            string folder = Transport.CharacterFolder;
            string incoming = folder + incomingName + ".fch";
            string final = FinalPath(fileName);
            // Held across write, check, backup and move, so two pushes for the same character
            // never interleave.
            lock (fileLock)
            {
                try
                {
                    Directory.CreateDirectory(folder);
                    // Always Local: the server keeps its files on disk.
                    Transport.WriteProfileFile(incoming, bytes, FileHelpers.FileSource.Local);

                    // A copy the vanilla loader cannot parse must not end up at its final name,
                    // where it would replace a good previous copy.
                    var check = new PlayerProfile(incomingName, FileHelpers.FileSource.Local);
                    if (!check.Load())
                    {
                        ReefCharactersPlugin.Log.LogWarning($"rejected profile from {who}: vanilla loader refused the bytes ({bytes.Length} B)");
                        return;
                    }
                    // Names are compared case-insensitively (FileNameFor lowercases the name).
                    string saved = (check.GetName() ?? "").ToLower();
                    // A client may only store the character it logged in with; a copy with another
                    // name is rejected.
                    if (saved != peer.m_playerName.ToLower())
                    {
                        ReefCharactersPlugin.Log.LogWarning($"rejected profile from {who}: name mismatch (profile '{saved}', peer '{peer.m_playerName.ToLower()}')");
                        return;
                    }

                    // The backup is taken from the stored file before it is deleted; if Backup
                    // throws, the stored file stays as it was.
                    if (File.Exists(final))
                    {
                        Backup(fileName, final);
                        File.Delete(final);
                    }
                    // Move only after the delete, since File.Move fails when the target exists.
                    File.Move(incoming, final);
                    ReefCharactersPlugin.Log.LogInfo($"saved {fileName}.fch ({bytes.Length} B) from {who}");
                }
                catch (Exception e)
                {
                    ReefCharactersPlugin.Log.LogError($"rejected profile from {who}: {e.GetType().Name}: {e.Message}");
                }
                finally
                {
                    // Removes the incoming file after every rejection and failure; after a
                    // successful Move it is already gone.
                    try { if (File.Exists(incoming)) File.Delete(incoming); }
                    catch (Exception) { }
                }
            }
        }

        // <summary>Dated backup: target datetime.fch, same-second collision: datetime-2.fch, then
        //          -3. Then prune to BackupsToKeep per character, oldest first by name.</summary>
        static void Backup(string fileName, string finalPath)
        {
            // One folder per character file name, so pruning never touches another character's
            // backups.
            string folder = Path.Combine(Transport.CharacterFolder, "backups", fileName);
            Directory.CreateDirectory(folder);

            // A new dated copy at most every BackupIntervalMinutes per character. 0 = a copy
            // before every overwrite; saves in between overwrite the file without a backup copy.
            int interval = ReefCharactersPlugin.BackupIntervalMinutes.Value;
            if (interval > 0)
            {
                // Ordinal order on "yyyy-MM-ddTHH-mm-ss" names is time order, so the last one is
                // the newest.
                string latest = Directory.GetFiles(folder, "*.fch")
                    .Select(Path.GetFileNameWithoutExtension)
                    .OrderBy(f => f, StringComparer.Ordinal).LastOrDefault();
                // 19 is the length of the stamp; a "-2" suffix after it is ignored by Substring.
                if (latest != null && latest.Length >= 19 &&
                    DateTime.TryParseExact(latest.Substring(0, 19), "yyyy-MM-ddTHH-mm-ss",
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime at) &&
                    DateTime.Now - at >= TimeSpan.Zero &&
                    DateTime.Now - at < TimeSpan.FromMinutes(interval))
                {
                    ReefCharactersPlugin.Log.LogInfo($"backup {fileName} skipped: last one {latest} is under {interval} min old");
                    return;
                }
            }

            string stamp = DateTime.Now.ToString("yyyy-MM-ddTHH-mm-ss");
            string target = Path.Combine(folder, stamp + ".fch");
            // Example: a second copy in the same second becomes <stamp>-2.fch, a third
            // <stamp>-3.fch.
            for (int n = 2; File.Exists(target); n++)
                target = Path.Combine(folder, stamp + "-" + n + ".fch");
            File.Copy(finalPath, target);

            int keep = Math.Max(1, ReefCharactersPlugin.BackupsToKeep.Value);
            // Sorted by name, oldest first; the copy just made sorts last and is not pruned while
            // keep is at least 1.
            var all = Directory.GetFiles(folder, "*.fch").OrderBy(Path.GetFileNameWithoutExtension, StringComparer.Ordinal).ToList();
            while (all.Count > keep)
            {
                try { File.Delete(all[0]); }
                catch (Exception e) { ReefCharactersPlugin.Log.LogWarning("backup prune: " + e.Message); }
                // Removed from the list even if the delete failed, so the loop always ends.
                all.RemoveAt(0);
            }
            ReefCharactersPlugin.Log.LogInfo($"backup {fileName}/{Path.GetFileName(target)} ({all.Count}/{keep})");
        }

        // <summary>Refusal code for a second character on an account that already has one.</summary>
        internal const int ErrSecondCharacter = 700001;

        // <summary>A peer's PeerInfo on the server: send the stored copy, an empty answer for a new
        //          character, or refuse a second character when one character per account is
        //          enforced.</summary>
        internal static void OnPeerInfo(ZNet net, ZRpc rpc)
        {
            // Before login completes there is no uid or name to pick a file by.
            ZNetPeer peer = PeerOf(rpc);
            if (peer == null || peer.m_uid == 0L)
                return;
            string host = HostOf(rpc);
            string account = Transport.ReefId(host);
            // Lowercased as in FileNameFor, so joins and pushes use the same file.
            string name = (peer.m_playerName ?? "").ToLower();
            string fileName = account + "_" + name;
            if (!IsPlainFileName(fileName))
            {
                ReefCharactersPlugin.Log.LogWarning($"join of {account}: player name is not usable as a file name");
                return;
            }

            string finalPath = FinalPath(fileName);
            try
            {
                if (!File.Exists(finalPath))
                {
                    // Admins may keep several characters even when the rule is on.
                    if (ReefCharactersPlugin.OneCharacterPerAccount.Value && !net.IsAdmin(host))
                    {
                        // Any stored file for this account counts, whatever its character name.
                        var others = Directory.Exists(Transport.CharacterFolder)
                            ? Directory.GetFiles(Transport.CharacterFolder, account + "_*.fch")
                                .Select(Path.GetFileNameWithoutExtension)
                                .Where(n => !n.Contains("_backup_"))
                                .ToList()
                            : null;
                        if (others != null && others.Count > 0)
                        {
                            // The error is queued before the disconnect.
                            rpc.Invoke("Error", ErrSecondCharacter);
                            ReefCharactersPlugin.Log.LogInfo($"refused {account}: second character '{name}' (has {string.Join(", ", others)})");
                            net.Disconnect(peer);
                            return;
                        }
                    }
                    // A null payload is sent as an empty message, which the client reads as "no
                    // stored copy".
                    net.StartCoroutine(Transport.RunAsync(Transport.Send(peer, Transport.RpcProfileLoad, null)));
                    ReefCharactersPlugin.Log.LogInfo($"no profile for {fileName}, new character accepted");
                    return;
                }
                byte[] bytes = Transport.ReadProfileFile(finalPath, FileHelpers.FileSource.Local);
                net.StartCoroutine(Transport.RunAsync(Transport.Send(peer, Transport.RpcProfileLoad, bytes)));
                ReefCharactersPlugin.Log.LogInfo($"sent {fileName}.fch ({bytes.Length} B) to {account}");
            }
            catch (Exception e)
            {
                // Logged and the answer held back: the client keeps waiting until its timeout.
                ReefCharactersPlugin.Log.LogError($"join of {fileName}: {e}");
            }
        }
    }
}
