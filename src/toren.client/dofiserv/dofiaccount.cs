/*
 * Holds one account's balance, order and trade tables together with its calculated values. Fetch
 * hands the loading to an IAccountFetcher and marks the account subscribed only when all four are
 * set. ProcessMonitor then applies one notification at a time, routing it by Type, and it
 * dereferences the tables, so they must be set first. Orders are also indexed by ActionId in
 * action2entry, which MapAction2Entry rebuilds in full and each order notification updates.
 */
using System.Collections.Generic;
using Aoc;
using Aoc.Collections;
using Aoc.SqlDB;
using torencommon;

namespace dofiserv
{
    // A subscribed account as the client holds it, kept current by the server's notifications.
    public class dofiaccount
    {
        public enum State
        {
            unsubscribed,
            subscribed,
        }
        public readonly int Id;
        public Table balances;
        public Table orders;
        public Table trades;
        public DSi<double> CalcData;
        public State CurrentState;
        // orders by their ActionId
        public readonly DSi<Record> action2entry = new DSi<Record>();
        public dofiaccount(AccountInfo info)
        {
            this.Id = info.Id;
        }
        public void Fetch(string userId, IAccountFetcher fetcher)
        {
            fetcher.Fetch(userId, this);
            // If any of the four is still null, the state becomes unsubscribed, even for an
            // account that was subscribed before.
            bool fetched = orders != null && trades != null && balances != null && CalcData != null;
            CurrentState = fetched ? State.subscribed : State.unsubscribed;
        }
        public void MapAction2Entry()
        {
            // Clears first so that ActionIds of orders no longer in the table do not linger.
            action2entry.Clear();
            if (orders == null)
            {
                return;
            }
            foreach (Record order in orders.Values)
            {
                MapAction(order);
            }
        }
        private void MapAction(Record order)
        {
            // Orders without an ActionId are not indexed, and a later order with the same ActionId
            // replaces the earlier one.
            string actionId = order["ActionId", null];
            if (actionId != null)
            {
                action2entry[actionId] = order;
            }
        }
        /// <summary>
        /// Returns the stored record, the raw values for an account notification, or null for an
        /// unknown Type or a lost update. It only ever sets lost to true and never clears it.
        /// </summary>
        public Record ProcessMonitor(RecordMonitor mrec, ref bool lost)
        {
            Record values = new Record(mrec.ValuesI);
            if (mrec.Type == "balance")
            {
                // The whole balance record keyed by AssetId is replaced and not merged.
                return balances.Put(values);
            }
            if (mrec.Type == "account")
            {
                foreach (KeyValuePair<string, object> kv in values)
                {
                    // Every field except Account is stored in CalcData as a double.
                    if (kv.Key != "Account")
                    {
                        CalcData[kv.Key] = Unbox.To<double>(kv.Value, null);
                    }
                }
                return values;
            }
            if (mrec.Type != "entry")
            {
                return null;
            }
            // Only EntryKindZ "order" goes to orders, and anything else, including a missing kind,
            // goes to trades.
            bool isOrder = values["EntryKindZ", ""] == "order";
            Table entries = isOrder ? orders : trades;
            Record entry;
            // A "new" record replaces any record with the same Id. Any other operation merges its
            // fields into the existing record, so fields it lacks keep their old values.
            if (mrec.Operation == "new")
            {
                entry = entries.Put(values);
            }
            else if (entries.TryGetValue(entries.KeyOf(values), out entry))
            {
                foreach (KeyValuePair<string, object> kv in values)
                {
                    entry[kv.Key] = kv.Value;
                }
            }
            else
            {
                // An update whose Id is not in the table cannot be applied, so lost is set and
                // nothing is stored.
                lost = true;
                return null;
            }
            if (isOrder)
            {
                MapAction(entry);
            }
            return entry;
        }
    }
}
