// Stands in for the toren trading server, which can't be had here: it serves toren.ITrade over
// net.tcp from the users in a JSON file, keeps their orders, trades and balances, crosses orders
// and queues the notifications of every change for the tokens subscribed to the account.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using Aoc;
using Aoc.SqlDB;
using fastJSON;
using toren;
using torencommon;

namespace Toren.Server
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class TorenServer : ITrade
    {
        public class UserData
        {
            public string userId;
            public string token;
            public List<AccountData> accounts;
        }
        public class AccountData : AccountInfo
        {
            public Dictionary<string, decimal> balances;
            public Table Assets = torendb.NewBalanceTable();
            public Table Orders = torendb.NewEntryTable();
            public Table Trades = torendb.NewEntryTable();
        }
        private class Session
        {
            public HashSet<int> Accounts = new HashSet<int>();
            public List<RecordMonitor> Queue = new List<RecordMonitor>();
        }
        private readonly string file;
        private Dictionary<string, UserData> users;
        private readonly Dictionary<string, Session> sessions = new Dictionary<string, Session>();
        private int lastId;
        private int lastAction;

        public static void Main(string[] args)
        {
            TorenServer server = new TorenServer(args[1]);
            server.Host(args[0]);
            Console.WriteLine("toren stand-in serving at {0}", args[0]);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim() == "reload")
                {
                    server.Reload();
                }
            }
            Thread.Sleep(Timeout.Infinite);
        }
        public TorenServer(string file)
        {
            this.file = file;
            Load();
        }
        public ServiceHost Host(string url)
        {
            ServiceHost host = new ServiceHost(this);
            host.AddServiceEndpoint(typeof(ITrade), new NetTcpBinding(SecurityMode.None, false), url);
            host.Open();
            return host;
        }
        private void Load()
        {
            users = new Dictionary<string, UserData>();
            foreach (UserData user in JSON.Instance.ToObject<Dictionary<string, List<UserData>>>(File.ReadAllText(file))["users"])
            {
                users[user.token] = user;
                foreach (AccountData a in user.accounts)
                {
                    foreach (KeyValuePair<string, decimal> kv in a.balances)
                    {
                        a.Assets.Put(new Record { { "Account", a.Id }, { "AssetId", kv.Key }, { "Amount", kv.Value } });
                    }
                }
            }
        }
        // re-reads the file and tells every subscribed token to reload
        public void Reload()
        {
            lock (this)
            {
                Load();
                foreach (Session s in sessions.Values.Where(s => s.Accounts.Count > 0))
                {
                    s.Queue.Add(new RecordMonitor { Type = "toren", Operation = "reload", ValuesI = new Dictionary<string, object>() });
                }
                Monitor.PulseAll(this);
            }
        }

        #region ITrade
        public string GetAccounts(string sid)
        {
            return Serve(() => new accountsresponse { accounts = User(sid).accounts.Select(Info).ToArray() });
        }
        public string GetAccountInfo(string sid, int account)
        {
            return Serve(() => new accountinforesponse { Account = Info(Find(sid, account)) });
        }
        public string Info(string sid)
        {
            return Serve(() => new torenresponse { msg = User(sid).userId });
        }
        public string GetBalances(string sid, int account)
        {
            return Serve(() => Rows(Find(sid, account).Assets));
        }
        public string GetOrders(string sid, int account)
        {
            return Serve(() => Rows(Find(sid, account).Orders));
        }
        public string GetTrades(string sid, int account)
        {
            return Serve(() => Rows(Find(sid, account).Trades));
        }
        public string GetCalcData(string sid, int account)
        {
            return Serve(() => new calcresponse { calcData = Calc(Find(sid, account)) });
        }
        public string Subscribe(string sid, int account)
        {
            return Serve(() => new torenresponse { msg = SessionOf(sid).Accounts.Add(Find(sid, account).Id) ? "subscribed" : "already subscribed" });
        }
        public string UnSubscribe(string sid, int account)
        {
            return Serve(() => new torenresponse { msg = SessionOf(sid).Accounts.Remove(Find(sid, account).Id) ? "unsubscribed" : "not subscribed" });
        }
        public string AddOrder(string sid, int account, string op, string subop, bool jumbo, string symbol, decimal amount, decimal rate)
        {
            return AddOrder2(sid, account, op, subop, symbol, amount, rate, null);
        }
        public string AddOrder2(string sid, int account, string op, string subop, string symbol, decimal amount, decimal rate, string instructions)
        {
            return Serve(() =>
            {
                AccountData a = Find(sid, account);
                if (op != "buy" && op != "sell")
                {
                    throw (E)("op must be buy or sell, not " + op);
                }
                CheckAmountRate(amount, rate);
                Record order = a.Orders.Put(new Record
                {
                    { "Account", a.Id }, { "Id", ++lastId }, { "EntryKindZ", "order" }, { "Symbol", symbol }, { "Op", op },
                    { "Amount", amount }, { "Rate", rate }, { "Status", "open" }, { "Instructions", instructions },
                });
                return Act(a, order, "new");
            });
        }
        public string UpdateOrder(string sid, int account, int orderId, string op, string subop, bool jumbo, string symbol, decimal amount, decimal rate, string memberData)
        {
            return UpdateOrder2(sid, account, orderId, op, subop, symbol, amount, rate, memberData);
        }
        public string UpdateOrder2(string sid, int account, int orderId, string op, string subop, string symbol, decimal amount, decimal rate, string instructions)
        {
            return Serve(() =>
            {
                AccountData a = Find(sid, account);
                Record order = OpenOrder(a, orderId);
                CheckAmountRate(amount, rate);
                order["Amount"] = amount;
                order["Rate"] = rate;
                order["Instructions"] = instructions;
                return Act(a, order, "update");
            });
        }
        public string CancelOrder(string sid, int account, int orderid, string symbol, string memberdata)
        {
            return Serve(() =>
            {
                AccountData a = Find(sid, account);
                Record order = OpenOrder(a, orderid);
                order["Status"] = "cancelled";
                return Act(a, order, "update");
            });
        }
        public string OnNotify(string sid)
        {
            return Serve(() => Take(sid));
        }
        // waits up to 0.2 s for a notification, so that the client's polling doesn't spin
        public string OnMultipleNotify(string[] tokens)
        {
            return Serve(() =>
            {
                if (!tokens.Any(t => SessionOf(t).Queue.Count > 0))
                {
                    Monitor.Wait(this, 200);
                }
                return new multiplemonitorresponse { notifications = tokens.Select(Take).ToList() };
            });
        }
        #endregion

        // answers r as JSON, Ok unless it carries an error code; a thrown E answers its message
        private string Serve(Func<torenresponse> answer)
        {
            lock (this)
            {
                torenresponse r;
                try
                {
                    r = answer();
                    r.Ok = r.errorcode == ErrorCode.NONE;
                }
                catch (E e)
                {
                    r = new torenresponse { msg = e.Message };
                }
                return JSON.Instance.ToJSON(r);
            }
        }
        private UserData User(string sid)
        {
            UserData user;
            if (sid == null || !users.TryGetValue(sid, out user))
            {
                throw (E)"unknown token";
            }
            return user;
        }
        private AccountData Find(string sid, int account)
        {
            AccountData a = User(sid).accounts.FirstOrDefault(x => x.Id == account);
            if (a == null)
            {
                throw (E)("account " + account + " is not this user's");
            }
            return a;
        }
        private static Record OpenOrder(AccountData a, int orderId)
        {
            Record order;
            if (!a.Orders.TryGetValue(orderId.ToString(), out order) || !IsOpen(order))
            {
                throw (E)("order " + orderId + " is unknown or not open");
            }
            return order;
        }
        private static void CheckAmountRate(decimal amount, decimal rate)
        {
            if (amount <= 0 || rate <= 0)
            {
                throw (E)"amount and rate must be above zero";
            }
        }
        private static AccountInfo Info(AccountData a)
        {
            return new AccountInfo { Id = a.Id, Name = a.Name };
        }
        private static tableresponse Rows(Table table)
        {
            return new tableresponse { rows = table.Values.Cast<Dictionary<string, object>>().ToList() };
        }
        private static bool IsOpen(Record order)
        {
            return (string)order["Status"] == "open";
        }
        // 1 for a buy, -1 for a sell
        private static int Side(Record order)
        {
            return (string)order["Op"] == "buy" ? 1 : -1;
        }
        private static decimal Number(Record rec, string name)
        {
            return Unbox.To<decimal>(rec[name], null);
        }
        private static Dictionary<string, double> Calc(AccountData a)
        {
            return new Dictionary<string, double>
            {
                { "OpenOrders", a.Orders.Values.Count(IsOpen) },
                { "Volume", (double)a.Trades.Values.Sum(t => Number(t, "Amount") * Number(t, "Rate")) },
            };
        }
        private Session SessionOf(string token)
        {
            Session s;
            if (!sessions.TryGetValue(token, out s))
            {
                sessions[token] = s = new Session();
            }
            return s;
        }
        private monitorresponse Take(string token)
        {
            UserData user;
            if (!users.TryGetValue(token, out user))
            {
                return new monitorresponse { msg = "unknown token", errorcode = ErrorCode.LOST_NOTIFICATION };
            }
            Session s = SessionOf(token);
            monitorresponse r = new monitorresponse { Ok = true, userId = user.userId, notifications = s.Queue };
            s.Queue = new List<RecordMonitor>();
            return r;
        }
        // queues a copy of values for every token subscribed to the account
        private void Notify(AccountData a, string type, string operation, Dictionary<string, object> values)
        {
            foreach (Session s in sessions.Values.Where(s => s.Accounts.Contains(a.Id)))
            {
                s.Queue.Add(new RecordMonitor { Type = type, Operation = operation, ValuesI = new Dictionary<string, object>(values) });
            }
            Monitor.PulseAll(this);
        }
        // numbers the action, crosses the order with the other side's open orders, and notifies
        private torenresponse Act(AccountData a, Record order, string operation)
        {
            order["ActionId"] = ++lastAction;
            Notify(a, "entry", operation, order);
            HashSet<AccountData> touched = new HashSet<AccountData> { a };
            foreach (AccountData other in users.Values.SelectMany(u => u.accounts))
            {
                foreach (Record resting in other.Orders.Values.ToList())
                {
                    if (IsOpen(order) && IsOpen(resting) && (string)resting["Symbol"] == (string)order["Symbol"] && (string)resting["Op"] != (string)order["Op"]
                        && (Number(order, "Rate") - Number(resting, "Rate")) * Side(order) >= 0)
                    {
                        decimal amount = Math.Min(Number(order, "Amount"), Number(resting, "Amount"));
                        Fill(a, order, amount, Number(resting, "Rate"));
                        Fill(other, resting, amount, Number(resting, "Rate"));
                        touched.Add(other);
                    }
                }
            }
            foreach (AccountData t in touched)
            {
                Record calc = new Record { { "Account", t.Id } };
                foreach (KeyValuePair<string, double> kv in Calc(t))
                {
                    calc[kv.Key] = kv.Value;
                }
                Notify(t, "account", "update", calc);
            }
            return new torenresponse { msg = "Action " + lastAction };
        }
        // trades amount of the order at rate: its remaining amount, a trade entry and the balances
        private void Fill(AccountData a, Record order, decimal amount, decimal rate)
        {
            order["Amount"] = Number(order, "Amount") - amount;
            order["Status"] = Number(order, "Amount") == 0 ? "filled" : "open";
            Notify(a, "entry", "update", order);
            Record trade = a.Trades.Put(new Record
            {
                { "Account", a.Id }, { "Id", ++lastId }, { "EntryKindZ", "trade" }, { "Symbol", order["Symbol"] }, { "Op", order["Op"] },
                { "Amount", amount }, { "Rate", rate }, { "ActionId", order["ActionId"] },
            });
            Notify(a, "entry", "new", trade);
            string[] assets = ((string)order["Symbol"]).Split('/');
            Move(a, assets[0], Side(order) * amount);
            Move(a, assets[1], -Side(order) * amount * rate);
        }
        private void Move(AccountData a, string asset, decimal delta)
        {
            Record balance;
            bool known = a.Assets.TryGetValue(asset, out balance);
            if (!known)
            {
                balance = a.Assets.Put(new Record { { "Account", a.Id }, { "AssetId", asset }, { "Amount", 0m } });
            }
            balance["Amount"] = Number(balance, "Amount") + delta;
            Notify(a, "balance", known ? "update" : "new", balance);
        }
    }
}
