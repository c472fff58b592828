using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Threading;
using Aoc;
using Aoc.Collections;
using Record = Aoc.SqlDB.Record;
using dofiserv;
using Toren.Client;
using Toren.Server;
using torencommon;
using Xunit;

namespace Toren.Tests
{
    // Each test runs TorenClient against the toren stand-in, hosted here on a free loopback port.
    public class TorenClientTests : IDisposable
    {
        private readonly string url;
        private readonly TorenServer server;
        private readonly ServiceHost host;
        private readonly TestUser user = new TestUser();
        private readonly TorenClient client;

        public TorenClientTests()
        {
            // Port 0 lets the system pick a free port; the listener is stopped so the ServiceHost
            // can bind it.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            url = "net.tcp://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/toren";
            listener.Stop();
            server = new TorenServer(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "toren.json"));
            host = server.Host(url);
            client = new TorenClient(url, user);
            string err;
            // Every test begins with a client started on alice's token.
            Assert.True(client.Start("alice-token", out err));
        }
        public void Dispose()
        {
            client.Stop();
            host.Abort();
        }

        [Fact]
        public void StartConnectsAndStopEnds()
        {
            Assert.True(Eventually(() => client.IsConnected));
            client.Stop();
            Assert.True(Eventually(() => !client.IsConnected));
            // A server that is down at the first attempt is reached by a later one.
            host.Abort();
            ServiceHost late = null;
            new Thread(() => { Thread.Sleep(1500); late = server.Host(url); }).Start();
            string err;
            Assert.True(new TorenClient(url, user).Start("alice-token", out err));
            late.Abort();
        }

        [Fact]
        public void GetAccountsListsTheTokensAccounts()
        {
            AccountInfo account = Assert.Single(client.GetAccounts("bob-token"));
            Assert.Equal(201, account.Id);
            Assert.Equal("bob main", account.Name);
            // A token the server does not know gives null rather than an empty list.
            Assert.Null(client.GetAccounts("nobody"));
        }

        [Fact]
        public void SubscribeFetchesTheAccountAndUnsubscribeDropsIt()
        {
            dofiaccount acc = client.Subscribe("alice", 101);
            Assert.Equal(dofiaccount.State.subscribed, acc.CurrentState);
            Assert.Equal(5, Unbox.To<int>(acc.balances["BTC"]["Amount"], null));
            Assert.Empty(acc.orders);
            Assert.Empty(acc.trades);
            Assert.Equal(0, acc.CalcData["OpenOrders"]);
            Assert.Contains("OnSubscribeAccount alice 101", user.Calls);
            Assert.Same(acc, client.GetSubscribedAccount("alice", 101));
            Assert.Same(acc, Assert.Single(client.GetSubscribedAccounts("alice")));
            Assert.Same(acc, client.Subscribe("alice", 101));
            // Account 201 belongs to bob, so the server refuses it for alice's token and Subscribe
            // gives null.
            Assert.Null(client.Subscribe("alice", 201));

            Assert.True(client.UnSubscribe("alice", 101));
            Assert.Null(client.GetSubscribedAccount("alice", 101));
            Assert.Contains("OnUnsubscribeAccount alice 101", user.Calls);

            client.Subscribe("alice", 101);
            // Calls is reset so the assert below sees only what UnSubscribeUser caused.
            user.Calls = new ConcurrentQueue<string>();
            Assert.True(client.UnSubscribeUser("alice"));
            Assert.Empty(client.GetSubscribedAccounts("alice"));
            Assert.Contains("OnUnsubscribeAccount alice 101", user.Calls);
            Assert.False(client.UnSubscribeUser("bob"));
        }

