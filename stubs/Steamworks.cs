// Stand-in for Facepunch's Steamworks API: the Steam client of one signed-in user, all in this
// process; the start plays the other users and their lobbies. Tasks complete at once, and events wait
// in a queue until RunCallbacks, as Steam's callbacks do; a join's result comes after its entered event.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Steamworks.Data;

namespace Steamworks
{
    public enum Result { OK, Fail }

    public enum RoomEnter { Success, Full }

    public enum SteamNetworkingAvailability { CannotTry, Current }

    public struct SteamId
    {
        public ulong Value;

        public static implicit operator SteamId(ulong value) => new SteamId { Value = value };
        public static implicit operator ulong(SteamId id) => id.Value;
        public override string ToString() => Value.ToString();
    }

    public struct Friend
    {
        public SteamId Id;

        public Friend(SteamId id) => Id = id;

        public string Name => SteamFriends.Users[Id].Name;
    }

    public static class SteamClient
    {
        static readonly Queue<Action> callbacks = new Queue<Action>();

        public static bool IsValid { get; private set; }
        public static SteamId SteamId { get; private set; }
        public static string Name => new Friend(SteamId).Name;

        /// <summary>For the start: Steam is running with this user signed in.</summary>
        public static void SignIn(SteamId id, string name, Image avatar)
        {
            SteamFriends.Add(id, name, avatar);
            SteamId = id;
            IsValid = true;
        }

        internal static void Queue(Action callback) => callbacks.Enqueue(callback);

        public static void RunCallbacks()
        {
            while (callbacks.Count > 0) callbacks.Dequeue()();
        }

        /// <summary>Forgets the user, the other users, the lobbies and the queued events.</summary>
        public static void Shutdown()
        {
            IsValid = false;
            SteamId = default;
            callbacks.Clear();
            SteamFriends.Users.Clear();
            SteamMatchmaking.CurrentLobby = SteamMatchmaking.Invited = null;
        }
    }

    public static class SteamFriends
    {
        internal static readonly Dictionary<ulong, (string Name, Image Avatar)> Users = new Dictionary<ulong, (string, Image)>();

        public static Action<Lobby, SteamId> OnGameLobbyJoinRequested;

        /// <summary>For the start: another Steam user, a friend.</summary>
        public static void Add(SteamId id, string name, Image avatar) => Users[id] = (name, avatar);

        public static Task<Image?> GetLargeAvatarAsync(SteamId id) =>
            Task.FromResult(Users.TryGetValue(id, out var user) ? user.Avatar : (Image?)null);

        /// <summary>For the start: the user accepts the last invite.</summary>
        public static void AcceptInvite()
        {
            Lobby lobby = SteamMatchmaking.Invited.Value;
            SteamClient.Queue(() => OnGameLobbyJoinRequested?.Invoke(lobby, lobby.Owner.Id));
        }
    }

    public static class SteamMatchmaking
    {
        public static Action<Result, Lobby> OnLobbyCreated;
        public static Action<Lobby> OnLobbyEntered;
        public static Action<Lobby, uint, ushort, SteamId> OnLobbyGameCreated;
        public static Action<Friend, Lobby> OnLobbyInvite;
        public static Action<Lobby, Friend> OnLobbyMemberJoined;
        public static Action<Lobby, Friend> OnLobbyMemberLeave;
        public static Action<Lobby, Friend> OnLobbyMemberDisconnected;

        /// <summary>The lobby that the signed-in user is in.</summary>
        public static Lobby? CurrentLobby { get; internal set; }
        internal static Lobby? Invited;
        static ulong lastLobbyId = 109775240000000000;

        public static Task<Lobby?> CreateLobbyAsync(int maxMembers = 2)
        {
            if (!SteamClient.IsValid) return Task.FromResult<Lobby?>(null);
            Lobby lobby = Open(SteamClient.SteamId, maxMembers);
            SteamClient.Queue(() => OnLobbyCreated?.Invoke(Result.OK, lobby));
            Entered(lobby);
            return Task.FromResult<Lobby?>(lobby);
        }

