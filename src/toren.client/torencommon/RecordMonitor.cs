using System.Collections.Generic;
using Aoc;

namespace torencommon
{
    // One notification: Type "balance", "entry", "account" or "toren"; Operation "new", "update" or "reload".
    public class RecordMonitor
    {
        public string Type;
        public string Operation;
        public Dictionary<string, object> ValuesI;
        public int? Account()
        {
            object account;
            if (ValuesI == null || !ValuesI.TryGetValue("Account", out account) || account == null)
            {
                return null;
            }
            return Unbox.To<int>(account, null);
        }
    }
}
