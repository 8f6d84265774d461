// The start: plays Unity's part (the scene, the frames, the buttons and keys), Netcode's spawning and
// the other Steam users' part, through the stand-ins, one command a line. The README lists the commands.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Netcode.Transports.Facepunch;
using Steamworks;
using Steamworks.Data;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

/// <summary>
/// Runs the example from a text script: Run echoes each line that is neither blank nor a # comment,
/// hands its words to Command, then runs one frame, which drains Steam's queued callbacks before
/// the engine's Start, Update and coroutine steps. A scene command has to come before any command
/// that reads network, manager, members, buttons, profile or playerData. Those fields stay null
/// until Scene builds the objects and sets them into the manager's private fields. Show and Save
/// print the state the tests match.
/// </summary>
public class Program
{
    /// <summary>
    /// Each frame sets Time.deltaTime to 0.1 s, and wait turns seconds into frames with the same
    /// value.
    /// </summary>
    const float FrameSeconds = 0.1f;

    NetworkManager network;
    FacepunchTransport transport;
    MonoBehaviour manager;
    TMP_Text members;
    CanvasGroup buttons;
    SteamProfilePictures profile;
    List<PlayerNetworkData> playerData;
    readonly List<PlayerNetwork> players = new List<PlayerNetwork>();

    public static void Main() => new Program().Run(Console.In, Console.Out);

