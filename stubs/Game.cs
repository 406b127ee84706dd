// Stand-in for the game the plugin is loaded into, written from what the plugin calls and patches:
// character files in per-source folders under the game folder (the working directory), ZPackage,
// the network (one TCP connection on loopback in place of Steam, ZRpc messages over it, the
// PeerInfo handshake), the client's Game with its respawn, save and logout, the player with
// inventory and skills, a chest, the inventory screen and the start screen's error dialog. The
// ten methods the plugin patches are NoInlining so that the patches hold.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using UnityEngine;

namespace Splatform
{
    public enum CloudStorageFileGrouping { CurrentUser, Data }
}

public static class FileHelpers
{
    public enum FileSource { Local, Legacy }

    public enum FileHelperType { Binary }

    // Moves the active file to old, replacing it, then the new file to active.
    public static void ReplaceOldFile(string activePath, string newPath, string oldPath,
        Splatform.CloudStorageFileGrouping grouping, FileSource source)
    {
        if (File.Exists(activePath))
        {
            File.Delete(oldPath);
            File.Move(activePath, oldPath);
        }
        File.Move(newPath, activePath);
    }
}

public static class FileSourceHelper
{
    // Both sources of this stand-in are folders on disk.
    public static bool IsLocal(FileHelpers.FileSource source) => true;
}

public static class SaveSystem
{
    // Each source has its own folder under the game folder; the path ends in a separator.
    public static string GetCharacterFolderPath(FileHelpers.FileSource source) =>
        Path.Combine(Directory.GetCurrentDirectory(),
            source == FileHelpers.FileSource.Local ? "characters_local" : "characters") + Path.DirectorySeparatorChar;
}

public class FileWriter
{
    public enum WriterStatus { Open, CloseSucceeded, CloseFailed }

    public BinaryWriter m_binary;
    public WriterStatus Status = WriterStatus.Open;

    public FileWriter(string path, Splatform.CloudStorageFileGrouping grouping,
        FileHelpers.FileHelperType type, FileHelpers.FileSource source)
    {
        m_binary = new BinaryWriter(File.Create(path));
    }

    public void Finish()
    {
        try
        {
            m_binary.Dispose();
            Status = WriterStatus.CloseSucceeded;
        }
        catch (IOException)
        {
            Status = WriterStatus.CloseFailed;
        }
    }
}

public class FileReader : IDisposable
{
    public BinaryReader m_binary;

    public FileReader(string path, FileHelpers.FileSource source, FileHelpers.FileHelperType type)
    {
        m_binary = new BinaryReader(File.OpenRead(path));
    }

    public void Dispose() => m_binary.Dispose();
}

public class ZPackage
{
    readonly MemoryStream m_stream = new MemoryStream();
    readonly BinaryWriter m_writer;
    readonly BinaryReader m_reader;

    public ZPackage() : this(Array.Empty<byte>()) { }

    public ZPackage(byte[] data)
    {
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public void Write(int data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data);

    public void Write(byte[] data)
    {
        m_writer.Write(data.Length);
        m_writer.Write(data);
    }

    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public bool ReadBool() => m_reader.ReadBoolean();
    public float ReadSingle() => m_reader.ReadSingle();
    public string ReadString() => m_reader.ReadString();
    public byte[] ReadByteArray() => m_reader.ReadBytes(m_reader.ReadInt32());

    public bool IsAtEnd() => m_stream.Position == m_stream.Length;

    public byte[] GetArray() => m_stream.ToArray();

    public byte[] GenerateHash()
    {
        using (var sha = SHA512.Create())
            return sha.ComputeHash(GetArray());
    }
}

public interface ISocket
{
    bool IsConnected();
    void Send(ZPackage pkg);
    ZPackage Recv();
    int GetSendQueueSize();
    void Flush();
    string GetHostName();
    void Close();
}

// The Steam connection, as one TCP connection on loopback. Messages are framed by their length;
// Send queues, Flush writes.
public class ZSteamSocket : ISocket
{
    readonly TcpClient m_tcp;
    readonly NetworkStream m_stream;
    readonly string m_hostName;
    readonly MemoryStream m_sendQueue = new MemoryStream();
    readonly List<byte> m_received = new List<byte>();
    bool m_closed;
    bool m_lost;

