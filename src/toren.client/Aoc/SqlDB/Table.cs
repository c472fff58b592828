/*
 * Keeps records by the string form of their key column, and Put replaces any record with the same
 * key.
 */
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
        public string KeyOf(Record rec)
        {
            // Gives null when the record lacks the key column, and Put then throws
            // ArgumentNullException from the dictionary.
            return rec[KeyColumn, null];
        }
        public Record Put(Record rec)
        {
            this[KeyOf(rec)] = rec;
            return rec;
        }
    }
}
