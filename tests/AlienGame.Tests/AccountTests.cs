using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using AlienGame.Net;
using AlienGame.Save;
using Xunit;

namespace AlienGame.Tests
{
    /// <summary>
    /// A stand-in for the alien network: an HttpListener on 127.0.0.1 with a free port. Each path answers
    /// with the reply set for it (404 otherwise) and every request is recorded.
    /// </summary>
    public sealed class AlienServer : IDisposable
    {
        public readonly string Url;
        public readonly ConcurrentDictionary<string, (int code, string json)> Replies = new ConcurrentDictionary<string, (int, string)>();
        public readonly ConcurrentQueue<(string path, string body, string auth)> Requests = new ConcurrentQueue<(string, string, string)>();
        readonly HttpListener listener = new HttpListener();

        public AlienServer()
        {
            Url = "http://127.0.0.1:" + FreePort() + "/api";
            listener.Prefixes.Add(Url + "/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        void Serve()
        {
            while (listener.IsListening)
            {
                try
                {
                    var ctx = listener.GetContext();
                    string path = ctx.Request.Url.AbsolutePath.Substring(4);   // after "/api"
                    string body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
                    Requests.Enqueue((ctx.Request.HttpMethod + " " + path, body, ctx.Request.Headers["Authorization"]));
                    var (code, json) = Replies.TryGetValue(path, out var r) ? r : (404, "{\"error\":\"not found\"}");
                    var bytes = Encoding.UTF8.GetBytes(json);
                    ctx.Response.StatusCode = code;
                    ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    ctx.Response.Close();
                }
                catch (Exception) when (!listener.IsListening) { return; }
                catch (HttpListenerException) { }
            }
        }

        public string[] Paths => Requests.Select(r => r.path).ToArray();

        public (string path, string body, string auth) Last(string path) => Requests.Last(r => r.path == path);

        public void Dispose() => listener.Close();
    }

    /// <summary>Sign-in, friends, invites, gifts, presence and the server's verdicts through AccountService.</summary>
    public class AccountTests : IDisposable
    {
        readonly AlienServer server = new AlienServer();
        TestGame game;

        const string Friends = "{\"friends\":[{\"username\":\"zorp\",\"online\":true,\"status\":\"In the mothership\",\"joinCode\":\"\"}],\"incoming\":[\"blip\"],\"outgoing\":[\"glorp\"]}";

        /// <summary>Starts the game pointed at the fake server; signed in as zib when asked.</summary>
        TestGame Start(bool signedIn, Action<SaveData> seed = null)
        {
            server.Replies["/friends"] = (200, Friends);
            // The heartbeat agrees with the friends list (one friend online, one request), so their replies may land in either order.
            server.Replies["/presence"] = (200, "{\"admin\":false,\"requests\":1,\"friendsOnline\":1}");
            AccountService.BaseUrl = server.Url;
            game = new TestGame(s => { if (signedIn) { s.accountUser = "zib"; s.accountToken = "tok1"; } seed?.Invoke(s); });
            return game;
        }

        void OpenFriends()
        {
            game.Do("click FRIENDS");
            Until(() => !game.Ui().Contains("Signing in") && server.Paths.Contains("GET /friends") || !AccountService.SignedIn);
            game.Wait(5);
        }

        /// <summary>Runs frames, letting the server's replies arrive, until the condition holds (5 s at most).</summary>
        void Until(Func<bool> condition)
        {
            var end = DateTime.UtcNow.AddSeconds(5);
            while (!condition() && DateTime.UtcNow < end) { game.Wait(1); Thread.Sleep(1); }
            Assert.True(condition(), "condition not reached in 5 s");
        }

        /// <summary>Starts a game call on the main thread's context, so its awaits resume between frames.</summary>
        static T Call<T>(Func<T> start)
        {
            T task = default;
            UnityEngine.PlayerLoop.Invoke(() => task = start());
            return task;
        }

        /// <summary>Runs the ten game seconds to the next heartbeat and lets its reply be handled.</summary>
        void NextBeat()
        {
            int beats = server.Requests.Count(r => r.path == "POST /presence");
            game.Wait(600);
            Until(() => server.Requests.Count(r => r.path == "POST /presence") > beats);
            for (int i = 0; i < 30; i++) { game.Wait(1); Thread.Sleep(2); }
        }

        public void Dispose()
        {
            AccountService.BaseUrl = TestGame.OfflineUrl;
            game?.Dispose();
            server.Dispose();
        }

        [Fact]
        public void CreateAccountSavesTokenAndTitleShowsIt()
        {
            Start(false);
            server.Replies["/register"] = (200, "{\"username\":\"zib\",\"token\":\"t-123\",\"admin\":false}");
            game.Do("click FRIENDS");
            NetTests.Fill("User", "zib");
            NetTests.Fill("Pass", "secret1");
            game.Do("click CREATE ACCOUNT");
            Until(() => game.Ui().Contains("Welcome aboard, zib!"));
            Assert.Contains("\"username\":\"zib\",\"password\":\"secret1\"", server.Last("POST /register").body);
            Assert.Equal("Bearer t-123", server.Last("GET /friends").auth);
            var save = SaveSystem.Load();
            Assert.Equal("t-123", save.accountToken);
            Assert.Equal("zib", save.settings.playerName);
            game.Do("click BACK");
            Assert.Contains("Signed in as zib", game.Ui());
        }

        [Fact]
        public void WrongPasswordShowsServerError()
        {
            Start(false);
            server.Replies["/login"] = (401, "{\"error\":\"Wrong username or password.\"}");
            game.Do("click FRIENDS");
            NetTests.Fill("User", "zib");
            NetTests.Fill("Pass", "nope");
            game.Do("click SIGN IN");
            Until(() => game.Ui().Contains("Wrong username or password."));
            Assert.False(AccountService.SignedIn);
        }

        [Fact]
        public void SignOutTellsServerAndClearsEvenWhenUnreachable()
        {
            Start(true);
            OpenFriends();
            server.Dispose();
            game.Do("click SIGN OUT");
            Until(() => !AccountService.SignedIn);
            Assert.Equal("", SaveSystem.Load().accountToken);
            Assert.Contains("[CREATE ACCOUNT]", game.Ui());
        }

        [Fact]
        public void SignOutPostsOfflineThenLogoutWithToken()
        {
            Start(true);
            server.Replies["/offline"] = (200, "{}");
            server.Replies["/logout"] = (200, "{}");
            var t = Call(() => AccountService.Logout());
            Until(() => t.IsCompleted);
            var calls = server.Requests.Where(r => r.path == "POST /offline" || r.path == "POST /logout").ToArray();
            Assert.Equal(new[] { "POST /offline", "POST /logout" }, calls.Select(c => c.path));
            Assert.All(calls, c => Assert.Equal("Bearer tok1", c.auth));
        }

        [Fact]
        public void FriendsListShowsFriendsRequestsAndRecentPlayers()
        {
            Start(true, s => s.recentPlayers.Add("HostZib"));
            OpenFriends();
            string ui = game.Ui();
            Assert.Contains("FRIENDS  -  1 ONLINE / 1", ui);
            Assert.Contains("zorp", ui);
            Assert.Contains("In the mothership", ui);
            Assert.Contains("[ACCEPT]", ui);
            Assert.Contains("glorp", ui);
            Assert.Contains("RECENTLY PLAYED WITH", ui);
            Assert.Contains("HostZib", ui);
            Assert.Equal(1, AccountService.PendingRequests);
        }

        [Fact]
        public void AddFriendReportsEachServerResult()
        {
            Start(true);
            string Add(string result)
            {
                server.Replies["/friends/add"] = (200, "{\"result\":\"" + result + "\",\"username\":\"Blip\"}");
                var t = Call(() => AccountService.AddFriend(" Blip "));
                Until(() => t.IsCompleted);
                Assert.Contains("\"username\":\"Blip\"", server.Last("POST /friends/add").body);
                return t.Result.msg;
            }
            Assert.Equal("You and Blip are now friends!", Add("friends"));
            Assert.Equal("You're already friends with Blip.", Add("already_friends"));
            Assert.Equal("Friend request sent to Blip.", Add("pending"));
        }

        [Fact]
        public void RemoveFriendNeedsSureThenPosts()
        {
            Start(true);
            server.Replies["/friends/remove"] = (200, "{}");
            OpenFriends();
            game.Do("click REMOVE");
            Assert.DoesNotContain(server.Paths, p => p == "POST /friends/remove");
            game.Do("click SURE?");
            Until(() => game.Ui().Contains("Removed zorp."));
            Assert.Contains("\"username\":\"zorp\"", server.Last("POST /friends/remove").body);
        }

        [Fact]
        public void InviteSendsHeartbeatWithJoinCodeFirst()
        {
            Start(true);
            server.Replies["/invite"] = (200, "{}");
            game.Do("click MULTIPLAYER");
            game.Do("click HOST PRIVATE");
            string code = NetBootstrap.JoinCode;
            game.WaitUntil(() => game.Scene() == "Hub_UFO");
            for (int i = 0; i < 60; i++) { game.Wait(1); Thread.Sleep(2); }
            var before = server.Requests.Count;
            var t = Call(() => AccountService.Invite("zorp"));
            Until(() => t.IsCompleted);
            Assert.Null(t.Result);
            var calls = server.Requests.Skip(before).Select(r => r.path).ToArray();
            Assert.Equal(new[] { "POST /presence", "POST /invite" }, calls);
            Assert.Contains("\"joinCode\":\"" + code + "\",\"joinable\":true", server.Last("POST /presence").body);
            Assert.Contains("(co-op 1/5)", server.Last("POST /presence").body);
        }

        [Fact]
        public void ReceivedInvitePopsUpOnceAndAcceptJoinsByCode()
        {
            server.Replies["/invites/respond"] = (200, "{}");
            Start(true);
            server.Replies["/presence"] = (200, "{\"invites\":[{\"id\":7,\"from\":\"zorp\",\"joinCode\":\"QQ22WW\",\"secondsLeft\":60}],\"admin\":false}");
            Until(() => game.Ui().Contains("zorp</b> invited you to co-op!"));
            NextBeat();   // a second heartbeat lists it again
            Assert.Single(UnityEngine.Object.FindObjectsByType<UnityEngine.UI.Button>(UnityEngine.FindObjectsSortMode.None), b => b.name == "Join" && b.transform.parent.name == "Invite_7");
            game.Do("click JOIN");
            Until(() => server.Paths.Contains("POST /invites/respond"));
            Assert.Contains("\"id\":7,\"accept\":true", server.Last("POST /invites/respond").body);
            Until(() => game.Ui().Contains("Session not found: QQ22WW"));
        }

        [Fact]
        public void GiftDeductsCreditsOnlyAfterServerAccepts()
        {
            Start(true, s => s.credits = 5000);
            server.Replies["/gift"] = (500, "{\"error\":\"Gift service down.\"}");
            var failed = Call(() => AccountService.SendGift("zorp", 1000));
            Until(() => failed.IsCompleted);
            Assert.Equal((false, "Gift service down."), failed.Result);
            Assert.Equal(5000, game.Game.Save.credits);
            server.Replies["/gift"] = (200, "{}");
            var sent = Call(() => AccountService.SendGift("zorp", 1000));
            Until(() => sent.IsCompleted);
            Assert.True(sent.Result.ok);
            Assert.Equal(4000, SaveSystem.Load().credits);
            var tooMuch = Call(() => AccountService.SendGift("zorp", 9000));
            Assert.Equal((false, "You only have 4,000 credits."), tooMuch.Result);
        }

        [Fact]
        public void GiftPickerSendsChosenAmount()
        {
            Start(true, s => s.credits = 2500);
            server.Replies["/gift"] = (200, "{}");
            OpenFriends();
            game.Do("click GIFT");
            game.Do("click +10,000");
            Assert.Contains("2,500 ¢", game.Ui());
            game.Do("click SEND GIFT");
            Until(() => game.Ui().Contains("Sent 2,500 credits to zorp!"));
            Assert.Contains("\"username\":\"zorp\",\"amount\":2500", server.Last("POST /gift").body);
            Assert.Equal(0, game.Game.Save.credits);
        }

        [Fact]
        public void GiftsAreClaimedInTitleAndA404IsNotRetried()
        {
            Start(true, s => s.credits = 100);
            server.Replies["/gifts/claim"] = (200, "{\"id\":3,\"from\":\"\",\"amount\":750}");
            server.Replies["/presence"] = (200, "{\"gifts\":[{\"id\":3,\"from\":\"zorp\",\"amount\":750}],\"admin\":false}");
            Until(() => game.Game.Save.credits == 850);
            Assert.Contains("GIFT! <b>zorp</b> sent you", game.Ui());
            server.Replies["/presence"] = (200, "{\"gifts\":[{\"id\":4,\"from\":\"zorp\",\"amount\":5}],\"admin\":false}");
            server.Replies["/gifts/claim"] = (404, "{\"error\":\"gone\"}");
            NextBeat();
            NextBeat();
            Assert.Single(server.Requests, r => r.path == "POST /gifts/claim" && r.body.Contains("\"id\":4"));
            Assert.Equal(850, game.Game.Save.credits);
        }

        [Fact]
        public void GiftsWaitDuringAMission()
        {
            Start(true, s => s.credits = 100);
            game.Game.LoadScene("Mission01_Suburb", UnityEngine.Color.black, 0.1f);
            game.WaitUntil(() => game.Scene() == "Mission01_Suburb" && !game.Game.IsTransitioning);
            server.Replies["/presence"] = (200, "{\"gifts\":[{\"id\":3,\"from\":\"zorp\",\"amount\":750}],\"admin\":false}");
            NextBeat();
            Assert.Contains("On a mission: ", server.Last("POST /presence").body);
            Assert.DoesNotContain("POST /gifts/claim", server.Paths);
        }

        [Fact]
        public void HeartbeatEveryTenSecondsReportsWhereThePlayerIs()
        {
            Start(true);
            Until(() => server.Paths.Contains("POST /presence"));
            var first = server.Last("POST /presence");
            Assert.Equal("Bearer tok1", first.auth);
            Assert.Contains("\"status\":\"In the main menu\",\"joinCode\":\"\",\"joinable\":false", first.body);
            Assert.Contains(game.Game.Save.installId, first.body);
            game.Wait(300);
            Assert.Single(server.Requests, r => r.path == "POST /presence");
            game.Do("click BEGIN");
            Until(() => server.Requests.Any(r => r.body.Contains("In the mothership")));
            Assert.DoesNotContain("POST /ping", server.Paths);
        }

        [Fact]
        public void AnonymousPingThreeSecondsAfterStartWhileSignedOut()
        {
            Start(false);
            game.Wait(170);
            Assert.DoesNotContain("POST /ping", server.Paths);
            Until(() => server.Paths.Contains("POST /ping"));
            var ping = server.Last("POST /ping");
            Assert.Null(ping.auth);
            Assert.Contains("\"install\":\"" + game.Game.Save.installId + "\"", ping.body);
            Assert.Contains("\"status\":\"In the main menu\"", ping.body);
            Assert.DoesNotContain("POST /presence", server.Paths);
        }

        [Fact]
        public void AdminFromServerAllowsCheatsAndLosingItForcesThemOff()
        {
            Start(false);
            server.Replies["/login"] = (200, "{\"username\":\"zib\",\"token\":\"t\",\"admin\":true}");
            server.Replies["/presence"] = (200, "{\"admin\":true}");
            var t = Call(() => AccountService.Login("zib", "pw"));
            Until(() => t.IsCompleted);
            Assert.True(AccountService.IsAdmin);
            var s = game.Game.Save.settings;
            s.devFly = s.devNoPolice = true;
            NextBeat();
            Assert.True(s.devFly);
            server.Replies["/presence"] = (200, "{\"admin\":false}");
            NextBeat();
            Assert.False(AccountService.IsAdmin);
            Assert.False(s.devFly || s.devNoPolice);
            Assert.False(SaveSystem.Load().accountAdmin);
        }

        [Fact]
        public void NonAdminSaveHasCheatsOffAtStart()
        {
            Start(true, s => { s.accountAdmin = false; s.settings.devNoclip = true; });
            Assert.False(game.Game.Save.settings.devNoclip);
        }

        [Theory]
        [InlineData(401, "{\"error\":\"expired\"}", "You were signed out. Sign in again from FRIENDS.")]
        [InlineData(403, "{\"error\":\"Account banned for cheating.\"}", "Account banned for cheating.")]
        public void AuthFailureSignsOutWithNotice(int code, string json, string notice)
        {
            Start(true);
            server.Replies["/presence"] = (code, json);
            Until(() => !AccountService.SignedIn);
            Assert.Contains(notice, game.Ui());
            Assert.Equal("", SaveSystem.Load().accountToken);
        }

        [Fact]
        public void OtherForbiddenKeepsSignIn()
        {
            Start(true);
            server.Replies["/friends/add"] = (403, "{\"error\":\"You can't add yourself.\"}");
            var t = Call(() => AccountService.AddFriend("zib"));
            Until(() => t.IsCompleted);
            Assert.Equal((false, "You can't add yourself."), t.Result);
            Assert.True(AccountService.SignedIn);
        }

        [Fact]
        public void UnreachableServerSaysSo()
        {
            // Pointed at a closed port from the start, so no reply from a live server can land after the failure.
            AccountService.BaseUrl = "http://127.0.0.1:" + AlienServer.FreePort() + "/api";
            game = new TestGame();
            var t = Call(() => AccountService.Login("zib", "pw"));
            Until(() => t.IsCompleted);
            Assert.Equal("Can't reach the alien network. Check your internet connection.", t.Result);
            Assert.False(AccountService.Reachable);
        }
    }
}
