/*
 * An alternative Steam lobby flow. It creates a lobby, starts the Netcode host only after Steam
 * reports that the lobby exists, and starts a Netcode client pointed at the owner when the player
 * enters someone else's lobby. Steam handlers are attached in OnEnable and removed in OnDisable,
 * so they run only while the component is enabled. The member list is rebuilt on entry and when a
 * member disconnects, and appended to when someone joins.
 */
using Steamworks;
using Steamworks.Data;
using UnityEngine;
using TMPro;

using Netcode.Transports.Facepunch;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;

public class SteamManager : MonoBehaviour
{
    private Lobby? currentLobby;

    [SerializeField] private CanvasGroup ButtonCanvasGroup;

    [SerializeField] private TMP_Text membersList;

    public async void HostLobby()
    {
        Debug.Log("Hosting Lobby");
        
        // Requests room for 100 members; a null result means Steam could not create the lobby.
        currentLobby = await SteamMatchmaking.CreateLobbyAsync(maxMembers: 100);


        if (!currentLobby.HasValue)
        {
            Debug.Log("Lobby Failed to Host");
            return;
        }


        Debug.Log("Lobby Hosted");
    }

    private void Update()
    {
        
        if (Input.GetKeyDown(KeyCode.R))
        {
            // Pressing R logs the current state of Steam's networking relay.
            Debug.LogWarning($"Relay Status: {SteamNetworkingUtils.Status}");
        }
        
    }

    private void OnEnable()
    {
        SteamMatchmaking.OnLobbyCreated += LobbyCreated;
        SteamMatchmaking.OnLobbyEntered += LobbyEntered;
        SteamFriends.OnGameLobbyJoinRequested += GameLobbyJoinRequested;
        SteamMatchmaking.OnLobbyMemberJoined += LobbyMemberJoined;
        // Member departures are tracked through the disconnect event, not the leave event.
        SteamMatchmaking.OnLobbyMemberDisconnected += LobbyMemberDisconnected;
    }

    private void LobbyMemberJoined(Lobby lobby, Friend friend)
    {
        membersList.text += "\n" + friend.Name;
        Debug.Log(friend.Name + " joined the lobby");
    }
    
    private void LobbyMemberDisconnected(Lobby lobby, Friend friend)
    {
        membersList.text = "Members:";
        foreach (Friend player in lobby.Members)
        {
            membersList.text += "\n" + player.Name;
        }
    }

    private void OnDisable()
    {
        SteamMatchmaking.OnLobbyCreated -= LobbyCreated;
        SteamMatchmaking.OnLobbyEntered -= LobbyEntered;
        SteamFriends.OnGameLobbyJoinRequested -= GameLobbyJoinRequested;
        SteamMatchmaking.OnLobbyMemberJoined -= LobbyMemberJoined;
        SteamMatchmaking.OnLobbyMemberDisconnected -= LobbyMemberDisconnected;
    }

    private async void GameLobbyJoinRequested(Lobby lobby, SteamId steamUserId)
    {
        try
        {
            // A non-success result is thrown so that it and any exception from Join reach the same
            // error log.
            if (await lobby.Join() != RoomEnter.Success) throw new System.Exception();
            Debug.Log($"Joined Lobby: {lobby.Id}");
            
        }
        catch 
        {
            Debug.LogError($"Failed to join Friends Room");
        }
        
    }

    /// <summary>
    /// Hides the buttons and blocks clicks on them, then lists every member afresh.
    /// </summary>
    private void LobbyEntered(Lobby lobby)
    {
        ButtonCanvasGroup.alpha = 0;
        ButtonCanvasGroup.blocksRaycasts = false;
        ButtonCanvasGroup.interactable = false; 

        Debug.Log($"Entered Lobby: {lobby.Id}");
        
        membersList.text = "Members:";
        foreach (Friend player in lobby.Members)
        {
            membersList.text += "\n" + player.Name;
        }
        
        // The host already started Netcode in LobbyCreated, so only joiners go on to connect.
        if (NetworkManager.Singleton.IsHost)
        {
            return;
        }
        else
        {
            // The transport is taken from the NetworkManager's own GameObject and pointed at the
            // lobby owner's Steam id.
            NetworkManager.Singleton.gameObject.GetComponent<FacepunchTransport>().targetSteamId = lobby.Owner.Id;
            if (!NetworkManager.Singleton.StartClient())
            {
                Debug.LogError("[Unity.Net] Failed to start Client", this);
                // If the client fails to start, the buttons are shown and made clickable again so
                // the player can retry.
                ButtonCanvasGroup.alpha = 1;
                ButtonCanvasGroup.blocksRaycasts = true;
                ButtonCanvasGroup.interactable = true; 
            }
        }
        
    }

    private void LobbyCreated(Result result, Lobby lobby)
    {
        if (result != Result.OK)
        {
            Debug.Log($"Failed to create Lobby: {lobby.Id}");
            return;
        }

        lobby.SetFriendsOnly();
        lobby.SetJoinable(true);
        // The host starts only once the lobby is confirmed, so a failed lobby never leaves Netcode
        // running.
        NetworkManager.Singleton.StartHost();
        Debug.Log($"Created Lobby: {lobby.Id}");
    }
}
