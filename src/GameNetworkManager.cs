/*
 * Connects players through Steam lobbies and Unity Netcode over the Facepunch transport, and keeps
 * a per-player record so that players who drop can reconnect. The host starts Netcode first and
 * then creates a friends-only lobby. Steam's lobby events then fill the member list and, on a
 * machine that entered as a non-host, start a Netcode client aimed at the lobby owner's Steam id.
 * Joining members are added to playerData and leaving members are marked AwaitReconnect, after
 * which PlayerNetworkData runs ConnectionTimeout to drop them if they don't come back in time.
 * Only one instance survives scene loads, and buttonCanvas alpha hides the menu while a session is
 * active.
 */
using System.Collections;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using Netcode.Transports.Facepunch;
using Steamworks.Data;
using Steamworks;
using TMPro;

public class GameNetworkManager : MonoBehaviour
{
    /// <summary>
    /// Rebuilt from lobby.Members when the lobby is entered or a member leaves, and appended to
    /// when a member joins.
    /// </summary>
    [SerializeField] private TMP_Text membersList;

    /// <summary>
    /// One entry per Steam user seen in the lobby, matched by steamId; an entry is removed only
    /// through RemovePlayerData once its reconnect timeout runs out.
    /// </summary>
    [SerializeField] private List<PlayerNetworkData> playerData = new List<PlayerNetworkData>();

    /// <summary>
    /// Passed to CreateLobbyAsync as the lobby's member capacity.
    /// </summary>
    private int maxMembers = 4;

    /// <summary>
    /// Null until a lobby is created or joined; Disconnect leaves whatever lobby it holds.
    /// </summary>
    public Lobby? CurrentLobby { get; private set; }

    /// <summary>
    /// Alpha 0 hides the menu buttons while hosting or connected, and alpha 1 shows them again
    /// after a failure or disconnect.
    /// </summary>
    [SerializeField] private CanvasGroup buttonCanvas = null;

    /// <summary>
    /// Filled in Start from Netcode's config; StartClient writes the target Steam id into it before
    /// connecting.
    /// </summary>
    private FacepunchTransport transport = null;

    public static GameNetworkManager Singleton { get; private set; }

    /// <summary>
    /// Netcode gives the host the client id 0, so a disconnect carrying this id means the host has
    /// gone.
    /// </summary>
    private static ulong UNET_HOST_CLIENT_ID = 0;

    /// <summary>
    /// Async void, so callers can't await it; the buttons are hidden only after the lobby request
    /// returns.
    /// </summary>
    public async void StartHost()
    {
        if (!SteamClient.IsValid)
        {
            // Netcode's LogLevel grows in severity, so errors are logged at every level up to and
            // including Error.
            if (NetworkManager.Singleton.LogLevel <= LogLevel.Error) Debug.LogError("[Steam] Failed to start Host, Invalid Client!", this); 
            return;
        }

        // Netcode is already hosting before the lobby exists; the lobby itself is set up later in
        // OnLobbyCreated, when Steam raises that event.
        NetworkManager.Singleton.StartHost();

        // CreateLobbyAsync yields null on failure, which leaves CurrentLobby null.
        CurrentLobby = await SteamMatchmaking.CreateLobbyAsync(maxMembers);

        buttonCanvas.alpha = 0f;
    }

    public void StartClient(SteamId _steamId)
    {
        buttonCanvas.alpha = 0f;

        // Subscribed before StartClient so the first connect event is not missed;
        // OnClientDisconnected removes both handlers again, so each session adds exactly one pair.
        NetworkManager.Singleton.OnClientConnectedCallback += OnClientConnected;
        NetworkManager.Singleton.OnClientDisconnectCallback += OnClientDisconnected;
        //This is for Connecting to a Steam User Id
        transport.targetSteamId = _steamId;

        if (!NetworkManager.Singleton.StartClient())
        {
            if (NetworkManager.Singleton.LogLevel <= LogLevel.Error) Debug.LogError("[UNET] Failed to start Client", this);
            // A failed start shows the menu again so the player can retry.
            buttonCanvas.alpha = 1f;
            return;
        }

        else
        {
            if (NetworkManager.Singleton.LogLevel == LogLevel.Developer) Debug.Log($"Joined Steam Lobby: {_steamId}\n as Steam Client: {SteamClient.Name}", this);
        }
    }

