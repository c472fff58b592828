using System.Collections.Generic;

namespace Aoc.SqlDB
{
    // Records kept by the value of one key column.
    public class Table : Dictionary<string, Record>
    {
        public readonly string KeyColumn;
        public Table(string keyColumn)
        {
            this.KeyColumn = keyColumn;
        }
        public string KeyOf(IDictionary<string, object> values)
        {
            object key;
            return values.TryGetValue(KeyColumn, out key) ? Unbox.To<string>(key, null) : null;
        }
        public Record Put(Record rec)
        {
            this[KeyOf(rec)] = rec;
            return rec;
        }
    }
}
