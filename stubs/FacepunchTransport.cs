// Stand-in for the Facepunch Steam transport for Netcode: it reaches only a Steam user that the
// Steam stand-in knows, while Steam is running.
using Steamworks;
using Unity.Netcode;

namespace Netcode.Transports.Facepunch
{
    public class FacepunchTransport : NetworkTransport
    {
        public ulong targetSteamId;

        public override bool StartClient() => SteamClient.IsValid && SteamFriends.Users.ContainsKey(targetSteamId);
    }
}
