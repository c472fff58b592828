/*
 * Every answer shares Ok, msg and errorcode, and each subclass adds its own payload. Each subclass
 * hides Parse with a static new Parse that deserializes through fastJSON into its own type.
 * Calling torenresponse.Parse on a richer answer therefore fills only the shared fields.
 */
using System.Collections.Generic;
using fastJSON;

namespace torencommon
{
    // The JSON answers of the toren server's operations.
    public class torenresponse
    {
        public bool Ok;
        public string msg;
        public ErrorCode errorcode;
        public static torenresponse Parse(string json)
        {
            return Parse<torenresponse>(json);
        }
        /// <summary>
        /// This is the single deserialization path, and every public Parse passes its own type to
        /// it.
        /// </summary>
        protected static T Parse<T>(string json)
        {
            return JSON.Instance.ToObject<T>(json);
        }
    }
    public class accountsresponse : torenresponse
    {
        public AccountInfo[] accounts;
        public static new accountsresponse Parse(string json)
        {
            return Parse<accountsresponse>(json);
        }
    }
    public class accountinforesponse : torenresponse
    {
        public AccountInfo Account;
        public static new accountinforesponse Parse(string json)
        {
            return Parse<accountinforesponse>(json);
        }
    }
    public class tableresponse : torenresponse
    {
        public List<Dictionary<string, object>> rows;
        public static new tableresponse Parse(string json)
        {
            return Parse<tableresponse>(json);
        }
    }
    public class calcresponse : torenresponse
    {
        public Dictionary<string, double> calcData;
        public static new calcresponse Parse(string json)
        {
            return Parse<calcresponse>(json);
        }
    }
    public class monitorresponse : torenresponse
    {
        public string userId;
        public List<RecordMonitor> notifications;
        public static new monitorresponse Parse(string json)
        {
            return Parse<monitorresponse>(json);
        }
    }
    public class multiplemonitorresponse : torenresponse
    {
        /// <summary>
        /// Nests one monitorresponse per answer, each with its own userId and notification list.
        /// </summary>
        public List<monitorresponse> notifications;
        public static new multiplemonitorresponse Parse(string json)
        {
            return Parse<multiplemonitorresponse>(json);
        }
    }
}