        static Lobby Open(SteamId owner, int maxMembers) =>
            new Lobby(new Lobby.Room { Id = ++lastLobbyId, Owner = owner, MaxMembers = maxMembers, Members = { owner } });

        internal static void Entered(Lobby lobby)
        {
            CurrentLobby = lobby;
            SteamClient.Queue(() => OnLobbyEntered?.Invoke(lobby));
        }

        /// <summary>For the start: a friend opens a lobby and invites the user.</summary>
        public static void Invite(SteamId friend, int maxMembers)
        {
            Lobby lobby = Open(friend, maxMembers);
            Invited = lobby;
            SteamClient.Queue(() => OnLobbyInvite?.Invoke(new Friend(friend), lobby));
        }

        /// <summary>For the start: a user joins the user's lobby.</summary>
        public static void MemberJoins(SteamId id) => Member(id, true, () => OnLobbyMemberJoined);

        /// <summary>For the start: a user leaves, or drops from, the user's lobby.</summary>
        public static void MemberLeaves(SteamId id, bool drops) =>
            Member(id, false, () => drops ? OnLobbyMemberDisconnected : OnLobbyMemberLeave);

        // A member event reaches the user only while the user is still in that lobby.
        static void Member(SteamId id, bool joins, Func<Action<Lobby, Friend>> handler)
        {
            if (CurrentLobby is not Lobby lobby) return;
            if (joins) lobby.room.Members.Add(id);
            else lobby.room.Members.Remove(id);
            SteamClient.Queue(() =>
            {
                if (lobby.room.Members.Contains(SteamClient.SteamId)) handler()?.Invoke(lobby, new Friend(id));
            });
        }
    }

    public static class SteamNetworkingUtils
    {
        public static SteamNetworkingAvailability Status =>
            SteamClient.IsValid ? SteamNetworkingAvailability.Current : SteamNetworkingAvailability.CannotTry;
    }
}

namespace Steamworks.Data
{
    public struct Color
    {
        public byte r, g, b, a;
    }

    public struct Image
    {
        public uint Width, Height;

        /// <summary>RGBA bytes, row by row from the top.</summary>
        public byte[] Data;

        public Color GetPixel(int x, int y)
        {
            int i = (y * (int)Width + x) * 4;
            return new Color { r = Data[i], g = Data[i + 1], b = Data[i + 2], a = Data[i + 3] };
        }
    }

    public struct Lobby
    {
        internal class Room
        {
            public SteamId Id, Owner, GameServer;
            public int MaxMembers;
            public bool FriendsOnly, Joinable;
            public List<SteamId> Members = new List<SteamId>();
        }

        internal readonly Room room;

        internal Lobby(Room room) => this.room = room;

        public SteamId Id => room.Id;
        public Friend Owner => new Friend(room.Owner);
        public IEnumerable<Friend> Members => room.Members.Select(id => new Friend(id)).ToList();
        public int MaxMembers => room.MaxMembers;
        public bool FriendsOnly => room.FriendsOnly;
        public bool Joinable => room.Joinable;
        public SteamId GameServer => room.GameServer;

        public bool SetFriendsOnly() => room.FriendsOnly = true;
        public bool SetJoinable(bool joinable) => room.Joinable = joinable;

        public void SetGameServer(SteamId steamServer)
        {
            room.GameServer = steamServer;
            Lobby lobby = this;
            SteamClient.Queue(() => SteamMatchmaking.OnLobbyGameCreated?.Invoke(lobby, 0, 0, steamServer));
        }

        public void Leave()
        {
            room.Members.Remove(SteamClient.SteamId);
            SteamMatchmaking.CurrentLobby = null;
        }

        public Task<RoomEnter> Join()
        {
            if (room.Members.Count >= room.MaxMembers) return Task.FromResult(RoomEnter.Full);
            room.Members.Add(SteamClient.SteamId);
            SteamMatchmaking.Entered(this);
            var result = new TaskCompletionSource<RoomEnter>();
            SteamClient.Queue(() => result.SetResult(RoomEnter.Success));
            return result.Task;
        }
    }
}
