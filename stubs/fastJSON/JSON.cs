// Stands in for the fastJSON package, which can't be had here: the calls that this
// project makes, each handed on to the framework's JavaScriptSerializer.
using System.Web.Script.Serialization;

namespace fastJSON
{
    public class JSON
    {
        public static readonly JSON Instance = new JSON();

        public object Parse(string json)
        {
            return new JavaScriptSerializer().DeserializeObject(json);
        }
        public T ToObject<T>(string json)
        {
            return new JavaScriptSerializer().Deserialize<T>(json);
        }
        public string ToJSON(object obj)
        {
            return new JavaScriptSerializer().Serialize(obj);
        }
    }
}
