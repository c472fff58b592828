/*
 * Checks client helpers with no server: the rx regex casts and operators, merging a tableresponse
 * into a keyed Table, how dofiaccount.ProcessMonitor applies balance, entry and account
 * notifications, and the state Fetch leaves when a fetcher fills only the tables.
 */
using System.Collections.Generic;
using Aoc;
using Aoc.Collections;
using Aoc.SqlDB;
using Record = Aoc.SqlDB.Record;
using dofiserv;
using toren;
using torencommon;
using Xunit;

namespace Toren.Tests
{
    public class RulesTests
    {
        [Fact]
        public void RxMatchesKeepsGroupIgnoresCaseAndReplaces()
        {
            // The captured group is read from the static rx.D1 right after the matching comparison
            // and before the next one.
            Assert.True("Action 17" == (rx)@"^Action\s+(\d+)");
            Assert.Equal("17", rx.D1);
            Assert.False("Order 17" == (rx)@"^Action\s+(\d+)");
            // Per these asserts, wrapping the pattern in rx_i makes the match ignore case, while a
            // plain rx does not.
            Assert.True("BALANCE" == (rx)(rx_i)"balance");
            Assert.False("BALANCE" == (rx)"balance");
            string userId = "x@alice";
            // Dividing an rx by a string and adding the result replaces the match, so "x@alice"
            // becomes "alice".
            userId += (rx)".+@" / "";
            Assert.Equal("alice", userId);
        }

        [Fact]
        public void TableResponseMergePutsEachRowByItsKey()
        {
            Table tab = torendb.NewBalanceTable();
            tableresponse r = new tableresponse
            {
                rows = new List<Dictionary<string, object>>
                {
                    new Dictionary<string, object> { { "AssetId", "USD" }, { "Amount", 1 } },
                    new Dictionary<string, object> { { "AssetId", "BTC" }, { "Amount", 2 } },
                    new Dictionary<string, object> { { "AssetId", "USD" }, { "Amount", 3 } },
                },
            };
            // Rows are keyed by AssetId, so the third row replaces the first: two rows remain and
            // USD holds 3.
            torendb.TableResponseMerge(r, tab);
            Assert.Equal(2, tab.Count);
            Assert.Equal(3, tab["USD"]["Amount"]);
        }

        [Fact]
        public void ProcessMonitorAppliesEachKindOfNotification()
        {
            dofiaccount acc = new dofiaccount(new AccountInfo { Id = 7 })
            {
                balances = torendb.NewBalanceTable(),
                orders = torendb.NewEntryTable(),
                trades = torendb.NewEntryTable(),
                CalcData = new DSi<double>(),
            };
            bool lost = false;
            Record balance = acc.ProcessMonitor(Monitor("balance", "update", "AssetId", "BTC", "Amount", 4), ref lost);
            Assert.Equal(4, acc.balances["BTC"]["Amount"]);
            Assert.Same(balance, acc.balances["BTC"]);

            acc.ProcessMonitor(Monitor("entry", "new", "Id", 1, "EntryKindZ", "order", "Amount", 2, "ActionId", 10), ref lost);
            // The update for order Id 1 returns the same stored record with the new Amount, and
            // action2entry indexes it under its latest ActionId, "11".
            Record order = acc.ProcessMonitor(Monitor("entry", "update", "Id", 1, "EntryKindZ", "order", "Amount", 1, "ActionId", 11), ref lost);
            Assert.Same(order, acc.orders["1"]);
            Assert.Equal(1, order["Amount"]);
            Assert.Same(order, acc.action2entry["11"]);
            acc.ProcessMonitor(Monitor("entry", "new", "Id", 2, "EntryKindZ", "trade", "Amount", 1), ref lost);
            Assert.Single(acc.trades);
            Assert.Single(acc.orders);

            // An account update copies its values into CalcData but leaves out the Account key
            // that Monitor adds.
            Record calc = acc.ProcessMonitor(Monitor("account", "update", "OpenOrders", 1, "Volume", 250.5), ref lost);
            Assert.NotNull(calc);
            Assert.Equal(250.5, acc.CalcData["Volume"]);
            Assert.False(acc.CalcData.ContainsKey("Account"));
            Assert.False(lost);

            // An update for an entry the account does not hold gives null and sets lost.
            Assert.Null(acc.ProcessMonitor(Monitor("entry", "update", "Id", 9, "EntryKindZ", "trade"), ref lost));
            Assert.True(lost);
        }

        [Fact]
        public void FetchSubscribesOnlyWhenAllCameBack()
        {
            // This fetcher never sets CalcData, so the account stays unsubscribed.
            dofiaccount acc = new dofiaccount(new AccountInfo { Id = 7 });
            acc.Fetch("u", new FetcherWithoutCalcData());
            Assert.Equal(dofiaccount.State.unsubscribed, acc.CurrentState);
        }

        private class FetcherWithoutCalcData : IAccountFetcher
        {
            public void Fetch(string userId, dofiaccount acc)
            {
                acc.balances = torendb.NewBalanceTable();
                acc.orders = torendb.NewEntryTable();
                acc.trades = torendb.NewEntryTable();
            }
        }

        /// <summary>
        /// values are name/value pairs added after a preset Account 7, which matches the account
        /// under test; an odd count throws at values[i + 1].
        /// </summary>
        private static RecordMonitor Monitor(string type, string operation, params object[] values)
        {
            RecordMonitor mrec = new RecordMonitor { Type = type, Operation = operation, ValuesI = new Dictionary<string, object> { { "Account", 7 } } };
            for (int i = 0; i < values.Length; i += 2)
            {
                mrec.ValuesI[(string)values[i]] = values[i + 1];
            }
            return mrec;
        }
    }
}
