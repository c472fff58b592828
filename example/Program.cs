// The library's example: example URL USER TOKEN [USER TOKEN]. It subscribes the first user's first
// account, trades against the last user (the first again when only one is given) and prints what comes.
using System;
using System.Collections.Generic;
using System.Threading;
using Aoc;
using Aoc.Collections;
using Aoc.SqlDB;
using dofiserv;
using Toren.Client;
using torencommon;

namespace Toren.Example
{
    /// <summary>
    /// Serves as the client's user: it answers GetToken from the tokens given on the command line
    /// and prints every callback it receives.
    /// </summary>
    public class Program : ITorenClientUser
    {
        /// <summary>
        /// Maps each user id to its token, filled from the argument pairs in Main and read back by
        /// GetToken.
        /// </summary>
        private readonly Dictionary<string, string> tokens = new Dictionary<string, string>();

        public static void Main(string[] args)
        {
            Program user = new Program();
            // Reads USER TOKEN pairs after the URL: for args URL u1 t1 u2 t2, i takes 1 then 3,
            // mapping u1 to t1 and u2 to t2, and an unpaired last argument is skipped.
            for (int i = 1; i + 1 < args.Length; i += 2)
            {
                user.tokens[args[i]] = args[i + 1];
            }
            string userId = args[1];
            string token = args[2];
            // This is the last argument, so with only one pair it equals token and both sides of
            // the trade use the same user.
            string sellerToken = args[args.Length - 1];
            TorenClient client = new TorenClient(args[0], user);
            string err;
            // If the client cannot start, its error text is printed and nothing else runs.
            if (!client.Start(token, out err))
            {
                Console.WriteLine(err);
                return;
            }
            AccountInfo[] accounts = client.GetAccounts(token);
            foreach (AccountInfo info in accounts)
            {
                Console.WriteLine("account {0} {1}", info.Id, info.Name);
            }
            // Only the first account is subscribed, and an empty account list makes accounts[0]
            // throw IndexOutOfRangeException.
            dofiaccount acc = client.Subscribe(userId, accounts[0].Id);
            Print("balance", acc.balances);
            Print("order", acc.orders);
            Print("trade", acc.trades);
            Console.WriteLine("calc {0}", string.Join(", ", acc.CalcData));

            string buy = client.AddOrder(token, acc.Id, "buy", "limit", "BTC/USD", 2, 100, "example");
            Console.WriteLine("buy 2 BTC/USD at 100: {0}", buy);
            int sellerAccount = client.GetAccounts(sellerToken)[0].Id;
            Console.WriteLine("sell 1 BTC/USD at 90: {0}", client.AddOrder(sellerToken, sellerAccount, "sell", "limit", "BTC/USD", 1, 90, "example"));
            // Pauses a second before action2entry is read, since that map is filled only as order
            // records reach the subscribed account.
            Thread.Sleep(1000);

            // Looks up the buy order in action2entry, and a missing key throws
            // KeyNotFoundException. If the record has no Id, the Record indexer gives null and
            // Unbox turns it into 0.
            int orderId = Unbox.To<int>(acc.action2entry[buy.Substring(3)]["Id"], null);
            // The update to 1 at 95 and the cancel both use the Id found above, and each prints
            // the server's answer string.
            Console.WriteLine("update order {0}: {1}", orderId, client.UpdateOrder(token, acc.Id, orderId, "buy", "limit", "BTC/USD", 1, 95, "example"));
            Console.WriteLine("cancel order {0}: {1}", orderId, client.CancelOrder(token, acc.Id, orderId, "BTC/USD", "example"));
            Thread.Sleep(1000);

            Print("balance", acc.balances);
            Print("order", acc.orders);
            Print("trade", acc.trades);
            // Unsubscribes and stops the client before exiting.
            client.UnSubscribe(userId, acc.Id);
            client.Stop();
            Thread.Sleep(500);
        }
        /// <summary>
        /// Joining a Record prints each of its pairs as "[name, value]".
        /// </summary>
        private static void Print(string what, Table table)
        {
            foreach (Record rec in table.Values)
            {
                Console.WriteLine("{0} {1}", what, string.Join(", ", rec));
            }
        }
        /// <summary>
        /// Returns null for a user that was not given on the command line.
        /// </summary>
        public string GetToken(string userId)
        {
            string token;
            return tokens.TryGetValue(userId, out token) ? token : null;
        }
        /// <summary>
        /// This and each callback below only print their arguments.
        /// </summary>
        public void OnSubscribeAccount(string userId, int accountId)
        {
            Console.WriteLine("subscribed {0} {1}", userId, accountId);
        }
        public void OnUnsubscribeAccount(string userId, int accountId)
        {
            Console.WriteLine("unsubscribed {0} {1}", userId, accountId);
        }
        public void BalanceChanged(TorenClient toren, string userId, int account, Record rec)
        {
            Console.WriteLine("BalanceChanged {0} {1}: {2}", userId, account, string.Join(", ", rec));
        }
        public void CalcChanged(TorenClient toren, string userId, int account, DSi<double> values)
        {
            Console.WriteLine("CalcChanged {0} {1}: {2}", userId, account, string.Join(", ", values));
        }
        public void NewOrder(TorenClient toren, string userId, int account, long id)
        {
            Console.WriteLine("NewOrder {0} {1}: {2}", userId, account, id);
        }
        public void NewTrade(TorenClient toren, string userId, int account, long id)
        {
            Console.WriteLine("NewTrade {0} {1}: {2}", userId, account, id);
        }
        public void Purged(TorenClient toren, int account)
        {
            Console.WriteLine("Purged {0}", account);
        }
        public void Load(TorenClient toren, string userId, int account)
        {
            Console.WriteLine("Load {0} {1}", userId, account);
        }
        public void Reload(TorenClient toren)
        {
            Console.WriteLine("Reload");
        }
        public void Failed(TorenClient toren, ErrorCode errorCode, string reason)
        {
            Console.WriteLine("Failed {0}: {1}", errorCode, reason);
        }
    }
}