    // Client side: connects, and its first bytes are its Steam ID.
    public ZSteamSocket(string host, int port, string steamId)
    {
        m_tcp = new TcpClient(host, port) { NoDelay = true };
        m_stream = m_tcp.GetStream();
        m_hostName = host;
        new BinaryWriter(m_stream).Write(steamId);
    }

    // Server side: the client's Steam ID stands as its host name.
    public ZSteamSocket(TcpClient accepted)
    {
        m_tcp = accepted;
        m_tcp.NoDelay = true;
        m_stream = m_tcp.GetStream();
        m_stream.ReadTimeout = 5000;
        m_hostName = new BinaryReader(m_stream).ReadString();
        m_stream.ReadTimeout = Timeout.Infinite;
    }

    public bool IsConnected()
    {
        try
        {
            // Readable with nothing to read: the other side has closed.
            if (!m_closed && !m_lost && m_tcp.Client.Poll(0, SelectMode.SelectRead) && m_tcp.Available == 0)
                m_lost = true;
        }
        catch (Exception)
        {
            m_lost = true;
        }
        return !m_closed && !m_lost;
    }

    public void Send(ZPackage pkg)
    {
        byte[] data = pkg.GetArray();
        m_sendQueue.Write(BitConverter.GetBytes(data.Length), 0, 4);
        m_sendQueue.Write(data, 0, data.Length);
    }

    // The next whole message, or null.
    public ZPackage Recv()
    {
        if (m_closed)
            return null;
        try
        {
            var chunk = new byte[m_tcp.Available];
            int read = chunk.Length > 0 ? m_stream.Read(chunk, 0, chunk.Length) : 0;
            m_received.AddRange(chunk.Take(read));
        }
        catch (Exception)
        {
            m_lost = true;
        }
        if (m_received.Count < 4)
            return null;
        int length = BitConverter.ToInt32(m_received.GetRange(0, 4).ToArray(), 0);
        if (m_received.Count < 4 + length)
            return null;
        byte[] data = m_received.GetRange(4, length).ToArray();
        m_received.RemoveRange(0, 4 + length);
        return new ZPackage(data);
    }

    public int GetSendQueueSize() => (int)m_sendQueue.Length;

    public void Flush()
    {
        try
        {
            if (m_sendQueue.Length > 0 && IsConnected())
                m_stream.Write(m_sendQueue.GetBuffer(), 0, (int)m_sendQueue.Length);
        }
        catch (Exception)
        {
            m_lost = true;
        }
        m_sendQueue.SetLength(0);
    }

    public string GetHostName() => m_hostName;

    // Writes what is queued, then closes.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Close()
    {
        if (m_closed)
            return;
        Flush();
        m_closed = true;
        m_tcp.Close();
    }
}

// Named messages over a socket; the arguments are ZPackages or ints.
public class ZRpc
{
    readonly ISocket m_socket;
    readonly Dictionary<string, Action<ZPackage>> m_functions = new Dictionary<string, Action<ZPackage>>();

    public ZRpc(ISocket socket) => m_socket = socket;

    public ISocket GetSocket() => m_socket;

    public void Register<T>(string name, Action<ZRpc, T> handler) =>
        m_functions[name] = pkg => handler(this,
            (T)(typeof(T) == typeof(int) ? (object)pkg.ReadInt() : new ZPackage(pkg.ReadByteArray())));

    public void Invoke(string method, params object[] parameters)
    {
        var pkg = new ZPackage();
        pkg.Write(method);
        foreach (object parameter in parameters)
        {
            if (parameter is int number)
                pkg.Write(number);
            else
                pkg.Write(((ZPackage)parameter).GetArray());
        }
        m_socket.Send(pkg);
    }

    // Dispatches every message that has arrived; one with no handler is dropped.
    public void Update()
    {
        ZPackage pkg;
        while ((pkg = m_socket.Recv()) != null)
            if (m_functions.TryGetValue(pkg.ReadString(), out Action<ZPackage> function))
                function(pkg);
    }
}

public class ZNetPeer
{
    public ISocket m_socket;
    public ZRpc m_rpc;
    // 0 until the peer's PeerInfo has arrived.
    public long m_uid;
    public string m_playerName;