    /// <summary>
    /// Safe to call from several places (quit, host loss), since every step tolerates an absent
    /// lobby.
    /// </summary>
    public void Disconnect()
    {        
        if (NetworkManager.Singleton.LogLevel == LogLevel.Developer) Debug.Log($"Disconnect Called", this);

        CurrentLobby?.Leave();

        buttonCanvas.alpha = 1f;

        // During application quit the NetworkManager may already be destroyed, and Unity's bool
        // check treats a destroyed object as false.
        if (!NetworkManager.Singleton) return;

        // True discards any queued outgoing messages instead of flushing them.
        NetworkManager.Singleton.Shutdown(true);
    }

    private void Awake()
    {
        //There will ever be at most only one Game Manager, so lets set this in Awake.
        //Singleton pattern to maintain only one instance.
        if (!Singleton) Singleton = this;

        //If it's somehow not the original, destroy it.
        else {
            // The duplicate is destroyed and Awake returns before DontDestroyOnLoad, so only the
            // first instance persists.
            Destroy(gameObject);
            return; }

        DontDestroyOnLoad(gameObject);
    }

    /// <summary>
    /// Start runs after every Awake, so the network config can be read here; the client connect and
    /// disconnect callbacks are not attached here but in StartClient.
    /// </summary>
    private void Start()
    {
        //Auto Select Our Transport Version from Netcode
        transport = (FacepunchTransport)NetworkManager.Singleton.NetworkConfig.NetworkTransport;
        if (transport == null) Debug.LogError("Could not locate FacepunchTransport!", this);

        SteamMatchmaking.OnLobbyCreated += OnLobbyCreated;
        SteamMatchmaking.OnLobbyEntered += OnLobbyEntered;
        SteamMatchmaking.OnLobbyGameCreated += OnLobbyGameCreated;
        SteamMatchmaking.OnLobbyInvite += OnLobbyInvite;
        SteamFriends.OnGameLobbyJoinRequested += OnGameLobbyJoinRequested;
        SteamMatchmaking.OnLobbyMemberJoined += OnLobbyMemberJoined;
        SteamMatchmaking.OnLobbyMemberLeave += OnLobbyMemberLeave;
        // Every handler added here is removed in OnDestroy, so a destroyed manager receives no
        // further Steam or Netcode events.
        NetworkManager.Singleton.OnServerStarted += OnServerStarted;
    }

    private void OnDestroy()
    {
        SteamMatchmaking.OnLobbyCreated -= OnLobbyCreated;
        SteamMatchmaking.OnLobbyEntered -= OnLobbyEntered;
        SteamMatchmaking.OnLobbyGameCreated -= OnLobbyGameCreated;
        SteamMatchmaking.OnLobbyInvite -= OnLobbyInvite;
        SteamFriends.OnGameLobbyJoinRequested -= OnGameLobbyJoinRequested;
        SteamMatchmaking.OnLobbyMemberJoined -= OnLobbyMemberJoined;
        SteamMatchmaking.OnLobbyMemberLeave -= OnLobbyMemberLeave;

        // The Steam handlers are removed first, because those events are static and don't depend
        // on NetworkManager still existing.
        if (!NetworkManager.Singleton) return;

        NetworkManager.Singleton.OnServerStarted -= OnServerStarted;
        NetworkManager.Singleton.OnClientConnectedCallback -= OnClientConnected;
        NetworkManager.Singleton.OnClientDisconnectCallback -= OnClientDisconnected;
    }

    /// <summary>
    /// Quitting leaves the Steam lobby and shuts Netcode down.
    /// </summary>
    private void OnApplicationQuit() => Disconnect();

    private void OnServerStarted()
    {
        if (NetworkManager.Singleton.LogLevel == LogLevel.Developer) Debug.Log($"[UNET] Server Started", this);
    }

    #region Unity
    /// <summary>
    /// Raised by Netcode once this client's connection completes; it keeps the menu hidden.
    /// </summary>
    private void OnClientConnected(ulong clientId)
    {
        buttonCanvas.alpha = 0f;

        if (NetworkManager.Singleton.LogLevel == LogLevel.Developer) Debug.Log($"[UNET] Client {clientId} Connected", this);
    }

