using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

// The stand-ins keep static state, so scripts run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>One test a job: command scripts run through the example's loop, as the program joins the scripts.</summary>
public class JobTests
{
    /// <summary>
    /// Signs in Alice (1) with a 2x2 avatar and adds Bob (2) with 2x2 and Carol (3) with 1x1, the
    /// sizes the show rows report.
    /// </summary>
    const string Users = "signin 1 Alice 2x2 FF0000FF\nuser 2 Bob 2x2 00FF00FF\nuser 3 Carol 1x1 0000FFFF\n";

    static string Run(string script)
    {
        var output = new StringWriter();
        new Program().Run(new StringReader(script + "\nquit"), output);
        return output.ToString();
    }

    // What each show printed, in order.
    static string[] Shows(string output) => output.Split("> show").Skip(1).ToArray();

    static int Count(string text, string part) => text.Split('\n').Count(line => line.StartsWith(part));

    [Fact]
    public void HostingStartsNetcodeAndAFriendsOnlyLobby()
    {
        string output = Run(Users + "scene GameNetworkManager\nloglevel Developer\nclick host\nshow");
        Assert.Contains("[UNET] Server Started", output);
        string show = Shows(output)[0];
        Assert.Contains("owner Alice (1), members Alice (1/4), friends only True, joinable True, game server 1", show);
        Assert.Contains("netcode: host", show);
        Assert.Contains("buttons: alpha 0,", show);
        Assert.Contains("members: Members: | Alice\n", show);
        Assert.Contains("player data: Alice, steam id 1, client 0, Connected, 0.0 s left, avatar 2x2", show);
        Assert.Equal(1, Count(show, "player data:"));

        // Without signin Steam is not valid, so hosting makes no lobby, Netcode stays off and the
        // buttons stay visible.
        show = Shows(Run("scene GameNetworkManager\nclick host\nshow"))[0];
        Assert.Contains("lobby: none", show);
        Assert.Contains("netcode: off", show);
        Assert.Contains("buttons: alpha 1,", show);
    }

    [Fact]
    public void MembersWhoLeaveHaveFiveMinutesToComeBack()
    {
        // wait 200 runs 2000 frames, inside the 300 s window, so Bob comes back as Connected;
        // Carol's wait 301 passes it, and her row is gone.
        string[] shows = Shows(Run(Users + "scene GameNetworkManager\nclick host\njoins 2\njoins 3\nshow\nleaves 2\nshow\n"
            + "wait 200\njoins 2\nshow\nleaves 3\nwait 301\nshow"));
        Assert.Contains("members: Members: | Alice | Bob | Carol\n", shows[0]);
        Assert.Contains("player data: Bob, steam id 2, client 0, Connected, 0.0 s left, avatar 2x2", shows[0]);
        Assert.Contains("player data: Carol, steam id 3, client 0, Connected, 0.0 s left, avatar 1x1", shows[0]);
        Assert.Contains("members: Members: | Alice | Carol\n", shows[1]);
        Assert.Contains("player data: Bob, steam id 2, client 0, AwaitReconnect", shows[1]);
        Assert.Contains("player data: Bob, steam id 2, client 0, Connected", shows[2]);
        // Only the text from the first player data row on is checked, so Carol's name elsewhere in
        // the snapshot does not count.
        Assert.DoesNotContain("Carol", shows[3].Split("player data:", 2)[1]);
        Assert.Equal(2, Count(shows[3], "player data:"));
    }

    [Fact]
    public void JoiningAFriendsGameStartsAClientAimedAtTheOwner()
    {
        // Bob opens a lobby for 4 and invites Alice; accept queues the join request, which the
        // scene handles in that command's frame.
        string output = Run(Users + "scene GameNetworkManager\ninvite 2 4\naccept\nshow");
        Assert.Contains("You got an invite from Bob", output);
        string show = Shows(output)[0];
        Assert.Contains("members: Members: | Bob | Alice\n", show);
        Assert.Contains("netcode: client 1 to 2", show);
        Assert.Contains("buttons: alpha 0,", show);
        // A second lobby, after the first host left: the client is aimed at its owner.
        Assert.Matches(@"netcode: client \d+ to 3", Run(Users + "scene GameNetworkManager\ninvite 2 4\naccept\nleaves 2\ninvite 3 4\naccept\nshow"));

        // A lobby for 1 already holds Bob, so Join returns Full.
        output = Run(Users + "scene GameNetworkManager\nloglevel Error\ninvite 2 1\naccept\nshow");
        Assert.Matches(@"Error: \[Steam\] Could not join lobby!.*\n Code: Full", output);
        Assert.Contains("netcode: off", output);
    }