    public ZNetPeer(ISocket socket)
    {
        m_socket = socket;
        m_rpc = new ZRpc(socket);
    }

    public bool IsReady() => m_uid != 0L;
}

public class ZNet : MonoBehaviour
{
    public enum ConnectionStatus { None, Connecting, Connected, ErrorConnectFailed, ErrorDisconnected }

    public static ZNet instance;
    static ConnectionStatus m_connectionStatus = ConnectionStatus.None;
    readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    readonly TcpListener m_listener;
    readonly long m_uid = new System.Random().Next(1, int.MaxValue);

    // The dedicated server, listening on loopback.
    public ZNet(int port)
    {
        instance = this;
        m_listener = new TcpListener(IPAddress.Loopback, port);
        m_listener.Start();
    }

    // A client of the server at host:port, logged in to Steam as steamId.
    public ZNet(string host, int port, string steamId)
    {
        instance = this;
        m_connectionStatus = ConnectionStatus.Connecting;
        try { OnNewConnection(new ZNetPeer(new ZSteamSocket(host, port, steamId))); }
        catch (SocketException) { m_connectionStatus = ConnectionStatus.ErrorConnectFailed; }
    }

    public bool IsServer() => m_listener != null;

    public List<ZNetPeer> GetPeers() => m_peers;

    public ZNetPeer GetServerPeer() => IsServer() ? null : m_peers.FirstOrDefault();

    public static ConnectionStatus GetConnectionStatus() => m_connectionStatus;

    // adminlist.txt in the game folder holds one id a line.
    public bool IsAdmin(string hostName) =>
        File.Exists("adminlist.txt") && File.ReadAllLines("adminlist.txt").Any(line => line.Trim() == hostName);

    public void Disconnect(ZNetPeer peer)
    {
        peer.m_socket.Close();
        m_peers.Remove(peer);
    }

    // On both sides, for every new connection; the client then sends its PeerInfo.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnNewConnection(ZNetPeer peer)
    {
        m_peers.Add(peer);
        peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
        if (IsServer())
            return;
        peer.m_rpc.Register<int>("Error", (rpc, status) => m_connectionStatus = (ConnectionStatus)status);
        SendPeerInfo(peer.m_rpc);
    }

    // The server takes the peer's uid and name and answers with its own; the client is then
    // connected.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        ZNetPeer peer = m_peers.Find(p => p.m_rpc == rpc);
        peer.m_uid = pkg.ReadLong();
        peer.m_playerName = pkg.ReadString();
        if (IsServer())
            SendPeerInfo(rpc);
        else
            m_connectionStatus = ConnectionStatus.Connected;
    }

    void SendPeerInfo(ZRpc rpc)
    {
        var pkg = new ZPackage();
        pkg.Write(m_uid);
        pkg.Write(IsServer() ? "" : Game.instance.GetPlayerProfile().GetName());
        rpc.Invoke("PeerInfo", pkg);
    }

    // One frame: accept, receive and dispatch, step the coroutines, flush.
    public void Update()
    {
        while (m_listener != null && m_listener.Pending())
        {
            try { OnNewConnection(new ZNetPeer(new ZSteamSocket(m_listener.AcceptTcpClient()))); }
            catch (IOException) { }
        }
        foreach (ZNetPeer peer in m_peers.ToArray())
        {
            peer.m_rpc.Update();
            if (peer.m_socket.IsConnected())
                continue;
            m_peers.Remove(peer);
            if (!IsServer() && m_connectionStatus <= ConnectionStatus.Connected)
                m_connectionStatus = ConnectionStatus.ErrorDisconnected;
        }
        StepCoroutines();
        foreach (ZNetPeer peer in m_peers)
            peer.m_socket.Flush();
    }
}

// The client's game session around the chosen character.
public class Game : MonoBehaviour
{
    public static Game instance;
    readonly PlayerProfile m_playerProfile;
    bool m_shuttingDown;
    bool m_toStartScreen;

    public Game(PlayerProfile profile)
    {
        instance = this;
        m_playerProfile = profile;
    }

    public bool AtStartScreen { get; private set; }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;

