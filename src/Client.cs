using System;
using System.IO;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ReefCharacters
{
    // Client side: the login gate. After the connection is established the client waits for the
    // server's message with the stored character copy; until then the vanilla respawn flow is held
    // back (Patches.GameUpdateRespawn). On ConnectionStatus.Local and on a dedicated server everything
    // stays vanilla.
    static class Client
    {
        /// <summary>
        /// Refusal codes are passed as a ZNet.ConnectionStatus value, so they must stay out of the
        /// range of the real statuses; ErrorText maps them back to dialog text.
        /// </summary>
        internal const int ErrLocalProgress = 700002;
        internal const int ErrServerCopyCorrupt = 700003;
        internal const int ErrTimeout = 700004;

        /// <summary>
        /// Idle: no gate running; WaitingServer: respawn held back; Ready: copy applied, pushes and
        /// extra saves allowed; Refused: saves skipped and the session ends.
        /// </summary>
        internal enum State { Idle, WaitingServer, Ready, Refused }
        internal static State state = State.Idle;

        // <summary>Time of the last copy pushed to the server: BeforeSocketClose only waits for the
        //          send queue when a push was recent. Set by OnSaved.</summary>
        static float lastPushTime = -1e9f;

        /// <summary>
        /// Messages arrive in chunks; Receive returns null until the last chunk of a message is in.
        /// </summary>
        static readonly Transport.Reassembler reassembler = new Transport.Reassembler();
        static readonly FieldInfo connectionStatusField =
            AccessTools.Field(typeof(ZNet), "m_connectionStatus");
        static readonly FieldInfo worldDataField =
            AccessTools.Field(typeof(PlayerProfile), "m_worldData");
        /// <summary>
        /// Set when waiting starts; UpdateRespawnPrefix measures the timeout from it.
        /// </summary>
        static float waitingSince;
        /// <summary>
        /// Set by inventory or skill changes, cleared by a push; periodic saves only happen while
        /// it is set.
        /// </summary>
        static bool dirty;
        /// <summary>
        /// Realtime at which Tick saves; -1 (any value not above 0) means no save is scheduled.
        /// </summary>
        static float saveAt = -1f;
        /// <summary>
        /// Also set when the server copy is applied, so the first periodic save counts from that
        /// moment.
        /// </summary>
        static float lastSaveTime;
        /// <summary>
        /// Floor between two extra saves, whatever triggered them.
        /// </summary>
        const float MinSecondsBetweenSaves = 10f;

        /// <summary>
        /// Clears the session flags; lastSaveTime and lastPushTime are kept.
        /// </summary>
        internal static void Reset()
        {
            state = State.Idle;
            dirty = false;
            saveAt = -1f;
        }

        internal static void Register(ZNetPeer peer)
        {
            peer.m_rpc.Register<ZPackage>(Transport.RpcProfileLoad,
                (rpc, pkg) => OnProfileLoad(rpc, pkg));
        }

        // <summary>First PeerInfo of a connection (ConnectionStatus Connected): start waiting for
        //          the server's character copy unless it was already handled.</summary>
        internal static void OnPeerInfo()
        {
            // Only a real client connection runs the gate; Local play and failed connections stay
            // vanilla.
            if (ZNet.GetConnectionStatus() != ZNet.ConnectionStatus.Connected)
                return;
            // The copy can be applied before the first PeerInfo; going back to WaitingServer here
            // would hold the respawn until the timeout.
            if (state == State.Ready || state == State.Refused)
            {
                ReefCharactersPlugin.Log.LogInfo($"connected, server copy already handled ({state})");
                return;
            }
            state = State.WaitingServer;
            // Realtime, so a paused or slowed game still runs out the timeout.
            waitingSince = Time.realtimeSinceStartup;
            ReefCharactersPlugin.Log.LogInfo("connected, waiting for the server copy of the character");
        }

        static void OnProfileLoad(ZRpc rpc, ZPackage pkg)
        {
            try
            {
                byte[] bytes = reassembler.Receive(rpc, pkg);
                // Not the last chunk yet.
                if (bytes == null)
                    return;
                Apply(bytes);
            }
            catch (Exception e)
            {
                ReefCharactersPlugin.Log.LogError("Reef_ProfileLoad: " + e);
                // Any failure while receiving or applying ends the session; the respawn must not
                // continue with an unknown profile.
                Fail(ErrServerCopyCorrupt);
            }
        }

        static int WorldDataCount(PlayerProfile profile)
        {
            // Reflection on a private field; if it is missing or unreadable the count is 0, which
            // makes IsFresh depend on m_firstSpawn alone.
            try { return (worldDataField?.GetValue(profile) as System.Collections.ICollection)?.Count ?? 0; }
            catch (Exception) { return 0; }
        }

        // <summary>A character that never spawned (m_firstSpawn still true) and never entered a
        //          world: nothing to lose.</summary>
        internal static bool IsFresh(PlayerProfile profile) =>
            profile.m_firstSpawn && WorldDataCount(profile) == 0;

        static void Apply(byte[] bytes)
        {
            // Only one copy per connection is applied; a second message after Ready or Refused is
            // ignored.
            if (state != State.WaitingServer && state != State.Idle)
            {
                ReefCharactersPlugin.Log.LogWarning($"Reef_ProfileLoad ignored in state {state}");
                return;
            }
            if (state == State.Idle)
                // A buffered message can arrive before the first PeerInfo. The copy is exactly the
                // message we were waiting for; apply it.
                ReefCharactersPlugin.Log.LogInfo("server copy arrived before PeerInfo (ServerSync buffering), applying now");

            PlayerProfile local = Game.instance?.GetPlayerProfile();
            if (local == null)
            {
                ReefCharactersPlugin.Log.LogWarning("Reef_ProfileLoad: no local profile object");
                return;
            }

            // An empty message is the server's answer for "no stored copy".
            if (bytes.Length == 0)
            {
                // Only a character with nothing to lose may start a server copy from scratch;
                // otherwise local progress would silently split from the server.
                if (IsFresh(local))
                {
                    state = State.Ready;
                    lastSaveTime = Time.realtimeSinceStartup;
                    ReefCharactersPlugin.Log.LogInfo("no server copy, new character accepted");
                }
                else
                {
                    ReefCharactersPlugin.Log.LogInfo("no server copy and the local character has progress: refused");
                    Fail(ErrLocalProgress);
                }
                return;
            }

            string path = local.GetPath();
            var source = local.m_fileSource;

            // Probe the bytes through the vanilla reader before touching the real file: a truncated
            // transfer must not replace a usable local character.
            string probeName = "reef-probe_" + local.GetFilename();
            string probePath = Transport.CharacterFolder + probeName + ".fch";
            try
            {
                Directory.CreateDirectory(Transport.CharacterFolder);
                // Always written as Local, whatever the real file's source, so the probe never
                // touches cloud storage.
                Transport.WriteProfileFile(probePath, bytes, FileHelpers.FileSource.Local);
                var probe = new PlayerProfile(probeName, FileHelpers.FileSource.Local);
                // A false Load means the bytes are not a readable profile; nothing has been
                // written to the real path yet.
                if (!probe.Load())
                {
                    ReefCharactersPlugin.Log.LogError(
                        $"server copy refused by the vanilla loader ({bytes.Length} B), local file untouched");
                    Fail(ErrServerCopyCorrupt);
                    return;
                }

                // Keep one copy of the local file from before the switch so nothing is
                // destroyed without trace.
                if (FileSourceHelper.IsLocal(source) && File.Exists(path) &&
                    !File.Exists(path + ".beforereef") && !IsFresh(local))
                {
                    // Made only once; later switches keep the first copy, so it always holds the
                    // last purely local state.
                    File.Copy(path, path + ".beforereef");
                    ReefCharactersPlugin.Log.LogInfo($"kept a one-time copy of the local file as {Path.GetFileName(path)}.beforereef");
                }

                // Written beside the target and swapped in by ReplaceOldFile, so a crash mid-write
                // leaves the old file at the real name.
                string staging = path + ".new";
                Transport.WriteProfileFile(staging, bytes, source);
                // The vanilla save dance: old -> .old, staging -> name.
                FileHelpers.ReplaceOldFile(path, staging, path + ".old",
                    Splatform.CloudStorageFileGrouping.Data, source);

                // Reloads the in-memory profile from the replaced file; the game keeps using this
                // object.
                if (!local.Load())
                {
                    // Should not happen: the probe read the same bytes with the same reader.
                    if (FileSourceHelper.IsLocal(source) && File.Exists(path + ".old"))
                    {
                        try
                        {
                            // Only for Local files; a cloud-backed file has no .old on disk to
                            // copy back.
                            File.Copy(path + ".old", path, true);
                        }
                        catch (Exception e)
                        {
                            ReefCharactersPlugin.Log.LogWarning("restore .old: " + e.Message);
                        }
                    }
                    ReefCharactersPlugin.Log.LogError(
                        $"server copy written but Load() failed — previous local file restored from {Path.GetFileName(path)}.old");
                    Fail(ErrServerCopyCorrupt);
                    return;
                }

                // Ready enables pushes and extra saves; set only after the new file loaded.
                state = State.Ready;
                lastSaveTime = Time.realtimeSinceStartup;
                ReefCharactersPlugin.Log.LogInfo(
                    $"server copy loaded ({bytes.Length} B) for '{local.GetName()}'");
            }
            catch (Exception e)
            {
                ReefCharactersPlugin.Log.LogError("applying the server copy: " + e);
                Fail(ErrServerCopyCorrupt);
            }
            finally
            {
                // Runs on every exit path, including refusal, so no probe file is left next to
                // real characters.
                try { if (File.Exists(probePath)) File.Delete(probePath); }
                catch (Exception) { }
            }
        }

        // <summary>Refusal path: the error code is set as the connection status, the session
        //          is logged out, and the status is set again afterwards.</summary>
        static void Fail(int code)
        {
            // Set before Logout, so the save Logout triggers is skipped by SavePrefix and the
            // local file stays untouched.
            state = State.Refused;
            SetStatus(code);
            // The session is closed now: nothing local is at stake (save skipped) and the
            // connection has to end.
            try { Game.instance?.Logout(false, true); }
            catch (Exception e) { ReefCharactersPlugin.Log.LogWarning("logout: " + e.Message); }
            // Logout can reset the connection status; setting it again keeps the refusal code as
            // what the error dialog shows.
            SetStatus(code);
        }

        static void SetStatus(int code)
        {
            // Private static field set by reflection; the int is cast to the enum even though it
            // names no defined member.
            try { connectionStatusField.SetValue(null, (ZNet.ConnectionStatus)code); }
            catch (Exception e) { ReefCharactersPlugin.Log.LogWarning("connection status: " + e.Message); }
        }

        // <summary>Save while the connection was refused: skipped, the local file stays
        //          untouched.</summary>
        internal static bool SavePrefix(PlayerProfile profile)
        {
            // Outside Refused every save runs as vanilla.
            if (state != State.Refused)
                return true;
            var net = ZNet.instance;
            Game game = Game.instance;
            if (net == null || net.IsServer() || game == null)
                return true;
            // Only the active character's save is blocked; other profile saves pass.
            if (profile != game.GetPlayerProfile())
                return true;
            ReefCharactersPlugin.Log.LogInfo("save skipped: this connection was refused, the local file stays as it was");
            return false;
        }

        // <summary>Prefix on GameUpdateRespawn on an active client. WaitingServer holds the respawn
        //          back until the server's copy (or the refusal) arrives, or the timeout runs out.
        //          Returns false (skip) while still waiting.</summary>
        internal static bool UpdateRespawnPrefix()
        {
            var net = ZNet.instance;
            if (net == null || net.IsServer())
                return true;
            if (state != State.WaitingServer)
                return true;
            // Example: with the default 20 s, a wait that started at 100 s fails once realtime
            // passes 120 s.
            if (Time.realtimeSinceStartup - waitingSince > ReefCharactersPlugin.ProfileTimeout.Value)
            {
                ReefCharactersPlugin.Log.LogError(
                    $"the server did not send the character in {ReefCharactersPlugin.ProfileTimeout.Value:0} s");
                Fail(ErrTimeout);
            }
            // Still false after Fail, so the respawn never runs for a refused connection.
            return false;
        }

        // <summary>After a successful save in a live session: push the copy to the server.
        //          Synchronous when quitting or the connection is no longer Connected.</summary>
        internal static void OnSaved(PlayerProfile profile, bool saved)
        {
            if (!saved)
                return;
            var net = ZNet.instance;
            Game game = Game.instance;
            if (net == null || net.IsServer() || game == null)
                return;
            // A save before the server copy is applied holds the local character, which must never
            // overwrite the stored copy.
            if (state != State.Ready)
                return;
            if (profile != game.GetPlayerProfile())
                return;
            var peer = net.GetServerPeer();
            // A push into a closed or unready socket would throw or be lost; the server then keeps
            // its previous copy.
            if (peer == null || !peer.IsReady() || peer.m_socket == null || !peer.m_socket.IsConnected())
                return;
            try
            {
                byte[] bytes = Transport.ReadProfileFile(profile.GetPath(), profile.m_fileSource);
                // While quitting or after the connection dropped, a coroutine would not run again,
                // so the send is driven to the end right here.
                bool sync = game.IsShuttingDown() ||
                            ZNet.GetConnectionStatus() != ZNet.ConnectionStatus.Connected;
                var sender = Transport.Send(peer, Transport.RpcProfile, bytes);
                if (sync)
                    Transport.RunSync(sender, peer.m_socket);
                else
                    net.StartCoroutine(Transport.RunAsync(sender));
                // lastPushTime makes BeforeSocketClose wait for the queue; lastSaveTime restarts
                // the periodic interval.
                lastPushTime = lastSaveTime = Time.realtimeSinceStartup;
                // Any save counts, including vanilla autosave and logout, so changes it carried
                // are not saved twice.
                dirty = false;
                saveAt = -1f;
                ReefCharactersPlugin.Log.LogInfo(
                    $"pushed {bytes.Length} B of '{profile.GetName()}' to the server" +
                    (sync ? " (synchronous)" : ""));
            }
            catch (Exception e)
            {
                // Non-fatal: the server keeps its previous copy
                ReefCharactersPlugin.Log.LogError("push: " + e);
            }
        }

        // ---------------------------------------------------------------
        // Mid-session saves (SaveIntervalMinutes / SaveOnContainerClose): changes to the
        // inventory, an open container or a skill flag the session dirty; Tick then saves, and
        // the save pushes the copy through OnSaved.
        // ---------------------------------------------------------------

        static bool IsActiveClient()
        {
            var net = ZNet.instance;
            return net != null && !net.IsServer() && Game.instance != null &&
                   state == State.Ready && Player.m_localPlayer != null;
        }

        static readonly FieldInfo currentContainerField =
            AccessTools.Field(typeof(InventoryGui), "m_currentContainer");

        static Container OpenContainer(InventoryGui gui)
        {
            try
            {
                return gui == null ? null : currentContainerField?.GetValue(gui) as Container;
            }
            catch (Exception) { return null; }
        }

        internal static void OnInventoryChanged(Inventory inventory)
        {
            // Already dirty: nothing more to record, and the container lookup is skipped.
            if (dirty || inventory == null || !IsActiveClient())
                return;
            // Only the player's own inventory and the container currently open in the GUI count;
            // other inventories changing nearby do not.
            if (inventory == Player.m_localPlayer.GetInventory() ||
                inventory == OpenContainer(InventoryGui.instance)?.GetInventory())
                dirty = true;
        }

        internal static void OnSkillRaised(Skills skills)
        {
            if (dirty || skills == null || !IsActiveClient())
                return;
            if (skills == Player.m_localPlayer.GetSkills())
                dirty = true;
        }

        internal static void OnContainerClosing(InventoryGui gui)
        {
            // Only schedules a save when something changed; closing without changes saves nothing.
            if (!dirty || !ReefCharactersPlugin.SaveOnContainerClose.Value || !IsActiveClient())
                return;
            // Hiding the inventory without an open container is not a container close.
            if (OpenContainer(gui) == null)
                return;
            // A new close during the countdown restarts it (a series of close/reopen flushes once).
            saveAt = Time.realtimeSinceStartup + ReefCharactersPlugin.ContainerSaveDelay.Value;
        }

        internal static void Tick()
        {
            if (!IsActiveClient())
            {
                // A schedule never carries over into the next session.
                saveAt = -1f;
                return;
            }
            Game game = Game.instance;
            if (game.IsShuttingDown() || ZNet.GetConnectionStatus() != ZNet.ConnectionStatus.Connected)
                return;                                        // the logout save carries the state
            // Saving while dead is left to the vanilla flow.
            if (Player.m_localPlayer.IsDead())
                return;
            float now = Time.realtimeSinceStartup;
            string reason = null;
            // A scheduled container save takes priority over the periodic one.
            if (saveAt > 0f && now >= saveAt)
                reason = "container closed";
            else
            {
                int minutes = ReefCharactersPlugin.SaveIntervalMinutes.Value;
                // Example: interval 5 min, last save at 100 s: the periodic save fires at 400 s or
                // later, and only if dirty.
                if (dirty && minutes > 0 && now - lastSaveTime >= minutes * 60f)
                    reason = "periodic";
            }
            if (reason == null)
                return;
            if (now - lastSaveTime < MinSecondsBetweenSaves)
            {
                // Too soon after the last save: postponed, not dropped. Example: last save 100 s,
                // request at 105 s, save runs at 110 s.
                saveAt = lastSaveTime + MinSecondsBetweenSaves;
                return;
            }
            saveAt = -1f;
            lastSaveTime = now;
            ReefCharactersPlugin.Log.LogInfo($"extra save ({reason})");
            // Goes through the patched save, so OnSaved pushes the copy and clears dirty.
            game.SavePlayerProfile(true, false);
        }

        // <summary>Before the client's socket closes: if a copy was pushed recently, wait (at most
        //          3 s) for the send queue to drain, so a save right before quitting reaches the
        //          server.</summary>
        internal static void BeforeSocketClose(ZSteamSocket socket)
        {
            var net = ZNet.instance;
            if (net == null || net.IsServer())
                return;                              // not on the server
            // Idle means no copy was sent or received on this connection.
            if (state == State.Idle)
                return;
            // Without a push in the last 30 s there is nothing worth delaying the close for.
            if (Time.realtimeSinceStartup - lastPushTime > 30f)
                return;
            try
            {
                var sw = System.Diagnostics.Stopwatch.StartNew();
                socket.Flush();
                int pending = socket.GetSendQueueSize();
                // Bounded at 3 s so quitting never hangs on a stuck queue; 20 ms steps keep the
                // socket flushing.
                while (pending > 0 && sw.ElapsedMilliseconds < 3000)
                {
                    System.Threading.Thread.Sleep(20);
                    socket.Flush();
                    pending = socket.GetSendQueueSize();
                }
                ReefCharactersPlugin.Log.LogInfo(
                    $"socket close: waited {sw.ElapsedMilliseconds} ms for the last push, {pending} B still pending");
            }
            catch (Exception e)
            {
                ReefCharactersPlugin.Log.LogWarning("socket close wait: " + e.Message);
            }
            finally
            {
                // In finally so even a failed wait leaves the gate ready for the next connection.
                state = State.Idle;
            }
        }

        // <summary>Dialog text for the refusal codes (700001+); null for other codes.</summary>
        internal static string ErrorText(int code)
        {
            switch (code)
            {
                case Server.ErrSecondCharacter:
                    return "This server keeps one character per Steam account. " +
                           "Log in with the character you already have here.";
                case ErrLocalProgress:
                    return "Your character already has progress but the server has no copy of it. " +
                           "Create a new character for this server (or ask the admin to import this one).";
                case ErrServerCopyCorrupt:
                    return "The server copy of your character could not be read. " +
                           "Tell the admin; nothing was changed on your side.";
                case ErrTimeout:
                    return "The server did not send your character in time. Try again.";
                default:
                    return null;
            }
        }
    }
}
