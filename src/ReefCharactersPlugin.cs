/*
 * Plugin entry point: Awake stores the logger and instance, binds the config entries, then applies
 * the Harmony patch classes. Client and Server read these static entries through .Value, so
 * binding them before patching means no patch handler sees an unbound entry. Update drives the
 * client's extra-save timer once per frame, and OnDestroy removes every patch registered under
 * this GUID.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Utils;

namespace ReefCharacters
{
    [BepInPlugin(GUID, NAME, VERSION)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [BepInIncompatibility("org.bepinex.plugins.servercharacters")]
    // Every peer needs the mod: the login gate and its RPCs only work when both sides run it.
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class ReefCharactersPlugin : BaseUnityPlugin
    {
        public const string GUID = "reef.characters";
        public const string NAME = "Reef Characters";
        // VERSION shows in the BepInEx log; BUILD is a free text on top.
        public const string VERSION = "0.1.1";
        public const string BUILD = "reef";

        /// <summary>
        /// Set in Awake before any patch is applied; Client and Server log only through this field.
        /// </summary>
        internal static ManualLogSource Log;
        internal static ReefCharactersPlugin Instance;
        internal static ConfigEntry<int> BackupsToKeep;
        internal static ConfigEntry<bool> OneCharacterPerAccount;
        /// <summary>
        /// Read by Client.UpdateRespawnPrefix on every frame while waiting: with the default 20,
        /// Fail(ErrTimeout) runs once realtimeSinceStartup minus waitingSince exceeds 20 seconds.
        /// </summary>
        internal static ConfigEntry<float> ProfileTimeout;
        internal static ConfigEntry<int> BackupIntervalMinutes;
        /// <summary>
        /// Client.Tick saves when dirty and now minus lastSaveTime is at least minutes * 60: the
        /// default 5 gives 300 s, and 0 disables the periodic branch.
        /// </summary>
        internal static ConfigEntry<int> SaveIntervalMinutes;
        internal static ConfigEntry<bool> SaveOnContainerClose;
        /// <summary>
        /// OnContainerClosing sets saveAt to now plus this delay; Tick still postpones any save
        /// that would land within 10 s of the previous one.
        /// </summary>
        internal static ConfigEntry<float> ContainerSaveDelay;

        Harmony harmony;

        void Awake()
        {
            Instance = this;
            Log = Logger;

            // Server.Backup clamps this with Math.Max(1, ...) and deletes the oldest dated copies
            // by ordinal name order until the count fits.
            BackupsToKeep = Config.Bind("Server", "Backups to keep", 25,
                new ConfigDescription(
                    "Dated copies kept per character in characters_local/backups/<file>/ — one is made before every overwrite (autosave, logout, death); the oldest is deleted beyond this number. Server-side.",
                    new AcceptableValueRange<int>(1, 100)));
            OneCharacterPerAccount = Config.Bind("Server", "One character per account", false,
                "true = a Steam account that already has a character on this server cannot log in " +
                "with another one (admins in adminlist.txt are exempt). Server-side. Off on The Reef " +
                "(Marten 2026-09-11: several characters per player are fine; ServerCharacters ran Single Character Mode = Off too).");
            ProfileTimeout = Config.Bind("Client", "Profile timeout", 20f,
                new ConfigDescription(
                    "Seconds the client waits for the server to send (or deny) the stored character " +
                    "before giving up with an error. Client-side.",
                    new AcceptableValueRange<float>(5f, 120f)));
            // With 30, Server.Backup skips a new copy while the newest stamp in the backup folder
            // is under 30 minutes old.
            BackupIntervalMinutes = Config.Bind("Server", "Backup interval minutes", 30,
                new ConfigDescription(
                    "At most one dated backup per character in this many minutes; saves in between " +
                    "overwrite the file without a backup. 0 = a backup before every overwrite (0.1.0 behaviour). Server-side.",
                    new AcceptableValueRange<int>(0, 240)));
            SaveIntervalMinutes = Config.Bind("Client", "Save interval minutes", 5,
                new ConfigDescription(
                    "The character is saved (and pushed to the server) this often, only if the inventory, " +
                    "an open container or a skill changed since the last save. Vanilla's own 30-minute " +
                    "autosave still runs. 0 = off. Client-side.",
                    new AcceptableValueRange<int>(0, 30)));
            SaveOnContainerClose = Config.Bind("Client", "Save after closing a container", true,
                "true = closing a chest or the pack after moving items saves the character a few " +
                "seconds later. Client-side.");
            ContainerSaveDelay = Config.Bind("Client", "Container save delay", 3f,
                new ConfigDescription(
                    "Seconds between closing a container and the save (a new close restarts the " +
                    "delay). Client-side.", new AcceptableValueRange<float>(1f, 30f)));

            // Each PatchAll call applies only the class it names, so a new patch class also needs
            // its own line here.
            harmony = new Harmony(GUID);
            harmony.PatchAll(typeof(Patches.NetOnNewConnection));
            harmony.PatchAll(typeof(Patches.NetPeerInfo));
            harmony.PatchAll(typeof(Patches.GameUpdateRespawn));
            harmony.PatchAll(typeof(Patches.ProfileSave));
            harmony.PatchAll(typeof(Patches.SteamSocketClose));
            harmony.PatchAll(typeof(Patches.ShowConnectError));
            harmony.PatchAll(typeof(Patches.InventoryChanged));
            harmony.PatchAll(typeof(Patches.SkillRaised));
            harmony.PatchAll(typeof(Patches.ContainerClosed));
            harmony.PatchAll(typeof(Patches.InventoryHidden));
            Log.LogInfo($"{NAME} {VERSION} loaded (build: {BUILD})");
        }

        void Update()
        {
            // Tick returns early unless this is a Ready client with a local player; an exception
            // is caught and logged, so the next frame simply tries again.
            try { Client.Tick(); }
            catch (Exception e) { Log.LogError("save tick: " + e); }
        }

        void OnDestroy()
        {
            // UnpatchSelf removes only the patches registered under this GUID; the null check
            // covers an Awake that never reached the Harmony constructor.
            harmony?.UnpatchSelf();
        }
    }
}