    public bool IsShuttingDown() => m_shuttingDown;

    // One frame: the respawn, or the start screen once the session is over or the connection
    // failed; the start screen shows the error dialog for an error status.
    public void Update(float dt)
    {
        ZNet.ConnectionStatus status = ZNet.GetConnectionStatus();
        if (AtStartScreen)
            return;
        if (!m_toStartScreen && status <= ZNet.ConnectionStatus.Connected)
        {
            UpdateRespawn(dt);
            return;
        }
        AtStartScreen = true;
        Player.m_localPlayer = null;
        if (status > ZNet.ConnectionStatus.Connected)
            new FejdStartup().ShowConnectError(status);
    }

    // Spawns the player from the profile once connected, and records the server's world.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateRespawn(float dt)
    {
        if (Player.m_localPlayer != null || ZNet.GetConnectionStatus() != ZNet.ConnectionStatus.Connected)
            return;
        Player.m_localPlayer = new Player();
        m_playerProfile.LoadPlayerData(Player.m_localPlayer);
        m_playerProfile.m_firstSpawn = false;
        m_playerProfile.AddWorld(ZNet.instance.GetServerPeer().m_uid);
    }

    public void SavePlayerProfile(bool setLogoutPoint, bool logout)
    {
        if (Player.m_localPlayer != null)
            m_playerProfile.SavePlayerData(Player.m_localPlayer);
        m_playerProfile.Save();
    }

    // Saves the profile and closes the server connection; the start screen comes up next frame.
    public void Logout(bool quit, bool toStartScreen)
    {
        m_shuttingDown = quit;
        SavePlayerProfile(false, true);
        ZNet.instance?.GetServerPeer()?.m_socket.Close();
        m_toStartScreen = toStartScreen;
    }
}

public class PlayerProfile
{
    const int Version = 1;

    public FileHelpers.FileSource m_fileSource;
    public bool m_firstSpawn = true;
    readonly string m_filename;
    string m_playerName = "";
    long m_playerID = new System.Random().Next(1, int.MaxValue);
    // The worlds this character has entered.
    List<long> m_worldData = new List<long>();
    List<string> m_items = new List<string>();
    Dictionary<Skills.SkillType, float> m_skills = new Dictionary<Skills.SkillType, float>();

    public PlayerProfile(string filename, FileHelpers.FileSource fileSource)
    {
        m_filename = filename;
        m_fileSource = fileSource;
    }

    public string GetFilename() => m_filename;

    public string GetName() => m_playerName;

    public void SetName(string name) => m_playerName = name;

    public string GetPath() => SaveSystem.GetCharacterFolderPath(m_fileSource) + m_filename + ".fch";

    internal void AddWorld(long world)
    {
        if (!m_worldData.Contains(world))
            m_worldData.Add(world);
    }

    internal void LoadPlayerData(Player player)
    {
        player.GetInventory().m_items.AddRange(m_items);
        foreach (KeyValuePair<Skills.SkillType, float> skill in m_skills)
            player.GetSkills().m_levels[skill.Key] = skill.Value;
    }

    internal void SavePlayerData(Player player)
    {
        m_items = new List<string>(player.GetInventory().m_items);
        m_skills = new Dictionary<Skills.SkillType, float>(player.GetSkills().m_levels);
    }

    // The int length, the bytes, the hash's length and the hash; written beside the file, then
    // swapped in with the previous file kept as .old.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Save()
    {
        var pkg = new ZPackage();
        pkg.Write(Version);
        pkg.Write(m_playerName);
        pkg.Write(m_playerID);
        pkg.Write(m_firstSpawn);
        pkg.Write(m_worldData.Count);
        foreach (long world in m_worldData)
            pkg.Write(world);
        pkg.Write(m_items.Count);
        foreach (string item in m_items)
            pkg.Write(item);
        pkg.Write(m_skills.Count);
        foreach (KeyValuePair<Skills.SkillType, float> skill in m_skills)
        {
            pkg.Write((int)skill.Key);
            pkg.Write(skill.Value);
        }
        byte[] data = pkg.GetArray(), hash = pkg.GenerateHash();
        string path = GetPath();
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        var writer = new FileWriter(path + ".new", Splatform.CloudStorageFileGrouping.CurrentUser,
            FileHelpers.FileHelperType.Binary, m_fileSource);
        writer.m_binary.Write(data.Length);
        writer.m_binary.Write(data);
        writer.m_binary.Write(hash.Length);
        writer.m_binary.Write(hash);
        writer.Finish();
        if (writer.Status != FileWriter.WriterStatus.CloseSucceeded)
            return false;
        FileHelpers.ReplaceOldFile(path, path + ".new", path + ".old",
            Splatform.CloudStorageFileGrouping.CurrentUser, m_fileSource);
        return true;
    }

