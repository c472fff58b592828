/*
 * Creates tables keyed by AssetId or by Id. TableResponseMerge puts each row, replacing rows with
 * the same key and keeping all other rows.
 */
using System.Collections.Generic;
using Aoc.SqlDB;
using torencommon;

namespace toren
{
    public static class torendb
    {
        public static Table NewBalanceTable()
        {
            return new Table("AssetId");
        }
        public static Table NewEntryTable()
        {
            return new Table("Id");
        }
        public static void TableResponseMerge(tableresponse r, Table tab)
        {
            foreach (Dictionary<string, object> row in r.rows)
            {
                // A row without the table's key column makes Put throw.
                tab.Put(new Record(row));
            }
        }
    }
}