    /// <summary>Echoes and runs each command, then one frame: Steam's callbacks, then the engine's.</summary>
    public void Run(TextReader input, TextWriter output)
    {
        Console.SetOut(output);
        for (string line; (line = input.ReadLine()) != null;)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            output.WriteLine("> " + line);
            // Empty entries are dropped so repeated spaces don't shift the arguments; a command
            // missing an argument throws IndexOutOfRangeException.
            Command(line.Split(' ', StringSplitOptions.RemoveEmptyEntries), output);
            // A frame follows every command, unknown ones included, so events a command queued are
            // handled before the next line runs.
            Frame();
        }
    }

    static void Frame()
    {
        SteamClient.RunCallbacks();
        Engine.Frame(FrameSeconds);
    }

    void Command(string[] a, TextWriter output)
    {
        switch (a[0])
        {
            case "signin": SteamClient.SignIn(ulong.Parse(a[1]), a[2], Avatar(a[3], a[4])); break;
            case "user": SteamFriends.Add(ulong.Parse(a[1]), a[2], Avatar(a[3], a[4])); break;
            case "scene": Scene(a[1]); break;
            case "loglevel": network.LogLevel = Enum.Parse<LogLevel>(a[1]); break;
            // With GameNetworkManager the host button starts hosting, otherwise the manager must
            // be a SteamManager; any other click target goes to Disconnect, which needs the
            // GameNetworkManager scene.
            case "click" when a[1] == "host":
                if (manager is GameNetworkManager game) game.StartHost();
                else ((SteamManager)manager).HostLobby();
                break;
            case "click": ((GameNetworkManager)manager).Disconnect(); break;
            case "joins": SteamMatchmaking.MemberJoins(ulong.Parse(a[1])); break;
            case "leaves":
            case "drops":
            {
                ulong id = ulong.Parse(a[1]);
                bool ownerLeaves = SteamMatchmaking.CurrentLobby?.Owner.Id.Value == id;
                SteamMatchmaking.MemberLeaves(id, a[0] == "drops");
                if (ownerLeaves && network.IsListening && !network.IsHost) network.HostDisconnected();
                break;
            }
            // invite friendId maxMembers: that friend opens a new lobby of that size and invites
            // the user; accept then joins it.
            case "invite": SteamMatchmaking.Invite(ulong.Parse(a[1]), int.Parse(a[2])); break;
            case "accept": SteamFriends.AcceptInvite(); break;
            case "spawn":
            {
                // AddComponent runs Awake and OnEnable at once; Start runs in this command's
                // frame, after Spawn has set the owner.
                var body = new GameObject("Player");
                body.AddComponent<PlayerInput>();
                PlayerNetwork player = body.AddComponent<PlayerNetwork>();
                player.Spawn(ulong.Parse(a[1]));
                players.Add(player);
                break;
            }
            case "key": Engine.PressKey(Enum.Parse<KeyCode>(a[1])); break;
            case "move":
            {
                // move x y wraps one Vector2 that OnMove reads back through ReadValue.
                var input = new InputAction.CallbackContext(new Vector2(Number(a[1]), Number(a[2])));
                foreach (PlayerNetwork player in players) if (player && player.gameObject.GetComponent<PlayerInput>()) player.OnMove(input);
                break;
            }
            // wait s runs round(s / 0.1) frames in all: wait 1.9 gives 19, which is 18 in this
            // loop plus the command's own.
            case "wait":
                // The command's own frame is the last one.
                for (int frame = 1; frame < Math.Round(Number(a[1]) / FrameSeconds); frame++) Frame();
                break;
            case "show": Show(output); break;
            case "save": Save(a.Skip(1), output); break;
            case "quit":
                // Scripts get OnApplicationQuit and their destroy handlers while Steam is still
                // valid; the shutdown then clears Steam's static state for the next script.
                Engine.Quit();
                SteamClient.Shutdown();
                break;
            default: output.WriteLine("unknown command"); break;
        }
    }

    static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

    /// <summary>
    /// Fills a WxH avatar with one RGBA colour given as hex: "2x2 FF0000FF" repeats the 4 bytes 4
    /// times into 16.
    /// </summary>
    static Image Avatar(string size, string rgba)
    {
        string[] widthHeight = size.Split('x');
        var image = new Image { Width = uint.Parse(widthHeight[0]), Height = uint.Parse(widthHeight[1]) };
        image.Data = Enumerable.Repeat(Convert.FromHexString(rgba), (int)(image.Width * image.Height)).SelectMany(c => c).ToArray();
        return image;
    }

    /// <summary>The scene as the inspector wires it, serialized private fields set by name.</summary>
    void Scene(string name)
    {
        // The NetworkManager comes first so its Awake has set Singleton before the manager
        // script's Awake and OnEnable run.
        var networkObject = new GameObject("NetworkManager");
        network = networkObject.AddComponent<NetworkManager>();
        transport = networkObject.AddComponent<FacepunchTransport>();
        network.NetworkConfig.NetworkTransport = transport;

        var menu = new GameObject("Menu");
        members = menu.AddComponent<TMP_Text>();
        members.text = "Members:";
        buttons = menu.AddComponent<CanvasGroup>();

        var panel = new GameObject("Profile");
        profile = panel.AddComponent<SteamProfilePictures>();
        profile.playerName = panel.AddComponent<TMP_Text>();
        profile.playerName.text = "Player";
        profile.profilePicture = panel.AddComponent<RawImage>();

        var managerObject = new GameObject(name);
        manager = name == "SteamManager" ? managerObject.AddComponent<SteamManager>() : managerObject.AddComponent<GameNetworkManager>();
        playerData = new List<PlayerNetworkData>();
        // A field the manager lacks gives null from GetField and is skipped, so one list serves
        // both managers. The fields are set after Awake and OnEnable, so a script sees them from
        // Start on.
        foreach (var (field, value) in new (string, object)[] { ("membersList", members), ("buttonCanvas", buttons), ("ButtonCanvasGroup", buttons), ("playerData", playerData) })
            manager.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic)?.SetValue(manager, value);
    }

    void Show(TextWriter output)
    {
        output.WriteLine(SteamMatchmaking.CurrentLobby is Lobby lobby
            ? $"lobby {lobby.Id}: owner {lobby.Owner.Name} ({lobby.Owner.Id}), members {string.Join(" ", lobby.Members.Select(m => m.Name))} "
              + $"({lobby.Members.Count()}/{lobby.MaxMembers}), friends only {lobby.FriendsOnly}, joinable {lobby.Joinable}, game server {lobby.GameServer}"
            : "lobby: none");
        if (!manager) return;
        output.WriteLine("members: " + members.text.Replace("\n", " | "));
        output.WriteLine($"buttons: alpha {buttons.alpha}, blocks raycasts {buttons.blocksRaycasts}, interactable {buttons.interactable}");
        output.WriteLine("netcode: " + (!network.IsListening ? "off" : network.IsHost ? "host" : $"client {network.LocalClientId} to {transport.targetSteamId}"));
        // A null texture casts to null, which prints as no avatar.
        var picture = (Texture2D)profile.profilePicture.texture;
        output.WriteLine($"profile: {profile.playerName.text}, "
            + (picture ? $"avatar {picture.width}x{picture.height}, first texel {picture.GetPixel(0, 0)}" : "no avatar"));
        foreach (PlayerNetworkData data in playerData)
            output.WriteLine($"player data: {data.steamName}, steam id {data.steamId}, client {data.clientId}, {data.ConnectionStatus}, "
                + $"{data.timeoutTimer:F1} s left, avatar {data.profileImage.width}x{data.profileImage.height}");
        foreach (PlayerNetwork player in players) if (player) output.WriteLine($"player {player.OwnerClientId} at {player.transform.position}");
    }

    /// <summary>Unity's save and load: the two serialized arrays are copied by name into a new dictionary.</summary>
    static void Save(IEnumerable<string> pairs, TextWriter output)
    {
        var saved = new StringStringDictionary();
        // Each pair splits at its first '=', so a value may hold '='; a repeated key keeps its
        // last value, and a pair without '=' throws.
        foreach (string[] pair in pairs.Select(p => p.Split('=', 2))) saved[pair[0]] = pair[1];
        // This has to run before the copy so the two arrays hold the current pairs.
        saved.OnBeforeSerialize();
        var loaded = new StringStringDictionary();
        foreach (string name in new[] { "m_keys", "m_values" })
        {
            // The lookup is made on the generic base, since private fields declared there are not
            // returned when reflecting on the derived type.
            FieldInfo field = typeof(SerializableDictionaryBase<string, string, string>).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);
            field.SetValue(loaded, field.GetValue(saved));
            output.WriteLine($"{name}: {string.Join(", ", (string[])field.GetValue(saved))}");
        }
        loaded.OnAfterDeserialize();
        output.WriteLine("loaded: " + string.Join(", ", loaded.Select(p => $"{p.Key}={p.Value}")));
    }
}