    // False when the file is missing or short, its hash does not match or its data does not parse.
    public bool Load()
    {
        try
        {
            byte[] data, hash;
            using (var reader = new FileReader(GetPath(), m_fileSource, FileHelpers.FileHelperType.Binary))
            {
                data = reader.m_binary.ReadBytes(reader.m_binary.ReadInt32());
                hash = reader.m_binary.ReadBytes(reader.m_binary.ReadInt32());
            }
            var pkg = new ZPackage(data);
            if (!hash.SequenceEqual(pkg.GenerateHash()) || pkg.ReadInt() != Version)
                return false;
            string name = pkg.ReadString();
            long id = pkg.ReadLong();
            bool firstSpawn = pkg.ReadBool();
            var worlds = new List<long>();
            for (int n = pkg.ReadInt(); n > 0; n--)
                worlds.Add(pkg.ReadLong());
            var items = new List<string>();
            for (int n = pkg.ReadInt(); n > 0; n--)
                items.Add(pkg.ReadString());
            var skills = new Dictionary<Skills.SkillType, float>();
            for (int n = pkg.ReadInt(); n > 0; n--)
                skills[(Skills.SkillType)pkg.ReadInt()] = pkg.ReadSingle();
            if (!pkg.IsAtEnd())
                return false;
            (m_playerName, m_playerID, m_firstSpawn) = (name, id, firstSpawn);
            (m_worldData, m_items, m_skills) = (worlds, items, skills);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}

public class Player
{
    public static Player m_localPlayer;
    readonly Inventory m_inventory = new Inventory();
    readonly Skills m_skills = new Skills();

    public Inventory GetInventory() => m_inventory;

    public Skills GetSkills() => m_skills;

    // Nothing in this stand-in harms the player.
    public bool IsDead() => false;
}

public class Inventory
{
    public readonly List<string> m_items = new List<string>();

    public void AddItem(string name)
    {
        m_items.Add(name);
        Changed(true, false);
    }

    public bool RemoveItem(string name)
    {
        if (!m_items.Remove(name))
            return false;
        Changed(false, true);
        return true;
    }

    // Called on every change.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Changed(bool added, bool removed) { }
}

public class Skills
{
    public enum SkillType { None, Swords, Axes, Bows, Run, Jump, Swim }

    public readonly Dictionary<SkillType, float> m_levels = new Dictionary<SkillType, float>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RaiseSkill(SkillType skillType, float factor)
    {
        m_levels.TryGetValue(skillType, out float level);
        m_levels[skillType] = level + factor;
    }
}

public class Container
{
    readonly Inventory m_inventory = new Inventory();

    public Inventory GetInventory() => m_inventory;
}

public class InventoryGui
{
    public static InventoryGui instance;
    // The open chest, or null.
    Container m_currentContainer;

    public InventoryGui() => instance = this;

    public void Show(Container container) => m_currentContainer = container;

    public bool IsContainerOpen() => m_currentContainer != null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CloseContainer() => m_currentContainer = null;

    // Hiding the inventory screen closes the open chest too.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide() => m_currentContainer = null;
}

// The start screen.
public class FejdStartup
{
    public static FejdStartup instance;
    public GameObject m_connectionFailedPanel = new GameObject();
    public UnityEngine.UI.Text m_connectionFailedError = new UnityEngine.UI.Text();

    public FejdStartup() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowConnectError(ZNet.ConnectionStatus status)
    {
        m_connectionFailedError.text = "Connection failed: " + status;
        m_connectionFailedPanel.SetActive(true);
    }
}
