/*
 * A row of named values that gives null for a missing name instead of throwing.
 */
using System.Collections.Generic;

namespace Aoc.SqlDB
{
    // One row of named values.
    public class Record : Dictionary<string, object>
    {
        public Record()
        {
        }
        public Record(IDictionary<string, object> values)
            : base(values)
        {
        }
        /// <summary>
        /// This hides the Dictionary indexer only where the static type is Record, because through
        /// a Dictionary reference a missing name still throws.
        /// </summary>
        public new object this[string name]
        {
            get
            {
                object value;
                return TryGetValue(name, out value) ? value : null;
            }
            set
            {
                base[name] = value;
            }
        }
        /// <summary>
        /// Gives defaultValue when the value is missing or null, and otherwise converts it to
        /// string. For example, rec["EntryKindZ", ""] gives "" when the column is absent.
        /// </summary>
        public string this[string name, string defaultValue]
        {
            get
            {
                object value = this[name];
                return value == null ? defaultValue : Unbox.To<string>(value, null);
            }
        }
    }
}
