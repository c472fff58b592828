/*
 * A WCF service contract in which every operation takes a sid, most also take an account number,
 * and each answers with a JSON string. Amounts and rates are passed as decimal.
 */
using System.ServiceModel;

namespace toren
{
    // The toren trading server's service: every operation answers a JSON string (torencommon's responses).
    [ServiceContract]
    public interface ITrade
    {
        [OperationContract]
        string GetAccounts(string sid);
        [OperationContract]
        string GetOrders(string sid, int account);
        [OperationContract]
        string GetTrades(string sid, int account);
        [OperationContract]
        string GetBalances(string sid, int account);
        [OperationContract]
        string GetCalcData(string sid, int account);
        /// <summary>
        /// AddOrder takes a jumbo flag, while AddOrder2 takes an instructions string in its place.
        /// </summary>
        [OperationContract]
        string AddOrder(string sid, int account, string op, string subop, bool jumbo, string symbol, decimal amount, decimal rate);
        [OperationContract]
        string AddOrder2(string sid, int account, string op, string subop, string symbol, decimal amount, decimal rate, string instructions);
        [OperationContract]
        string CancelOrder(string sid, int account, int orderid, string symbol, string memberdata);
        /// <summary>
        /// UpdateOrder takes jumbo and memberData, while UpdateOrder2 takes instructions in place
        /// of both.
        /// </summary>
        [OperationContract]
        string UpdateOrder(string sid, int account, int orderId, string op, string subop, bool jumbo, string symbol, decimal amount, decimal rate, string memberData);
        [OperationContract]
        string UpdateOrder2(string sid, int account, int orderId, string op, string subop, string symbol, decimal amount, decimal rate, string instructions);
        [OperationContract]
        string Subscribe(string sid, int account);
        [OperationContract]
        string OnNotify(string sid);
        /// <summary>
        /// This takes an array of tokens instead of a single sid.
        /// </summary>
        [OperationContract]
        string OnMultipleNotify(string[] tokens);
        [OperationContract]
        string UnSubscribe(string sid, int account);
        [OperationContract]
        string GetAccountInfo(string sid, int account);
        [OperationContract]
        string Info(string sid);
    }
}