    private void OnClientDisconnected(ulong clientId)
    {
        if (NetworkManager.Singleton.LogLevel == LogLevel.Developer) Debug.Log($"[UNET] Client {clientId} Disconnected", this);

        buttonCanvas.alpha = 1f;

        // Dropping both handlers here pairs with the additions in StartClient, so a later
        // reconnect doesn't fire them twice.
        NetworkManager.Singleton.OnClientConnectedCallback -= OnClientConnected;
        NetworkManager.Singleton.OnClientDisconnectCallback -= OnClientDisconnected;

        // Losing the host ends the whole session for this client, including leaving the Steam
        // lobby.
        if (clientId == UNET_HOST_CLIENT_ID)
        {
            Debug.LogWarning("[UNET] Host has disconnected!");
            Disconnect();
        }
    }
    #endregion
    #region Steam
    /// <summary>
    /// Raised by Steam after CreateLobbyAsync; only the creator of the lobby receives it.
    /// </summary>
    private void OnLobbyCreated(Result _result, Lobby _lobby)
    {
        if (_result != Result.OK)
        {
            if (NetworkManager.Singleton.LogLevel <= LogLevel.Error) Debug.LogError($"[Steam] Lobby could not be created! {_result}", this);
            return;
        }

        _lobby.SetFriendsOnly();
        _lobby.SetJoinable(true);
        // Records the owner's Steam id as the lobby's game server; Steam then raises
        // OnLobbyGameCreated for the members, which here only logs.
        _lobby.SetGameServer(_lobby.Owner.Id);

        if (NetworkManager.Singleton.LogLevel == LogLevel.Developer) Debug.Log("[Steam] Lobby Created by " + _lobby.Owner.Name, this);

        // The host's own entry uses its Netcode LocalClientId rather than the placeholder 0 used
        // for joiners.
        AddPlayerData(SteamClient.Name, SteamClient.SteamId, NetworkManager.Singleton.LocalClientId);
    }

    /// <summary>
    /// Raised on the local machine for both the host and joiners once they are inside the lobby.
    /// </summary>
    private void OnLobbyEntered(Lobby lobby)
    {
        membersList.text = "Members:";
        foreach (Friend player in lobby.Members)
        {
            membersList.text += "\n" + player.Name;
        }

        // The host already runs Netcode from StartHost, so only joiners start a client here.
        if (NetworkManager.Singleton.IsHost) return;

        StartClient(lobby.Owner.Id);

    }
    private void OnLobbyMemberJoined(Lobby _lobby, Friend _friend)
    {
        membersList.text += "\n" + _friend.Name;

        // A matching steamId means this player left earlier and is still inside the reconnect
        // window.
        foreach (PlayerNetworkData PND in playerData)
        {
            if(PND.steamId == _friend.Id)
            {
                if (NetworkManager.Singleton.LogLevel <= LogLevel.Normal) Debug.Log("[Steam] " + _friend.Name + " Reconnected");
                // Setting Connected makes ConnectionTimeout stop on its next frame, so the entry
                // is kept.
                PND.SetPlayerConnectionStatus(PlayerNetworkData.PlayerConnectionStatus.Connected);

                return;
            }
        }

        if (NetworkManager.Singleton.LogLevel <= LogLevel.Normal) Debug.Log("[Steam] " + _friend.Name + " Connected");

        AddPlayerData(_friend.Name, _friend.Id, 0);
    }

    private void OnLobbyMemberLeave(Lobby _lobby, Friend _friend)
    {
        membersList.text = "Members:";
        foreach (Friend player in _lobby.Members)
        {
            membersList.text += "\n" + player.Name;
        }

        if (NetworkManager.Singleton.LogLevel <= LogLevel.Normal) Debug.Log("[Steam] " + _friend.Name + " Disconnected");

        foreach (PlayerNetworkData PND in playerData)
        {
            if (PND.steamId == _friend.Id)
            {
                // Starts that player's reconnect countdown; an entry already in AwaitReconnect is
                // left alone by SetPlayerConnectionStatus, so no second timer is started.
                PND.SetPlayerConnectionStatus(PlayerNetworkData.PlayerConnectionStatus.AwaitReconnect);

                return;
            }
        }
            
        
    }

    private void OnLobbyGameCreated(Lobby _lobby, uint _ip, ushort _port, SteamId _steamId)
    {
        if (NetworkManager.Singleton.LogLevel == LogLevel.Developer) Debug.Log("[Steam] Game Joined", this);
    }