        [Fact]
        public void OrdersAnswerTheActionOrTheServersReason()
        {
            Assert.Equal("ok:1", client.AddOrder("alice-token", 101, "buy", "limit", "BTC/USD", 2, 100, "i"));
            Assert.Equal("ok:2", client.UpdateOrder("alice-token", 101, 1, "buy", "limit", "BTC/USD", 1, 99, "i"));
            Assert.Equal("ok:3", client.CancelOrder("alice-token", 101, 1, "BTC/USD", "i"));
            Assert.Equal("order 1 is unknown or not open", client.CancelOrder("alice-token", 101, 1, "BTC/USD", "i"));
            Assert.Equal("amount and rate must be above zero", client.AddOrder("alice-token", 101, "buy", "limit", "BTC/USD", 0, 100, "i"));
            Assert.Equal("op must be buy or sell, not hold", client.AddOrder("alice-token", 101, "hold", "limit", "BTC/USD", 1, 100, "i"));
            Assert.Equal("account 201 is not this user's", client.AddOrder("alice-token", 201, "buy", "limit", "BTC/USD", 1, 100, "i"));
        }

        [Fact]
        public void CrossingOrderNotifiesOrderTradeBalancesAndCalc()
        {
            dofiaccount acc = client.Subscribe("alice", 101);
            client.AddOrder("alice-token", 101, "buy", "limit", "BTC/USD", 2, 100, "i");
            client.AddOrder("bob-token", 201, "sell", "limit", "BTC/USD", 1, 90, "i");
            // bob's sell at 90 crosses alice's buy at 100 because (90 - 100) * -1 >= 0; one BTC
            // trades at the resting rate 100, leaving alice 1 BTC open and a volume of 1 * 100 =
            // 100.
            Assert.True(Eventually(() => user.Calls.Contains("CalcChanged alice 101 OpenOrders=1 Volume=100")));
            Assert.Contains("NewOrder alice 101 1", user.Calls);
            // Ids run 1 for alice's order, 2 for bob's order, 3 for bob's trade, which is filled
            // first, and 4 for alice's trade.
            Assert.Contains("NewTrade alice 101 4", user.Calls);
            // alice starts with 5 BTC and, per the USD assert below, 10000 USD; buying 1 at 100
            // gives 6 and 9900.
            Assert.Contains("BalanceChanged alice 101 BTC 6", user.Calls);
            Assert.Contains("BalanceChanged alice 101 USD 9900", user.Calls);
            Assert.Equal(1, Unbox.To<int>(acc.orders["1"]["Amount"], null));
            Assert.Equal(100, Unbox.To<int>(acc.trades["4"]["Rate"], null));
        }

        [Fact]
        public void ReloadUnsubscribesTheUser()
        {
            client.Subscribe("alice", 101);
            // Reload queues a toren reload notification for each token with a subscription, and
            // the client answers it by dropping alice's account.
            server.Reload();
            Assert.True(Eventually(() => user.Calls.Contains("OnUnsubscribeAccount alice 101")));
            Assert.Null(client.GetSubscribedAccount("alice", 101));
        }

        [Fact]
        public void TokenTheServerDoesNotKnowFailsAndEndsTheLoop()
        {
            client.Subscribe("alice", 101);
            // The client polls with whatever GetToken now returns; the server does not know
            // stale-token, answers LOST_NOTIFICATION, and the client reports it and disconnects.
            user.Tokens["alice"] = "stale-token";
            Assert.True(Eventually(() => user.Calls.Contains("Failed LOST_NOTIFICATION")));
            Assert.True(Eventually(() => !client.IsConnected));
        }

        [Fact]
        public void FetchFetchesTheAccountAgain()
        {
            dofiaccount acc = new dofiaccount(new AccountInfo { Id = 101 });
            // The client is passed as the IAccountFetcher here and called directly below to fetch
            // the same account again.
            acc.Fetch("alice", client);
            Assert.Equal(dofiaccount.State.subscribed, acc.CurrentState);
            Assert.Empty(acc.orders);
            client.AddOrder("alice-token", 101, "buy", "limit", "BTC/USD", 2, 100, "i");
            client.Fetch("alice", acc);
            Assert.Equal("open", Assert.Single(acc.orders.Values)["Status", ""]);
            // action2entry is keyed by ActionId, which is 1 for the test's first action.
            Assert.Same(acc.orders["1"], acc.action2entry["1"]);
            Assert.Equal(1, acc.CalcData["OpenOrders"]);
        }

