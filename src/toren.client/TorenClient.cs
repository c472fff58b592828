/*
 * Connects to a remote trading service over net.tcp WCF and keeps a per-user cache of subscribed
 * accounts. It pushes account changes from the service to an ITorenClientUser. Start must run
 * first: it builds the WCF client, retries the connection and launches a background thread that
 * polls for notifications. Subscribe registers an account on the service and loads its orders,
 * trades, balances and calc data through Fetch. The poll thread then routes each monitor record to
 * the cached account and raises the matching callback on User. The subscribed-account map, the
 * work flag and User are shared between the caller's threads and the poll thread, and every
 * service call is serialised by TorenClientWCF.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Threading;
using System.Collections.Concurrent;
using Aoc;
using Aoc.SqlDB;
using System.Collections;
using fastJSON;
using dofiserv;
using Aoc.Collections;
using toren;
using torencommon;

namespace Toren.Client
{
    /// <summary>
    /// Implements IAccountFetcher through Fetch, which Subscribe hands to dofiaccount.Fetch by
    /// passing this. Tokens are never stored here; every service call first asks User for the
    /// current token of the user concerned.
    /// </summary>
    public class TorenClient : IAccountFetcher
    {
        /// <summary>
        /// Endpoint address that every WCF client built by InitializeWCF connects to.
        /// </summary>
        public readonly string Url;
        /// <summary>
        /// Supplies tokens and receives all callbacks. Stop sets it to null, which is why each On*
        /// callback checks it before calling.
        /// </summary>
        public ITorenClientUser User;
        /// <summary>
        /// Stays null until Start calls InitializeWCF, so any service call made before Start throws
        /// a NullReferenceException inside the try blocks and is reported as a failed call.
        /// </summary>
        private TorenClientWCF wcf = null;
        /// <summary>
        /// Set to true only by the poll thread once its loop begins, and back to false by Stop,
        /// OnFailed or the loop's finally. As a result IsConnected can still read false for a
        /// moment after Start returns true.
        /// </summary>
        private bool work;
        /// <summary>
        /// Two-level map from userId to accountId to account. Its user keys also decide which
        /// tokens go into each notification poll.
        /// </summary>
        private ConcurrentDictionary<string, ConcurrentDictionary<int, dofiaccount>> subscribedAccounts;
        /// <summary>
        /// Milliseconds passed to Thread.Sleep between notification polls; the default of 10 means
        /// about 100 polls a second while idle.
        /// </summary>
        private int NotificationIdleTime;
        public TorenClient(string url, ITorenClientUser user, int notificationIdleTime = 10)
        {
            // A null user is rejected up front because tokens and every callback come from it.
            if (user == null)
            {
                throw (E)"null toren client user";
            }
            this.Url = url;
            this.User = user;
            this.subscribedAccounts = new ConcurrentDictionary<string, ConcurrentDictionary<int, dofiaccount>>();
            this.NotificationIdleTime = notificationIdleTime;
        }
        private void InitializeWCF()
        {
            // Plain net.tcp with no transport or message security; the second argument turns off
            // reliable sessions.
            NetTcpBinding binding = new NetTcpBinding(SecurityMode.None, false);
            // The size and string quotas are raised to the maximum so that large table responses
            // for orders, trades or balances are not rejected by the default limits.
            binding.MaxBufferSize = int.MaxValue;
            binding.MaxReceivedMessageSize = int.MaxValue;
            binding.ReaderQuotas.MaxStringContentLength = int.MaxValue;
            // An infinite ReceiveTimeout keeps the session from being dropped when no message
            // arrives for a long time between calls.
            binding.ReceiveTimeout = TimeSpan.MaxValue;
            // A new client object is needed after every failed Open, because a ClientBase whose
            // Open threw ends up Faulted and cannot be opened again.
            wcf = new TorenClientWCF(binding, new EndpointAddress(Url));
        }
        /// <summary>
        /// Returns false with err set when the connection cannot be opened. On success it returns
        /// true once the poll thread has been started, not once the thread is running.
        /// </summary>
        public bool Start(string token, out string err)
        {
            err = null;
            // IsConnected only reflects the poll loop's work flag, so this check rejects a second
            // Start only while a previous loop is still running.
            if (this.IsConnected)
            {
                throw (E)"oops...already connected...";
            }
            ilog("Start");
            // A fresh map drops every account cached by a previous run, so callers must subscribe
            // again after each Start.
            this.subscribedAccounts = new ConcurrentDictionary<string, ConcurrentDictionary<int, dofiaccount>>();
            InitializeWCF();

            bool connected = false;
            // Up to 10 attempts. Each failed attempt sleeps 1000 ms and rebuilds the client, so a
            // service that never answers makes Start fail after at least 10 seconds of sleeping.
            for (int attemp = 1; !connected && attemp <= 10; attemp++)
            {
                try
                {
                    wcf.Open();
                    connected = true;
                }
                catch
                {
                    elog("retry connect toren.. (attemp {0})", attemp);
                    Thread.Sleep(1000);
                    InitializeWCF();
                }
            }
            if (!connected)
            {
                err = string.Format("fail connect toren in {0}", Url);
                elog(err);
                return false;
            }
            // A background thread does not keep the process alive on exit. Its name ends with the
            // start time as HHmmss, for example Thread#Notifications#143005.
            new Thread(NotificationsRunLoop)
            {
                IsBackground = true,
                Name = "Thread#Notifications#" + DateTime.Now.ToString("HHmmss"),
            }.Start();
            return true;
        }
        /// <summary>
        /// Does not close the channel. Clearing work lets the poll loop exit after its current poll
        /// and sleep, and nulling User silences every callback from then on.
        /// </summary>
        public void Stop()
        {
            this.work = false;
            this.User = null;
        }
        public bool IsConnected
        {
            get
            {
                return work;
            }
        }
        /// <summary>
        /// Returns null when the call itself throws; otherwise it returns the parsed answer from
        /// ProcessActionAnswer. This wraps the service's AddOrder2 operation.
        /// </summary>
        public string AddOrder(string token, int account, string op, string subop, string symbol, decimal amount, decimal rate, string instructions)
        {
            string jsResult;
            try
            {
                jsResult = wcf.AddOrder2(token, account, op, subop, symbol, amount, rate, instructions);
            }
            catch (Exception e)
            {
                elog("AddOrder wcf failed." + e.ToString());
                return null;
            }
            return ProcessActionAnswer(jsResult);
        }
        /// <summary>
        /// Same contract as AddOrder: null on a transport failure, otherwise the
        /// ProcessActionAnswer result of UpdateOrder2.
        /// </summary>
        public string UpdateOrder(string token, int account, int orderId, string op, string subop, string symbol, decimal amount, decimal rate, string instructions)
        {
            string jsResult;
            try
            {
                jsResult = this.wcf.UpdateOrder2(token, account, orderId, op, subop, symbol, amount, rate, instructions);
            }
            catch
            {
                elog("UpdateOrder wcf failed");
                return null;
            }
            return this.ProcessActionAnswer(jsResult);
        }
        /// <summary>
        /// Same contract as AddOrder, for the service's CancelOrder operation.
        /// </summary>
        public string CancelOrder(string token, int account, int orderid, string symbol, string memberdata)
        {
            string jsResult;
            try
            {
                jsResult = this.wcf.CancelOrder(token, account, orderid, symbol, memberdata);
            }
            catch
            {
                elog("CancelOrder wcf failed");
                return null;
            }
            return this.ProcessActionAnswer(jsResult);
        }
        /// <summary>
        /// Turns a JSON answer into one string. A missing or null "msg" gives null, and JSON that
        /// is not an object makes the cast throw to the caller.
        /// </summary>
        private string ProcessActionAnswer(string jsResult)
        {
            if (!((Dictionary<string, object>)JSON.Instance.Parse(jsResult)).TryGetValue("msg", out object msg) || (msg == null))
            {
                return null;
            }
            // When the msg text compares equal to the pattern, the answer becomes "ok:" followed
            // by rx.D1. Any other msg is returned as plain text, so callers tell success from
            // failure by the "ok:" prefix.
            if (msg.ToString() == (rx)@"^Action\s+(\d+)")
            {
                return ("ok:" + rx.D1);
            }
            return msg.ToString();
        }
        /// <summary>
        /// Order matters here: server subscribe, then account info, then the cache entry, then the
        /// data fetch. A failed fetch is rolled back through UnSubscribe. Returns null on any
        /// failure and the cached account when it is already subscribed.
        /// </summary>
        public dofiaccount Subscribe(string userId, int accountId)
        {
            ilog("{0}- subscribe account {1}", userId, accountId);

            // GetSubscribedAccount returns only accounts in the subscribed state, so a cached
            // account left in any other state is subscribed again and replaced.
            dofiaccount acc = GetSubscribedAccount(userId, accountId);
            if (acc != null && acc.CurrentState == dofiaccount.State.subscribed)
            {
                wlog("{0}- already subscribe account {1}", userId, accountId);
                return acc;
            }

            // User is read without a null check here, so Subscribe after Stop throws instead of
            // returning null.
            string token = this.User.GetToken(userId);
            if (token == null)
            {
                elog("{0}- get account info failed. null token", userId);
                return null;
            }

            if (!DoSubscribe(token, accountId, true))
            {
                return null;
            }
            AccountInfo accountInfo = GetAccountInfo(token, accountId);
            if ((accountInfo == null))
            {
                return null;
            }
            acc = new dofiaccount(accountInfo);
            // From this point the user's token joins every notification poll, and
            // ProcessNotification can route monitors for this account to acc, even while the
            // following Fetch is still loading tables.
            AddSubscribedAccount(userId, acc);

            // dofiaccount.Fetch is given this client and sets CurrentState; the check below relies
            // on that state, not on any return value.
            acc.Fetch(userId, this);

            if (acc.CurrentState != dofiaccount.State.subscribed)
            {
                elog("{0}- fail subscribe account {1}.  fail fetch data", userId, accountId);             
                // The rollback sends an unsubscribe to the service and removes the half-loaded
                // account from the cache.
                UnSubscribe(userId, accountId);
                return null;
            }
            if (User != null)
            {
                User.OnSubscribeAccount(userId, accountId);
            }
            ilog("subscribed account {0} - {1}. balances  ({2})", userId, accountId,acc.balances.Count);
            return acc;
        }
        /// <summary>
        /// Returns false only for a null userId. A missing token or a failed server unsubscribe is
        /// logged or ignored, and the account is removed from the cache in every other case.
        /// </summary>
        public bool UnSubscribe(string userId, int accountId)
        {
            ilog("{0} unsubscribe account {1}", accountId, userId);
            if (userId == null)
            {
                elog("{0}- unsubscribe failed. null userId", userId);
                return false;
            }
            string token = User.GetToken(userId);
            if (token == null)
            {
                elog("unsubscribe failed (but removing from internal subscribed cache). failed to get user token for {0}", token);
            }
            if (token != null)
            {
                DoSubscribe(token, accountId, false);
            }
            RemoveSubscribedAccount(userId, accountId);
            if (User != null)
            {
                User.OnUnsubscribeAccount(userId, accountId);
            }
            return true;
        }
        /// <summary>
        /// ConcurrentDictionary.Keys returns a snapshot, so the UnSubscribe calls below can remove
        /// entries from userAccounts while this loop runs. Returns false only when the user has
        /// never been cached.
        /// </summary>
        public bool UnSubscribeUser(string userId)
        {
            ilog("{0}- unsubscribe all account", userId);

            ConcurrentDictionary<int, dofiaccount> userAccounts;
            if (!subscribedAccounts.TryGetValue(userId, out userAccounts))
            {
                elog("{0}- unsubscribe all accounts fail.  no subscribed account found for user", userId);
                return false;
            }
            foreach (int account in userAccounts.Keys)
            {
                UnSubscribe(userId, account);
            }
            return true;
        }
        /// <summary>
        /// Shared by both directions. A thrown call and a response that is not Ok both give false,
        /// and the token appears in logs only through MaskToken.
        /// </summary>
        private bool DoSubscribe(string token, int accountId, bool subscribe)
        {
            var method = subscribe ? "subscribe" : "unsubscribe";
            string jsResponse;
            try
            {
                jsResponse =
                    subscribe ?
                    wcf.Subscribe(token, accountId) :
                    wcf.UnSubscribe(token, accountId);
            }
            catch (Exception e)
            {
                elog("{0} for account {1} failed. reason:{2}  ({3})", method, accountId, e.Message, MaskToken(token));
                return false;
            }
            var r = torenresponse.Parse(jsResponse);
            if (!r.Ok)
            {
                elog("subscribe ({0}) for account  {1} failed. reason:{2} ({3})", subscribe, accountId, r.msg, MaskToken(token));
            }

            return r.Ok;
        }
        /// <summary>
        /// Returns null when the user is unknown, when the account is unknown, or when the account
        /// exists but is not in the subscribed state.
        /// </summary>
        public dofiaccount GetSubscribedAccount(string userId, int accountId)
        {
            ConcurrentDictionary<int, dofiaccount> userAccounts;
            if (!subscribedAccounts.TryGetValue(userId, out userAccounts))
            {
                return null;
            }
            dofiaccount acc;
            if (!userAccounts.TryGetValue(accountId, out acc))
            {
                return null;
            }
            if (acc.CurrentState != dofiaccount.State.subscribed)
            {
                return null;
            }
            return acc;
        }
        /// <summary>
        /// Returns null, not an empty sequence, for an unknown user. A known user gets a snapshot
        /// of the accounts in any state.
        /// </summary>
        public IEnumerable<dofiaccount> GetSubscribedAccounts(string userId)
        {
            ConcurrentDictionary<int, dofiaccount> userAccounts;
            return (!subscribedAccounts.TryGetValue(userId, out userAccounts)) ? null : userAccounts.Values;
        }
        /// <summary>
        /// An account with the same Id replaces the existing entry, and the user's inner map is
        /// created on first use.
        /// </summary>
        private void AddSubscribedAccount(string userId, dofiaccount account)
        {
            var userAccounts = subscribedAccounts.GetOrAdd(userId, s => new ConcurrentDictionary<int, dofiaccount>());
            userAccounts[account.Id] = account;
        }

        /// <summary>
        /// GetOrAdd leaves the user key in place and even creates an empty map for an unknown user.
        /// An empty map still counts as a key in GetMultiNotifications, so that user's token keeps
        /// going into every poll.
        /// </summary>
        private void RemoveSubscribedAccount(string userId, int accountId)
        {
            var userAccounts = subscribedAccounts.GetOrAdd(userId, (s) => new ConcurrentDictionary<int, dofiaccount>());
            userAccounts.TryRemove(accountId, out _);
        }
        /// <summary>
        /// Returns null on a thrown call or a response that is not Ok; otherwise it returns the
        /// accounts array exactly as parsed.
        /// </summary>
        public AccountInfo[] GetAccounts(string token)
        {
            string jsResponse;
            try
            {
                jsResponse = wcf.GetAccounts(token);
            }
            catch (Exception e)
            {
                elog("{1} GetAccounts failed. reason:{0}", e.Message, MaskToken(token));
                return null;
            }
            var r = accountsresponse.Parse(jsResponse);
            if (!r.Ok)
            {
                elog("{1} get accounts failed. reason:{0}", r.msg, MaskToken(token));
                return null;
            }
            return r.accounts;
        }
        /// <summary>
        /// Null also covers an Ok response that carries no Account, so Subscribe never builds a
        /// dofiaccount from a missing record.
        /// </summary>
        private AccountInfo GetAccountInfo(string token, int accountId)
        {
            string jsResponse;
            try
            {
                jsResponse = wcf.GetAccountInfo(token, accountId);
            }
            catch (Exception e)
            {
                elog("{2} get account info for {0} failed. reason:{1} ({2})",accountId, e.Message, MaskToken(token));
                return null;
            }
            var r = accountinforesponse.Parse(jsResponse);
            if (!r.Ok || r.Account == null)
            {
                elog("get account info for {0} failed. reason:{1}  ({2})",accountId, r.msg, MaskToken(token));
                return null;
            }
            return r.Account;
        }
        /// <summary>
        /// The response rows are merged into a new empty balance table, so the result never shares
        /// rows with any earlier table. Failures give null.
        /// </summary>
        private Table GetBalances(string token, int accountId)
        {
            string jsResponse;
            try
            {
                jsResponse = wcf.GetBalances(token, accountId);
            }
            catch (Exception e)
            {
                elog("get balances for {0} failed. reason:{1}  ({2})", accountId, e.Message, MaskToken(token));
                return null;
            }
            tableresponse r = tableresponse.Parse(jsResponse);
            if (!r.Ok)
            {
                elog("get balances for {0} failed. reason: {1} ({2})", accountId, r.msg, MaskToken(token));
                return null;
            }
            Table tab = torendb.NewBalanceTable();
            torendb.TableResponseMerge(r, tab);
            return tab;
        }
        /// <summary>
        /// Orders and trades both use the entry table layout from torendb.NewEntryTable.
        /// </summary>
        private Table GetOrders(string token, int accountId)
        {
            string jsResponse;
            try
            {
                jsResponse = wcf.GetOrders(token, accountId);
            }
            catch (Exception e)
            {
                elog("get orders for account {0} failed. reason: {1}  ({2})", accountId, e.Message, MaskToken(token));
                return null;
            }
            tableresponse r = tableresponse.Parse(jsResponse);
            if (!r.Ok)
            {
                elog("get orders for account {0} failed. reason: {1} ({2})", accountId, r.msg, MaskToken(token));
                return null;
            }
            Table tab = torendb.NewEntryTable();
            torendb.TableResponseMerge(r, tab);
            return tab;
        }
        private Table GetTrades(string token, int accountId)
        {
            string jsResponse;
            try
            {
                jsResponse = wcf.GetTrades(token, accountId);
            }
            catch (Exception e)
            {
                elog("gettrades for {0} failed. reason:{1}  ({2})", accountId, e.Message, MaskToken(token));
                return null;
            }
            tableresponse r = tableresponse.Parse(jsResponse);
            if (!r.Ok)
            {
                elog(" gettrades for {0} failed. reason:{1} ({2})", accountId, r.msg, MaskToken(token));
                return null;
            }
            Table tab = torendb.NewEntryTable();
            torendb.TableResponseMerge(r, tab);
            return tab;
        }
        /// <summary>
        /// Copies each name and value pair of the calc response into a new DSi&lt;double&gt;. Null
        /// means failure, while an Ok response with no entries gives an empty collection.
        /// </summary>
        private DSi<double> GetCalcData(string token, int accountId)
        {
            string jsResponse;
            try
            {
                jsResponse = wcf.GetCalcData(token, accountId);
            }
            catch (Exception e)
            {
                elog("calcdata for account {0} failed. reason:{1}  ({2})", accountId, e.Message, MaskToken(token));
                return null;
            }
            var r = calcresponse.Parse(jsResponse);
            if (!r.Ok)
            {
                elog("calcdata for account {0} failed. reason:{1}  ({2})", accountId, r.msg, MaskToken(token));
                return null;
            }
            DSi<double> tab = new DSi<double>();
            foreach (KeyValuePair<string, double> kv in r.calcData)
            {
                tab.Add(kv.Key, kv.Value);
            }
            return tab;
        }
        /// <summary>
        /// Keeps at most the first four characters, for example "abcdef12" becomes "abcd****".
        /// Tokens of four characters or fewer, null or empty become just "****", so a short token
        /// is never shown whole.
        /// </summary>
        private static string MaskToken(string token)
        {
            if (string.IsNullOrEmpty(token) || token.Length <= 4)
            {
                return "****";
            }
            return token.Substring(0, 4) + "****";
        }
        #region notification..related
        /// <summary>
        /// Runs on the poll thread. Any exception, including a failed poll call rethrown by
        /// GetMultiNotifications, reaches User as LOST_ACCOUNT, and the finally clears work so
        /// IsConnected reads false once the thread ends.
        /// </summary>
        private void NotificationsRunLoop()
        {
            ilog("Notification run loop started");
            try
            {
                DoNotificationRunLoop();
            }
            catch (Exception e)
            {
                xlog(e, "notification run loop failed.reason:{0} ", e.Message);
                OnFailed(ErrorCode.LOST_ACCOUNT, e.Message);
            }
            finally
            {
                this.work = false;
            }
            ilog("Notification run loop stop");
        }
        /// <summary>
        /// One iteration makes one poll for all users. A failed poll calls OnFailed and breaks at
        /// once. A failed single notification also calls OnFailed, which clears work, so the rest
        /// of that batch is still processed and the loop ends after the following sleep.
        /// </summary>
        private void DoNotificationRunLoop()
        {
            bool failOnDisconnectAccount = false;
            // Setting work on this thread is what makes IsConnected true, and Stop or OnFailed
            // setting it false is the only way the loop ends normally.
            this.work = true;
            while (work)
            {
                var r = GetMultiNotifications();
                if (!r.Ok)
                {
                    OnFailed(r.errorcode, "Notification error.reason: " + r.msg);
                    break;
                }
                for (int i = 0; i < r.notifications.Count; i++)
                {
                    var notification = r.notifications[i];
                    if (!notification.Ok)
                    {
                        OnFailed(notification.errorcode, "Notification error.reason: " + notification.msg);
                        continue;
                    }
                    // Notifications are handled one at a time on this thread, so callbacks on User
                    // run on the poll thread and delay the next poll until they return.
                    ProcessNotification(notification);
                }
                Thread.Sleep(NotificationIdleTime);
            }
            if (failOnDisconnectAccount)
            {
                this.OnFailed(ErrorCode.LOST_ACCOUNT, "close bizday");
            }
        }
        /// <summary>
        /// Looks up the user's account map by the response userId. If that fails, it tries a second
        /// lookup with a userId altered through rx, and a response matching neither is logged and
        /// dropped.
        /// </summary>
        private void ProcessNotification(monitorresponse response)
        {
            ConcurrentDictionary<int, dofiaccount> userAccounts;
            string userId = response.userId;
            if (!subscribedAccounts.TryGetValue(userId, out userAccounts))
            {
                userId += (rx)".+@" / "";
                if (!subscribedAccounts.TryGetValue(userId, out userAccounts))
                {
                    elog("process with un-subscribed user {0}", response.userId);
                    return;
                }
            }

            foreach (RecordMonitor mrec in response.notifications)
            {
                // A reload record unsubscribes every account of the user and abandons the rest of
                // this response. UnSubscribeUser is given the raw response.userId, not the altered
                // one used for the lookup.
                if (mrec.Type == "toren" && mrec.Operation == "reload")
                {
                    // RELOAD
                    this.UnSubscribeUser(response.userId);
                    return;
                }
                // Monitor records that carry no account number cannot be routed and are skipped.
                int? accountNullable = mrec.Account();
                if (!accountNullable.HasValue)
                {
                    continue;
                }
                int account = accountNullable.Value;

                // INSPECT THE NOTIFICATION
                dofiaccount dofiAccount;
                if (!userAccounts.TryGetValue(account, out dofiAccount))
                {
                    // A monitor caught with unkown account.  assume subscription/set.notification delay
                    elog("process with unkown account {0}", account);
                    continue;
                }

                // PROCESS THE ACCOUNT MONITOR
                bool lost = false;
                // ProcessMonitor applies the record to the cached account. A null result with lost
                // set means the record could not be applied, and a null result without lost means
                // nothing needs to be reported.
                Record rec = dofiAccount.ProcessMonitor(mrec, ref lost);
                if ((rec == null) && lost)
                {
                    // Requeue handling...
                    if (mrec.ValuesI.ContainsKey("reque"))
                    {
                        Logger.WriteError("oops...requeu and fail again");
                    }
                    else
                    {
                        // Only the flag is set on this record object and nothing is queued again
                        // here. If the same object is lost a second time, it is logged as an error
                        // on the branch above.
                        mrec.ValuesI["reque"] = true;
                    }
                    continue;
                }
                if (rec == null)
                {
                    continue;
                }

                // Notify the mrec to user..
                if (mrec.Type == (rx)(rx_i)"balance")
                {
                    // Balance monitors pass the changed record to User, while account monitors
                    // below pass the account's whole CalcData instead of rec.
                    this.OnBalanceChanged(response.userId, account, rec);
                }
                if (mrec.Type == (rx)(rx_i)"account")
                {
                    this.OnCalcChanged(response.userId, account, dofiAccount.CalcData);
                }
                
                // For new entries the Id is unboxed to long and EntryKindZ defaults to "". Only
                // the kinds "order" and "trade" raise a callback, and any other kind is reported
                // only through the balance or calc checks above.
                if (mrec.Operation == "new")
                {
                    long id = Unbox.To<long>(rec["Id"], null);
                    string entryKind = rec["EntryKindZ", ""];

                    if (entryKind == "order")
                    {
                        OnNewOrder(response.userId, account, id);
                    }
                    if (entryKind == "trade")
                    {
                        OnNewTrade(response.userId, account, id);
                    }
                }
                continue;
            }
        }
        #endregion
        /// <summary>
        /// Collects one token for each cached user key and sends them all in a single call. Users
        /// whose token is null are left out, and an empty array is still sent when no one is
        /// subscribed.
        /// </summary>
        protected multiplemonitorresponse GetMultiNotifications()
        {
            var r = new multiplemonitorresponse { errorcode = ErrorCode.LOST_NOTIFICATION };
            string jresult = "";

            var tokens = new List<string>();

            foreach (string userId in this.subscribedAccounts.Keys)
            {
                string token = User.GetToken(userId);
                if (token != null)
                {
                    tokens.Add(token);
                }
            }
            // On an exception, the raw result is logged (still "" when the call itself threw) and
            // rethrown, which ends the poll loop through the catch in NotificationsRunLoop.
            try
            {
                jresult = wcf.OnMultipleNotify(tokens.ToArray());
                r = multiplemonitorresponse.Parse(jresult);
            }
            catch (Exception e)
            {
                Logger.WriteException(e, "failed notify: " + jresult);
                throw;
            }
            if (!r.Ok)
            {
                elog("OnNotify failed. reason:{0}", r.msg);
            }
            return r;
        }


        #region client callbacks

        /// <summary>
        /// Each callback below returns silently when User is null, so notifications processed after
        /// Stop are dropped instead of throwing.
        /// </summary>
        private void OnBalanceChanged(string userId, int account, Record rec)
        {
            ilog("OnBalanceChanged({0},{1},{2})", userId, account, rec != null ? Unbox.To<string>(rec["AssetId"], null) : "unknown");
            if (User == null)
            {
                return;
            }
            User.BalanceChanged(this, userId, account, rec);
        }
        private void OnCalcChanged(string userId, int account, DSi<double> values)
        {
            if (User == null)
            {
                return;
            }
            User.CalcChanged(this, userId, account, values);
        }
        private void OnNewOrder(string userId, int account, long id)
        {
            if (User == null)
            {
                return;
            }
            User.NewOrder(this, userId, account, id);
        }
        private void OnNewTrade(string userId, int account, long id)
        {
            if (User == null)
            {
                return;
            }
            User.NewTrade(this, userId, account, id);
        }
        private void OnPurged(int account)
        {
            if (User == null)
            {
                return;
            }
            User.Purged(this, account);
        }
        private void OnLoad(string userId, int account)
        {
            if (User == null)
            {
                return;
            }
            User.Load(this, userId, account);
        }
        private void OnReload()
        {
            if (User == null)
            {
                return;
            }
            lock (subscribedAccounts)
            {
                // Clearing drops every user key, so later polls send no tokens until accounts are
                // subscribed again. This only happens when User is non-null, because of the early
                // return above.
                subscribedAccounts.Clear();
            }
            User.Reload(this);
        }
        /// <summary>
        /// work is cleared before the User check, so a failure always stops the poll loop, even
        /// after Stop has nulled User.
        /// </summary>
        private void OnFailed(ErrorCode errorcode, string reason)
        {
            // stop notifications
            this.work = false;
            elog("{0}", reason);
            if (User == null)
            {
                return;
            }
            User.Failed(this, errorcode, reason);
        }
        #endregion

        /// <summary>
        /// Clears the account's existing tables in place before replacing them, so anyone still
        /// holding the old objects sees them empty. A failed fetch leaves that field null instead
        /// of keeping old data.
        /// </summary>
        public void Fetch(string userId, dofiaccount acc)
        {
            if (acc.balances != null)
            {
                acc.balances.Clear();
            }
            if (acc.orders != null)
            {
                acc.orders.Clear();
            }
            if (acc.trades != null)
            {
                acc.trades.Clear();
            }
            if (acc.CalcData != null)
            {
                acc.CalcData.Clear();
            }

            // Each fetch asks User for the token again, so a token that changes between the four
            // calls is picked up. A null token is passed through to the service call as is.
            string token = User.GetToken(userId);
            acc.orders = GetOrders(token, acc.Id);
            // MapAction2Entry runs after the new orders table is set, while trades, balances and
            // CalcData are still the cleared old objects or null.
            acc.MapAction2Entry();

            token = User.GetToken(userId);
            acc.trades = GetTrades(token, acc.Id);
            
            token = User.GetToken(userId);
            acc.balances = GetBalances(token, acc.Id);

            token = User.GetToken(userId);
            acc.CalcData = GetCalcData(token, acc.Id);
        }
        #region logging
        /// <summary>
        /// The logging helpers add a "[TorenClient] " prefix. xlog formats its message with
        /// string.Format itself because Logger.WriteException is given a single message string.
        /// </summary>
        public static void ilog(string fmt, params object[] args)
        {
            Logger.WriteInfo("[TorenClient] " + fmt, args);
        }
        public static void wlog(string fmt, params object[] args)
        {
            Logger.WriteWarning("[TorenClient] " + fmt, args);
        }
        public static void elog(string fmt, params object[] args)
        {
            Logger.WriteError("[TorenClient] " + fmt, args);
        }
        public static void vlog(string fmt, params object[] args)
        {
            Logger.WriteVerbose("[TorenClient] " + fmt, args);
        }
        public static void xlog(Exception ex, string fmt, params object[] args)
        {
            Logger.WriteException(ex, string.Format("[TorenClient] " + fmt, args));
        }
        #endregion
    }
    /// <summary>
    /// Each public method only forwards its arguments to the matching ITrade operation through Call
    /// and returns the service's JSON string unchanged.
    /// </summary>
    public class TorenClientWCF : ClientBase<ITrade>
    {
        // Mono's net.tcp channel reads the next answer, whoever called: the notification thread's and the caller's calls go one at a time
        private readonly object callLock = new object();
        public TorenClientWCF(System.ServiceModel.Channels.Binding binding, EndpointAddress remoteAddress)
            : base(binding, remoteAddress)
        {
        }
        public string GetAccounts(string sid)
        {
            return Call(c => c.GetAccounts(sid));
        }
        public string GetOrders(string sid, int account)
        {
            return Call(c => c.GetOrders(sid, account));
        }
        public string GetTrades(string sid, int account)
        {
            return Call(c => c.GetTrades(sid, account));
        }
        public string GetBalances(string sid, int account)
        {
            return Call(c => c.GetBalances(sid, account));
        }
        public string GetCalcData(string sid, int account)
        {
            return Call(c => c.GetCalcData(sid, account));
        }
        public string AddOrder(string sid, int account, string op, string subop, bool jumbo, string symbol, decimal amount, decimal rate)
        {
            return Call(c => c.AddOrder(sid, account, op, subop, jumbo, symbol, amount, rate));
        }
        public string AddOrder2(string sid, int account, string op, string subop, string symbol, decimal amount, decimal rate, string instructions)
        {
            return Call(c => c.AddOrder2(sid, account, op, subop, symbol, amount, rate, instructions));
        }
        public string CancelOrder(string sid, int account, int orderid, string symbol, string memberdata)
        {
            return Call(c => c.CancelOrder(sid, account, orderid, symbol, memberdata));
        }
        public string UpdateOrder(string sid, int account, int orderId, string op, string subop, bool jumbo, string symbol, decimal amount, decimal rate, string memberData)
        {
            return Call(c => c.UpdateOrder(sid, account, orderId, op, subop, jumbo, symbol, amount, rate, memberData));
        }
        public string UpdateOrder2(string sid, int account, int orderId, string op, string subop, string symbol, decimal amount, decimal rate, string instructions)
        {
            return Call(c => c.UpdateOrder2(sid, account, orderId, op, subop, symbol, amount, rate, instructions));
        }
        public string Subscribe(string sid, int account)
        {
            return Call(c => c.Subscribe(sid, account));
        }
        public string OnNotify(string sid)
        {
            return Call(c => c.OnNotify(sid));
        }
        public string OnMultipleNotify(string[] tokens)
        {
            return Call(c => c.OnMultipleNotify(tokens));
        }
        public string UnSubscribe(string sid, int account)
        {
            return Call(c => c.UnSubscribe(sid, account));
        }
        public string GetAccountInfo(string sid, int account)
        {
            return Call(c => c.GetAccountInfo(sid, account));
        }
        public string Info(string sid)
        {
            return Call(c => c.Info(sid));
        }
        /// <summary>
        /// One lock covers all calls, so a slow OnMultipleNotify poll makes order and subscribe
        /// calls from other threads wait until it returns, and the reverse.
        /// </summary>
        private string Call(Func<ITrade, string> call)
        {
            lock (callLock)
            {
                return call(this.Channel);
            }
        }
    }
    /// <summary>
    /// Every callback except the subscribe and unsubscribe pair receives the calling TorenClient.
    /// Callbacks raised by notifications run on the poll thread.
    /// </summary>
    public interface ITorenClientUser
    {
        void OnUnsubscribeAccount(string userId, int accountId);
        void OnSubscribeAccount(string userId, int accountId);
        void BalanceChanged(TorenClient toren, string userId, int account, Record rec);
        void CalcChanged(TorenClient toren, string userId, int account, DSi<double> values);
        void NewOrder(TorenClient toren, string userId, int account, long id);
        void NewTrade(TorenClient toren, string userId, int account, long id);
        void Purged(TorenClient toren, int account);
        void Load(TorenClient toren, string userId, int account);
        void Reload(TorenClient toren);
        void Failed(TorenClient toren, ErrorCode errorCode, string reason);
        /// <summary>
        /// Called for every cached user on each poll and before each service call. A null return is
        /// tolerated by polls, Subscribe and UnSubscribe, but Fetch passes it on unchecked.
        /// </summary>
        string GetToken(string userId);
    }
}