    private void OnLobbyInvite(Friend _friend, Lobby _lobby)
    {
        Debug.Log("You got an invite from " + _friend.Name, this);
    }

    /// <summary>
    /// Raised when the local player accepts a friend's invite or joins a friend through Steam;
    /// entering the lobby then raises OnLobbyEntered, which starts the client.
    /// </summary>
    private async void OnGameLobbyJoinRequested(Lobby _lobby, SteamId _friendSteamId)
    {
        RoomEnter joinedLobby = await _lobby.Join();

        if (joinedLobby != RoomEnter.Success)
        {
            if (NetworkManager.Singleton.LogLevel <= LogLevel.Error) Debug.LogError($"[Steam] Could not join lobby! \n Code: {joinedLobby}", this);
        }

        else
        {
            // CurrentLobby is set only when Steam reports Success.
            CurrentLobby = _lobby;
        }
    }
    #endregion

    //This turns Steam a profile picture image into a Unity Usable Texture2D.
    public static Texture2D GetTextureFromImage(Image image)
    {
        // Steam's image rows run from top to bottom, while Unity's texture row 0 is at the bottom,
        // so each row is mirrored; channels are scaled from 0–255 to 0–1.
        Texture2D texture = new Texture2D((int)image.Width, (int)image.Height);

        //Go Pixel by Pixel
        //Due to pixel color range difference we have to iterate through each pixel and convert over
        //e.g. Steam uses 255/255 and Unity uses 1f/1f by default for r/g/b/a
        for (int x = 0; x < image.Width; x++)
        {
            // With a height of 4, source row y = 0 lands on texture row 3, and row 3 lands on row
            // 0; a channel value of 255 becomes 1.0 and 51 becomes 0.2.
            for (int y = 0; y < image.Height; y++)
            {
                //Single Pixel conversion
                var p = image.GetPixel(x, y);

                //Apply Changes...
                texture.SetPixel(x, (int)image.Height - 1 - y, new UnityEngine.Color(p.r / 255.0f, p.g / 255.0f, p.b / 255.0f, p.a / 255.0f));
            }
        }

        // Apply uploads the SetPixel changes; without it the texture keeps showing its old
        // contents.
        texture.Apply();
        return texture;
    }

    /// <summary>
    /// Async void, so the entry appears in playerData only after the avatar download finishes; a
    /// lookup made right after the call won't find it yet.
    /// </summary>
    public async void AddPlayerData(string _steamName, ulong _steamId, ulong _clientId) //We'll use this when we join a lobby / Create one
    {

        PlayerNetworkData PND = new PlayerNetworkData();

        PND.steamName = _steamName;
        PND.steamId = _steamId;

        // The avatar is fetched by Steam id, so the texture matches whichever player this entry is
        // for.
        Image? img = await SteamFriends.GetLargeAvatarAsync(_steamId);
        PND.profileImage = GameNetworkManager.GetTextureFromImage(img.Value);

        PND.clientId = _clientId;

        playerData.Add(PND);
    }

    /// <summary>
    /// Called by PlayerNetworkData when its status becomes Disconnected.
    /// </summary>
    public void RemovePlayerData(PlayerNetworkData data)
    {
        playerData.Remove(data);
    }

    /// <summary>
    /// Run as a coroutine on the Singleton, one per player in AwaitReconnect. It counts down from
    /// maxTimoutSeconds by each frame's delta time. At 60 fps the 300-second default takes about
    /// 18,000 frames.
    /// </summary>
    public IEnumerator ConnectionTimeout(PlayerNetworkData data)
    {
        //Countdown until Timeout

        for (float timeoutCounter = data.maxTimoutSeconds; timeoutCounter >= 0f; timeoutCounter -= Time.deltaTime)
        {
            // Updates the remaining time each frame so it can be seen on the entry in the
            // Inspector.
            data.timeoutTimer = timeoutCounter;

            // Ends the countdown as soon as the player reconnects, leaving the entry in place.
            if (data.ConnectionStatus == PlayerNetworkData.PlayerConnectionStatus.Connected) yield break;

            yield return null;
        }

        //Shut it down...
        data.SetPlayerConnectionStatus(PlayerNetworkData.PlayerConnectionStatus.Disconnected);
    }
}