        [Fact]
        public void WcfCallsThatTorenClientDoesNotMakeAnswerThroughTheServer()
        {
            // A raw WCF proxy exercises the ITrade calls that TorenClient does not make, reading
            // each answer with the response Parse methods.
            TorenClientWCF wcf = new TorenClientWCF(new NetTcpBinding(SecurityMode.None, false), new EndpointAddress(url));
            Assert.Equal("Action 1", torenresponse.Parse(wcf.AddOrder("bob-token", 201, "sell", "limit", false, "BTC/USD", 1, 100)).msg);
            Assert.Equal("Action 2", torenresponse.Parse(wcf.UpdateOrder("bob-token", 201, 1, "sell", "limit", false, "BTC/USD", 1, 110, "m")).msg);
            Assert.Equal("bob", torenresponse.Parse(wcf.Info("bob-token")).msg);
            wcf.Subscribe("bob-token", 201);
            // Cancelling queues an entry update for the order and then an account update with the
            // calc; nothing crosses, so no trade or balance follows.
            wcf.CancelOrder("bob-token", 201, 1, "BTC/USD", "m");
            monitorresponse r = monitorresponse.Parse(wcf.OnNotify("bob-token"));
            Assert.Equal("bob", r.userId);
            Assert.Equal(new[] { "entry", "account" }, r.notifications.Select(n => n.Type));
            Assert.Equal(ErrorCode.LOST_NOTIFICATION, monitorresponse.Parse(wcf.OnNotify("nobody")).errorcode);
            wcf.Close();
        }

        /// <summary>
        /// Polls up to 200 times at 50 ms, about 10 s, then checks once more so the result reflects
        /// the final state.
        /// </summary>
        private static bool Eventually(Func<bool> condition)
        {
            for (int i = 0; i < 200 && !condition(); i++)
            {
                Thread.Sleep(50);
            }
            return condition();
        }

        /// <summary>
        /// A test can change Tokens to make GetToken return a token the server does not know, and
        /// Calls is not readonly so a test can reset it.
        /// </summary>
        private class TestUser : ITorenClientUser
        {
            public readonly ConcurrentDictionary<string, string> Tokens = new ConcurrentDictionary<string, string>();
            public ConcurrentQueue<string> Calls = new ConcurrentQueue<string>();
            public TestUser()
            {
                Tokens["alice"] = "alice-token";
                Tokens["bob"] = "bob-token";
            }
            public string GetToken(string userId)
            {
                string token;
                return Tokens.TryGetValue(userId, out token) ? token : null;
            }
            public void OnSubscribeAccount(string userId, int accountId)
            {
                Calls.Enqueue("OnSubscribeAccount " + userId + " " + accountId);
            }
            public void OnUnsubscribeAccount(string userId, int accountId)
            {
                Calls.Enqueue("OnUnsubscribeAccount " + userId + " " + accountId);
            }
            public void BalanceChanged(TorenClient toren, string userId, int account, Record rec)
            {
                Calls.Enqueue("BalanceChanged " + userId + " " + account + " " + rec["AssetId"] + " " + rec["Amount"]);
            }
            public void CalcChanged(TorenClient toren, string userId, int account, DSi<double> values)
            {
                Calls.Enqueue("CalcChanged " + userId + " " + account + " " + string.Join(" ", values.Select(kv => kv.Key + "=" + kv.Value)));
            }
            public void NewOrder(TorenClient toren, string userId, int account, long id)
            {
                Calls.Enqueue("NewOrder " + userId + " " + account + " " + id);
            }
            public void NewTrade(TorenClient toren, string userId, int account, long id)
            {
                Calls.Enqueue("NewTrade " + userId + " " + account + " " + id);
            }
            /// <summary>
            /// Purged, Load and Reload record nothing, so no test can assert on them.
            /// </summary>
            public void Purged(TorenClient toren, int account)
            {
            }
            public void Load(TorenClient toren, string userId, int account)
            {
            }
            public void Reload(TorenClient toren)
            {
            }
            public void Failed(TorenClient toren, ErrorCode errorCode, string reason)
            {
                Calls.Enqueue("Failed " + errorCode);
            }
        }
    }
}
