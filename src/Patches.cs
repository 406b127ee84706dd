/*
 * Hooks game networking, respawn, profile saving, socket, inventory, skill and connect-error
 * methods with Harmony, and forwards each event to the Server or Client handlers. Connection setup
 * comes first: a new connection registers the peer on the server, or resets and then registers the
 * client, and the later peer-info step is passed on the same way. The respawn and save prefixes
 * let Client veto the game's own method, and the save postfix then reports the outcome. Every hook
 * catches its own exceptions and only logs them, so a handler fault never propagates into the
 * patched game method.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace ReefCharacters
{
    internal static class Patches
    {
        // Runs on both sides.
        [HarmonyPatch(typeof(ZNet), "OnNewConnection", new[] { typeof(ZNetPeer) })]
        internal static class NetOnNewConnection
        {
            // Runs after the game has set up the peer, so its RPC object is available to register
            // against.
            private static void Postfix(ZNet __instance, ZNetPeer peer)
            {
                try
                {
                    // A peer without an RPC object cannot be registered, so it is skipped.
                    if (peer == null || peer.m_rpc == null) return;
                    if (__instance.IsServer())
                        Server.Register(peer);
                    else
                    {
                        // On the client, Reset runs before Register on every new connection; keep
                        // this order when changing either call.
                        Client.Reset();
                        Client.Register(peer);
                    }
                }
                catch (Exception e)
                {
                    ReefCharactersPlugin.Log.LogError($"OnNewConnection: {e}");
                }
            }
        }

        [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo", new[] { typeof(ZRpc), typeof(ZPackage) })]
        internal static class NetPeerInfo
        {
            private static void Postfix(ZNet __instance, ZRpc rpc)
            {
                try
                {
                    // The server handler gets the ZNet instance and the sender's RPC, while the
                    // client handler takes no arguments.
                    if (__instance.IsServer()) Server.OnPeerInfo(__instance, rpc);
                    else Client.OnPeerInfo();
                }
                catch (Exception e)
                {
                    ReefCharactersPlugin.Log.LogError($"RPC_PeerInfo: {e}");
                }
            }
        }

        [HarmonyPatch(typeof(Game), "UpdateRespawn", new[] { typeof(float) })]
        internal static class GameUpdateRespawn
        {
            // Harmony runs UpdateRespawn only when this returns true, so Client decides each frame
            // whether the game's respawn logic proceeds.
            private static bool Prefix()
            {
                try { return Client.UpdateRespawnPrefix(); }
                catch (Exception e)
                {
                    ReefCharactersPlugin.Log.LogError($"UpdateRespawn gate: {e}");
                    // On error the game's respawn runs as usual.
                    return true;
                }
            }
        }

        [HarmonyPatch(typeof(PlayerProfile), "Save", new Type[0])]
        internal static class ProfileSave
        {
            /// <summary>
            /// Returning false skips the game's Save, and __result is set to false so callers see
            /// the save as failed.
            /// </summary>
            private static bool Prefix(PlayerProfile __instance, ref bool __result)
            {
                try
                {
                    if (Client.SavePrefix(__instance)) return true;
                    __result = false;
                    return false;
                }
                catch (Exception e)
                {
                    ReefCharactersPlugin.Log.LogError($"Save prefix: {e}");
                    return true;              // failing open means the character's own profile is saved
                }
            }

            /// <summary>
            /// Harmony runs postfixes even when the prefix skipped the original, so a vetoed save
            /// reaches OnSaved with a result of false.
            /// </summary>
            private static void Postfix(PlayerProfile __instance, bool __result)
            {
                try { Client.OnSaved(__instance, __result); }
                catch (Exception e)
                {
                    ReefCharactersPlugin.Log.LogError($"Save postfix: {e}");
                }
            }
        }

        [HarmonyPatch(typeof(ZSteamSocket), "Close", new Type[0])]
        internal static class SteamSocketClose
        {
            /// <summary>
            /// As a prefix, this runs while the socket is still open.
            /// </summary>
            private static void Prefix(ZSteamSocket __instance)
            {
                try { Client.BeforeSocketClose(__instance); }
                catch (Exception e) { ReefCharactersPlugin.Log.LogWarning("Close prefix: " + e.Message); }
            }
        }

        [HarmonyPatch(typeof(Inventory), "Changed", new[] { typeof(bool), typeof(bool) })]
        internal static class InventoryChanged
        {
            // Runs after every inventory change, so errors are logged only as warnings with the
            // message alone.
            private static void Postfix(Inventory __instance)
            {
                try { Client.OnInventoryChanged(__instance); }
                catch (Exception e) { ReefCharactersPlugin.Log.LogWarning("Inventory.Changed: " + e.Message); }
            }
        }

        [HarmonyPatch(typeof(Skills), "RaiseSkill", new[] { typeof(Skills.SkillType), typeof(float) })]
        internal static class SkillRaised
        {
            // Runs after each skill gain, whatever the skill type or amount.
            private static void Postfix(Skills __instance)
            {
                try { Client.OnSkillRaised(__instance); }
                catch (Exception e) { ReefCharactersPlugin.Log.LogWarning("RaiseSkill: " + e.Message); }
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "CloseContainer", new Type[0])]
        internal static class ContainerClosed
        {
            /// <summary>
            /// Runs before the container is closed.
            /// </summary>
            private static void Prefix(InventoryGui __instance)
            {
                try { Client.OnContainerClosing(__instance); }
                catch (Exception e) { ReefCharactersPlugin.Log.LogWarning("CloseContainer: " + e.Message); }
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "Hide", new Type[0])]
        internal static class InventoryHidden
        {
            /// <summary>
            /// Hiding the inventory screen calls the same handler as closing a container.
            /// </summary>
            private static void Prefix(InventoryGui __instance)
            {
                try { Client.OnContainerClosing(__instance); }
                catch (Exception e) { ReefCharactersPlugin.Log.LogWarning("Hide: " + e.Message); }
            }
        }

        [HarmonyPatch(typeof(FejdStartup), "ShowConnectError", new[] { typeof(ZNet.ConnectionStatus) })]
        internal static class ShowConnectError
        {
            private static void Postfix(FejdStartup __instance)
            {
                try
                {
                    // A null text means the game's own error message is left in place; otherwise
                    // it is overwritten after the game has filled it in.
                    string text = Client.ErrorText((int)ZNet.GetConnectionStatus());
                    if (text == null || __instance.m_connectionFailedError == null) return;
                    __instance.m_connectionFailedError.text = text;
                    // The panel is shown again in case the game's own handling did not activate
                    // it.
                    if (__instance.m_connectionFailedPanel != null)
                        __instance.m_connectionFailedPanel.SetActive(true);
                }
                catch (Exception e) { ReefCharactersPlugin.Log.LogWarning("ShowConnectError: " + e.Message); }
            }
        }
    }
}
