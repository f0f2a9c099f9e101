/*
 * Drives the game's account features end to end. Each test runs against its own account server on
 * a loopback port. It acts as the player through TestGame clicks and field fills, and as other
 * players through raw HTTP calls carrying their bearer tokens. StartServer runs as a field
 * initializer, so xUnit's fresh class instance per test gives every test an empty server; it also
 * redirects the static AccountService.BaseUrl, which Dispose points back at the offline URL.
 * Replies arrive asynchronously, so tests advance frames with Until or NextBeat before asserting,
 * and Call starts AccountService tasks on the main loop so their continuations run during those
 * frames.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using AccountServer;
using AlienGame.Net;
using AlienGame.Save;
using Xunit;

namespace AlienGame.Tests
{
    /// <summary>Sign-in, friends, invites, gifts, presence and the server's verdicts through AccountService, against the account server stand-in.</summary>
    public class AccountTests : IDisposable
    {
        /// <summary>
        /// Static because the static Send helpers use it, so one client serves every test instance.
        /// </summary>
        static readonly HttpClient http = new HttpClient();
        /// <summary>
        /// Runs once per test, as xUnit builds a new instance for each, so accounts never carry
        /// over between tests.
        /// </summary>
        readonly Server server = StartServer();
        TestGame game;
        /// <summary>
        /// Set only by Start(true); Friend posts with it, so Friend needs a signed-in start first.
        /// </summary>
        string me;   // zib's token

        /// <summary>Starts the account server stand-in on a free port of this machine and points the game at it.</summary>
        internal static Server StartServer()
        {
            // Port 0 makes the OS pick a free port; the probe is stopped so that the server can
            // bind that same port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var server = new Server().Start(port);
            // BaseUrl is static, so every AccountService call in the process goes to this server
            // until Dispose resets it.
            AccountService.BaseUrl = server.Url;
            return server;
        }

        /// <summary>Sends a call to the server as a player outside the game would; gives the status code and the JSON reply.</summary>
        internal static (int code, JsonElement json) Send(Server server, string path, object body = null, string token = null)
        {
            // The method follows the body: no body sends GET, any body (even an empty object)
            // sends POST with it as JSON.
            using var req = new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post, server.Url + path);
            if (body != null) req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            if (token != null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var reply = http.Send(req);
            // The status code is returned rather than checked, so error replies reach the
            // assertions; Clone gives an element that does not depend on the parsed document. A
            // reply that is not JSON makes Parse throw.
            return ((int)reply.StatusCode, JsonDocument.Parse(reply.Content.ReadAsStringAsync().Result).RootElement.Clone());
        }

        /// <summary>Creates an account with the password "secret1" and gives its token.</summary>
        internal static string Register(Server server, string name) =>
            Send(server, "/register", new { username = name, password = "secret1" }).json.GetProperty("token").GetString();

        (int code, JsonElement json) Send(string path, object body = null, string token = null) => Send(server, path, body, token);

        /// <summary>Creates the account and makes it zib's friend; gives its token.</summary>
        string Friend(string name)
        {
            string token = Register(server, name);
            // zib's request to the new account comes first; the account's request back to zib then
            // makes them friends, as the ACCEPT and AddFriend tests show for the same pairing.
            Send("/friends/add", new { username = name }, me);
            Send("/friends/add", new { username = "zib" }, token);
            return token;
        }

        /// <summary>What a friend sees of zib on its friends list.</summary>
        JsonElement ZibAsSeenBy(string token) => Send("/friends", null, token).json.GetProperty("friends").EnumerateArray().Single();

        /// <summary>Starts the game; signed in as zib (a new account) when asked.</summary>
        TestGame Start(bool signedIn, Action<SaveData> seed = null)
        {
            // Registered before the game starts, so the seeded save already holds a working token.
            if (signedIn) me = Register(server, "zib");
            // The seed runs after the account fields are filled, so a test can overwrite them, as
            // the auth failure test does with its "unknown" token.
            game = new TestGame(s => { if (signedIn) { s.accountUser = "zib"; s.accountToken = me; } seed?.Invoke(s); });
            return game;
        }

        /// <summary>Opens FRIENDS and waits for the lists that it asks the server for.</summary>
        void OpenFriends()
        {
            // Compared by reference, so this waits for the refresh to assign a new Friends object,
            // not for its contents to change.
            var before = AccountService.Friends;
            game.Do("click FRIENDS");
            Until(() => AccountService.Friends != before);
        }

        /// <summary>Runs frames, letting the server's replies arrive, until the condition holds (5 s at most).</summary>
        void Until(Func<bool> condition)
        {
            var end = DateTime.UtcNow.AddSeconds(5);
            // Wait(1) advances one frame so the game can handle a reply; Sleep(1) gives real time
            // for the HTTP round trip to finish.
            while (!condition() && DateTime.UtcNow < end) { game.Wait(1); Thread.Sleep(1); }
            // Checked once more after the loop, so a condition that turns true right at the
            // deadline still passes.
            Assert.True(condition(), "condition not reached in 5 s");
        }

        /// <summary>Starts a game call on the main thread's context, so its awaits resume between frames.</summary>
        static T Call<T>(Func<T> start)
        {
            T task = default;
            // The task is read after Invoke returns, so this relies on Invoke running the delegate
            // before returning; otherwise task would still be default.
            UnityEngine.PlayerLoop.Invoke(() => task = start());
            return task;
        }

        /// <summary>Runs the ten game seconds to the next heartbeat and lets its reply be handled.</summary>
        internal static void NextBeat(TestGame game)
        {
            // 600 frames reach the heartbeat; the next 60 frames, with 5 ms of real time each,
            // leave room for its reply to arrive and be handled.
            game.Wait(600);
            for (int i = 0; i < 60; i++) { game.Wait(1); Thread.Sleep(5); }
        }

        public void Dispose()
        {
            // Reset before the server goes away, so the next test starts offline until its own
            // StartServer runs.
            AccountService.BaseUrl = TestGame.OfflineUrl;
            game?.Dispose();
            server.Dispose();
        }

        [Fact]
        public void CreateAccountSavesTokenAndTitleShowsIt()
        {
            // Not signed in, so FRIENDS shows the sign-in form with the User and Pass fields.
            Start(false);
            game.Do("click FRIENDS");
            NetTests.Fill("User", "zib");
            NetTests.Fill("Pass", "secret1");
            game.Do("click CREATE ACCOUNT");
            Until(() => game.Ui().Contains("Welcome aboard, zib!"));
            var save = SaveSystem.Load();
            // A 200 from the server proves the saved token is a live one, not just a non-empty
            // string.
            Assert.Equal(200, Send("/friends", null, save.accountToken).code);
            Assert.Equal("zib", save.settings.playerName);
            game.Do("click BACK");
            Assert.Contains("Signed in as zib", game.Ui());
        }

        [Fact]
        public void WrongPasswordShowsServerError()
        {
            // The account exists before the attempt, so the failure comes from the password, not
            // from an unknown name.
            Register(server, "zib");
            Start(false);
            game.Do("click FRIENDS");
            NetTests.Fill("User", "zib");
            NetTests.Fill("Pass", "nope");
            game.Do("click SIGN IN");
            Until(() => game.Ui().Contains("Wrong username or password."));
            Assert.False(AccountService.SignedIn);
        }

        [Fact]
        public void SignOutGoesOfflineAndDropsTheToken()
        {
            Start(true);
            string zorp = Friend("zorp");
            OpenFriends();
            // Online only turns true once the game's presence has reached the server, so sign-out
            // is tested from a known online state.
            Until(() => ZibAsSeenBy(zorp).GetProperty("online").GetBoolean());
            game.Do("click SIGN OUT");
            Until(() => !AccountService.SignedIn);
            // The token is cleared to an empty string, not null.
            Assert.Equal("", SaveSystem.Load().accountToken);
            Assert.Contains("[CREATE ACCOUNT]", game.Ui());
            Assert.False(ZibAsSeenBy(zorp).GetProperty("online").GetBoolean());
            // The old token is refused afterwards, so signing out also ends the session on the
            // server.
            Assert.Equal(401, Send("/friends", null, me).code);
        }

        [Fact]
        public void FriendsListShowsFriendsRequestsAndRecentPlayersThenAcceptAndAdd()
        {
            // The recent player comes from the local save; the server knows nothing of it.
            Start(true, s => s.recentPlayers.Add("HostZib"));
            string zorp = Friend("zorp");
            Send("/presence", new { status = "In the mothership" }, zorp);
            // blip asks zib but zib never asks back, which leaves one incoming request; glorp has
            // no link at all and is used for ADD below.
            Send("/friends/add", new { username = "zib" }, Register(server, "blip"));
            Register(server, "glorp");
            OpenFriends();
            string ui = game.Ui();
            // zorp posted presence and so counts as online: one online of one friend. After ACCEPT
            // it reads 1 ONLINE / 2, because blip never posted presence.
            Assert.Contains("FRIENDS  -  1 ONLINE / 1", ui);
            Assert.Contains("FRIEND REQUESTS (1)", ui);
            Assert.Contains("In the mothership", ui);
            Assert.Contains("blip", ui);
            Assert.Contains("RECENTLY PLAYED WITH", ui);
            Assert.Contains("HostZib", ui);
            game.Do("click ACCEPT");
            Until(() => game.Ui().Contains("You and blip are now friends!"));
            Assert.Contains("FRIENDS  -  1 ONLINE / 2", game.Ui());
            NetTests.Fill("Add", "glorp");
            game.Do("click ADD");
            Until(() => game.Ui().Contains("Friend request sent to glorp."));
            // glorp has not asked zib back, so the new request stays outgoing and pending.
            Assert.Contains("WAITING FOR THEM TO ACCEPT", game.Ui());
        }

        [Fact]
        public void AddFriendReportsEachServerResult()
        {
            Start(true);
            // The account is named with a capital B and has already asked zib, so zib's first add
            // completes the friendship.
            Send("/friends/add", new { username = "zib" }, Register(server, "Blip"));
            (bool ok, string msg) Add(string name)
            {
                var t = Call(() => AccountService.AddFriend(name));
                Until(() => t.IsCompleted);
                return t.Result;
            }
            // " blip " matches "Blip" once trimmed and compared without case, and the messages use
            // the stored name; a second add reports the existing friendship instead of failing.
            Assert.Equal((true, "You and Blip are now friends!"), Add(" blip "));
            Assert.Equal((true, "You're already friends with Blip."), Add("blip"));
            Assert.Equal((false, "There's no player called nobody."), Add("nobody"));
        }

        [Fact]
        public void RemoveFriendNeedsSureThenPosts()
        {
            Start(true);
            string zorp = Friend("zorp");
            OpenFriends();
            // The first click only arms the button; zib still being on zorp's list proves nothing
            // was sent yet.
            game.Do("click REMOVE");
            Assert.Equal("zib", ZibAsSeenBy(zorp).GetProperty("username").GetString());
            game.Do("click SURE?");
            Until(() => game.Ui().Contains("Removed zorp."));
            Assert.Empty(Send("/friends", null, zorp).json.GetProperty("friends").EnumerateArray());
        }

        [Fact]
        public void InviteCarriesTheJoinCodeOfTheGameJustHosted()
        {
            Start(true);
            string zorp = Friend("zorp");
            game.Do("click MULTIPLAYER");
            game.Do("click HOST PRIVATE");
            // Read right after hosting, so the test knows which code the invite must carry.
            string code = NetBootstrap.JoinCode;
            game.WaitUntil(() => game.Scene() == "Hub_UFO");
            var t = Call(() => AccountService.Invite("zorp"));
            Until(() => t.IsCompleted);
            // A null result is what this test expects when the invite went through.
            Assert.Null(t.Result);
            // zorp reads its pending invites from the reply to a presence post, which also sets
            // zorp's status to empty.
            var invite = Send("/presence", new { status = "" }, zorp).json.GetProperty("invites").EnumerateArray().Single();
            Assert.Equal("zib", invite.GetProperty("from").GetString());
            Assert.Equal(code, invite.GetProperty("joinCode").GetString());
            // Hosting is reflected in zib's status, which friends see with the co-op count at its
            // end.
            Assert.EndsWith("(co-op 1/5)", ZibAsSeenBy(zorp).GetProperty("status").GetString());
        }

        [Fact]
        public void ReceivedInvitePopsUpOnceAndAcceptJoinsByCode()
        {
            Start(true);
            string zorp = Friend("zorp");
            // No game is hosted under this code, so the join failing with Session not found shows
            // the code was taken from the invite.
            Send("/presence", new { status = "In the mothership", joinCode = "QQ22WW", joinable = true }, zorp);
            Send("/invite", new { username = "zib" }, zorp);
            Until(() => game.Ui().Contains("zorp</b> invited you to co-op!"));
            NextBeat(game);   // a second heartbeat lists it again
            // Exactly one invite with a Join button exists after the second heartbeat.
            Assert.Single(UnityEngine.Object.FindObjectsByType<UnityEngine.UI.Button>(UnityEngine.FindObjectsSortMode.None), b => b.name == "Join" && b.transform.parent.name.StartsWith("Invite_"));
            game.Do("click JOIN");
            Until(() => game.Ui().Contains("Session not found: QQ22WW"));
            // The invite leaves zib's list after JOIN; reading it through a presence post also
            // sets zib's status to empty.
            Until(() => Send("/presence", new { status = "" }, me).json.GetProperty("invites").GetArrayLength() == 0);
        }

        [Fact]
        public void GiftDeductsCreditsOnlyAfterServerAccepts()
        {
            Start(true, s => s.credits = 5000);
            Register(server, "blip");
            Friend("zorp");
            // blip has an account but is not a friend, so the server refuses and the 5000 credits
            // stay untouched.
            var failed = Call(() => AccountService.SendGift("blip", 1000));
            Until(() => failed.IsCompleted);
            Assert.Equal((false, "blip isn't your friend."), failed.Result);
            Assert.Equal(5000, game.Game.Save.credits);
            var sent = Call(() => AccountService.SendGift("zorp", 1000));
            Until(() => sent.IsCompleted);
            Assert.True(sent.Result.ok);
            // Reading the file shows the deduction was saved, not just applied in memory: 5000 -
            // 1000 = 4000.
            Assert.Equal(4000, SaveSystem.Load().credits);
            var tooMuch = Call(() => AccountService.SendGift("zorp", 9000));
            // Read without Until: 9000 exceeds the 4000 held, so the task has already completed
            // with this refusal when Call returns, and the amount is shown with a thousands
            // separator.
            Assert.Equal((false, "You only have 4,000 credits."), tooMuch.Result);
        }

        [Fact]
        public void GiftPickerSendsChosenAmount()
        {
            Start(true, s => s.credits = 2500);
            string zorp = Friend("zorp");
            OpenFriends();
            game.Do("click GIFT");
            // Asking for 10,000 with only 2,500 held leaves the amount at 2,500, all the player
            // has.
            game.Do("click +10,000");
            Assert.Contains("2,500 ¢", game.Ui());
            game.Do("click SEND GIFT");
            Until(() => game.Ui().Contains("Sent 2,500 credits to zorp!"));
            Assert.Equal(0, game.Game.Save.credits);
            var gift = Send("/presence", new { status = "" }, zorp).json.GetProperty("gifts").EnumerateArray().Single();
            Assert.Equal(("zib", 2500), (gift.GetProperty("from").GetString(), gift.GetProperty("amount").GetInt32()));
        }

        [Fact]
        public void GiftIsClaimedOnTheTitleAndTheCreditLabelShowsIt()
        {
            Start(true, s => s.credits = 100);
            // Friend returns zorp's token, so zorp sends the gift; claimed on the title it makes
            // 100 + 750 = 850.
            Send("/gift", new { username = "zib", amount = 750 }, Friend("zorp"));
            Until(() => game.Game.Save.credits == 850);
            string ui = game.Ui();
            Assert.Contains("GIFT! <b>zorp</b> sent you", ui);
            Assert.Contains("750 Xeno Credits", ui);
            Assert.Contains("850 ¢  Xeno Credits", ui);
            Assert.Equal(850, SaveSystem.Load().credits);
        }

        [Fact]
        public void GiftsWaitDuringAMission()
        {
            Start(true, s => s.credits = 100);
            string zorp = Friend("zorp");
            game.Game.LoadScene("Mission01_Suburb", UnityEngine.Color.black, 0.1f);
            // Waiting for the transition to end puts the gift's arrival fully inside the mission.
            game.WaitUntil(() => game.Scene() == "Mission01_Suburb" && !game.Game.IsTransitioning);
            Send("/gift", new { username = "zib", amount = 750 }, zorp);
            NextBeat(game);
            Assert.StartsWith("On a mission: ", ZibAsSeenBy(zorp).GetProperty("status").GetString());
            // After a full heartbeat the gift is still unclaimed: credits stay at 100 while the
            // status reports the mission.
            Assert.Equal(100, game.Game.Save.credits);
        }

        [Fact]
        public void HeartbeatTellsFriendsWhereThePlayerIs()
        {
            Start(true);
            string zorp = Friend("zorp");
            // The first heartbeat reports the main menu; BEGIN then moves the player to the
            // mothership and the status follows.
            Until(() => ZibAsSeenBy(zorp).GetProperty("status").GetString() == "In the main menu");
            game.Do("click BEGIN");
            Until(() => ZibAsSeenBy(zorp).GetProperty("status").GetString() == "In the mothership");
        }

        [Fact]
        public void AdminFromServerAllowsCheatsAndLosingItForcesThemOff()
        {
            // The server treats the named account as admin, and the login reply carries that
            // verdict.
            server.Admin = "zib";
            Register(server, "zib");
            Start(false);
            var t = Call(() => AccountService.Login("zib", "secret1"));
            Until(() => t.IsCompleted);
            Assert.True(AccountService.IsAdmin);
            game.Do("click SETTINGS");
            Assert.Contains("[DEV]", game.Ui());
            var s = game.Game.Save.settings;
            // Cheats are switched on directly and must survive a heartbeat while the account is
            // still admin.
            s.devFly = s.devNoPolice = true;
            NextBeat(game);
            Assert.True(s.devFly);
            // Once the server drops admin, the next heartbeat clears IsAdmin, switches every cheat
            // off and clears the saved admin flag.
            server.Admin = null;
            NextBeat(game);
            Assert.False(AccountService.IsAdmin);
            Assert.False(s.devFly || s.devNoPolice);
            Assert.False(SaveSystem.Load().accountAdmin);
        }

        [Fact]
        public void NonAdminSaveHasCheatsOffAtStart()
        {
            // The save says not admin yet holds a cheat switched on; starting the game turns it
            // off before any server reply.
            Start(true, s => { s.accountAdmin = false; s.settings.devNoclip = true; });
            Assert.False(game.Game.Save.settings.devNoclip);
        }

        [Theory]
        [InlineData(null, "You were signed out. Sign in again from FRIENDS.")]
        [InlineData("zib", "This account is banned.")]
        public void AuthFailureSignsOutWithNotice(string banned, string notice)
        {
            // With null, no one is banned and the save's token is replaced by one the server does
            // not know; with zib, the token is valid but the account is banned. Each leads to
            // sign-out with its own notice.
            server.Ban = banned;
            Start(true, s => { if (banned == null) s.accountToken = "unknown"; });
            Until(() => !AccountService.SignedIn);
            Assert.Contains(notice, game.Ui());
            Assert.Equal("", SaveSystem.Load().accountToken);
        }

        [Fact]
        public void OtherForbiddenKeepsSignIn()
        {
            Start(true);
            // Adding yourself is refused, but unlike the auth failures above, the player stays
            // signed in.
            var t = Call(() => AccountService.AddFriend("zib"));
            Until(() => t.IsCompleted);
            Assert.Equal((false, "You can't add yourself."), t.Result);
            Assert.True(AccountService.SignedIn);
        }

        [Fact]
        public void UnreachableServerSaysSo()
        {
            // Pointed at a closed port from the start, so no reply from a live server can land after the failure.
            server.Dispose();
            game = new TestGame();
            var t = Call(() => AccountService.Login("zib", "pw"));
            Until(() => t.IsCompleted);
            Assert.Equal("Can't reach the alien network. Check your internet connection.", t.Result);
            // The failed call also marks the network as unreachable.
            Assert.False(AccountService.Reachable);
        }
    }
}
