/*
 * A serializable record of one Steam player: name, id, avatar and Netcode client id, plus a
 * connection status whose changes start the reconnect timeout or remove the player through
 * GameNetworkManager.Singleton.
 */
using UnityEngine;

[System.Serializable]
public class PlayerNetworkData
{
    public enum PlayerConnectionStatus
    {
        Connected,
        AwaitReconnect,
        Disconnected
    }
    
    [Header("Steam")]
    public string steamName;
    public ulong steamId;
    public Texture2D profileImage;

    [Header("Unity")]
    public ulong clientId;

    /// <summary>
    /// Defaults to Connected, the first enum value, so a new entry starts out connected.
    /// </summary>
    public PlayerConnectionStatus ConnectionStatus;
    public readonly float maxTimoutSeconds = 300f;
    public float timeoutTimer = 0f;

    public void SetPlayerConnectionStatus(PlayerConnectionStatus _connectionStatus)
    {
        // Repeating the current status does nothing, so it can't start a second timeout or remove
        // the entry twice.
        if (ConnectionStatus == _connectionStatus) return;

        ConnectionStatus = _connectionStatus;

        switch (ConnectionStatus)
        {
            case PlayerConnectionStatus.Connected:
                break;
            case PlayerConnectionStatus.AwaitReconnect:
                GameNetworkManager.Singleton.StartCoroutine(GameNetworkManager.Singleton.ConnectionTimeout(this));
                break;
            case PlayerConnectionStatus.Disconnected:
                GameNetworkManager.Singleton.RemovePlayerData(this);
                break;
        }

    }
}