    [Fact]
    public void LeavingShowsTheButtonsAndStopsNetcode()
    {
        // Two ways out: the host clicks disconnect, or a client's lobby owner leaves.
        foreach (string leave in new[] { "click host\nclick disconnect", "invite 2 4\naccept\nleaves 2" })
        {
            string show = Shows(Run(Users + "scene GameNetworkManager\n" + leave + "\nshow"))[0];
            Assert.Contains("lobby: none", show);
            Assert.Contains("buttons: alpha 1,", show);
            Assert.Contains("netcode: off", show);
        }
    }

    [Fact]
    public void SteamManagerHostsJoinsAndListsMembers()
    {
        string output = Run(Users + "scene SteamManager\nclick host\nshow\njoins 2\nshow\ndrops 2\nshow\nkey R");
        string[] shows = Shows(output);
        Assert.Contains("members Alice (1/100)", shows[0]);
        Assert.Contains("netcode: host", shows[0]);
        Assert.Contains("buttons: alpha 0, blocks raycasts False, interactable False", shows[0]);
        Assert.Contains("members: Members: | Alice\n", shows[0]);
        Assert.Contains("members: Members: | Alice | Bob\n", shows[1]);
        Assert.Contains("members: Members: | Alice\n", shows[2]);
        // shows[2] runs to the end of the output, so it includes what the key R frame logged.
        Assert.Contains("Warning: Relay Status: Current", shows[2]);

        Assert.Contains("netcode: client 1 to 2", Run(Users + "scene SteamManager\ninvite 2 4\naccept\nshow"));
        output = Run(Users + "scene SteamManager\ninvite 2 1\naccept");
        Assert.Contains("Error: Failed to join Friends Room", output);
        Assert.DoesNotContain("Joined Lobby", output);
        // Without signin CreateLobbyAsync returns null.
        Assert.Contains("Lobby Failed to Host", Run("scene SteamManager\nclick host"));
    }

    [Fact]
    public void ProfileShowsTheSignedInUser()
    {
        Assert.Contains("profile: Alice, avatar 2x2, first texel RGBA(1.000, 0.000, 0.000, 1.000)", Run(Users + "scene SteamManager\nshow"));
        Assert.Contains("profile: Player, no avatar", Run("scene SteamManager\nshow"));
    }

    [Fact]
    public void OnlyTheOwnerMovesAndWritesItsNumber()
    {
        // Player 0 is owned by the host, whose LocalClientId is 0; player 1 belongs to another
        // client.
        string output = Run(Users + "scene GameNetworkManager\nclick host\nspawn 0\nspawn 1\nkey T\nkey T\nkey T\n"
            + "move 1 0\nwait 1.9\nmove 0 0\nshow");
        // Three presses, so a draw equal to the start value (1) can't hide the change.
        MatchCollection numbers = Regex.Matches(output, @"^(\d+); randomNumber:(\d+)$", RegexOptions.Multiline);
        // Every printed number line must come from owner 0 and fall in 0..99.
        Assert.NotEmpty(numbers);
        Assert.All(numbers, m => Assert.Equal("0", m.Groups[1].Value));
        Assert.All(numbers, m => Assert.InRange(int.Parse(m.Groups[2].Value), 0, 99));
        // Only the owner's player moved; the other stayed at the origin.
        Assert.Contains("player 0 at (6.00, 0.00, 0.00)", output);
        Assert.Contains("player 1 at (0.00, 0.00, 0.00)", output);
    }

    [Fact]
    public void SavingAndLoadingKeepsTheDictionary()
    {
        string output = Run("save name=Alice level=3");
        // The arrays keep the order in which the pairs were given.
        Assert.Contains("m_keys: name, level\nm_values: Alice, 3\nloaded: name=Alice, level=3\n", output);
    }
}
