using System;
using System.Collections.Generic;
using System.Linq;
using SoldeVex.PriveBex.Core.Application.Message;
using SoldeVex.PriveBex.Core.Util;
using SoldeVex.PriveBex.Data.Access;
using SoldeVex.PriveBex.Data.Core;

namespace SoldeVex.PriveBex.Data.Element
{
    public static class InsertData
    {
        /// <summary>
        /// Writes rows of a table whose rows are valid from startField to endField. INSERT inserts;
        /// UPDATE sets the stored row with the same key to the given one, inserting it when none
        /// is stored; DELETE deletes by key. CreateBy and CreateDate are filled on insert, ChangeBy
        /// and ChangeDate on insert and update, where the table has them. A row starting after it
        /// ends is refused: nothing is written, errorMessage tells why and the same text is thrown.
        /// forceAction and simulate are passed false by every caller and not read.
        /// </summary>
        public static void SetDataEntityTimeConstraint(IDatabase db, SolreraDataTable dt, string tableName, string startField, string endField,
            List<TableKey> keys, List<TableStructure> fields, IEnumerable<Dictionary<string, object>> rows, ActionSave action,
            UserData user, string token, bool forceAction, bool simulate, ref SolreraMessage errorMessage)
        {
            HashSet<string> columns = new HashSet<string>(fields.Select(f => f.ColumnName));
            string now = DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now);
            dt.FieldStructure = fields;
            dt.NewDataRows = new List<Dictionary<string, object>>();
            dt.UpdateDataRows = new List<Dictionary<string, object>>();
            dt.DeleteDataRows = new List<Dictionary<string, object>>();

            foreach (Dictionary<string, object> row in rows)
            {
                if (row.ContainsKey(startField) && row.ContainsKey(endField)
                    && string.CompareOrdinal(row[startField].ToString(), row[endField].ToString()) > 0)
                {
                    errorMessage.type = MessageType.error;
                    errorMessage.text = tableName + ": " + startField + " " + row[startField] + " is after " + endField + " " + row[endField];
                    throw new ArgumentException(errorMessage.text);
                }

                Dictionary<string, object> copy = new Dictionary<string, object>(row);
                if (action == ActionSave.DELETE)
                {
                    dt.DeleteDataRows.Add(copy);
                    continue;
                }

                bool insert = action == ActionSave.INSERT || !db.GetData(tableName, keys.Select(k => new WhereClause
                {
                    FieldName = k.ColumnName,
                    Operator = WhereClauseOperator.Equal,
                    TargetValue = copy.TryGetValue(k.ColumnName, out object value) ? value : null
                })).Any();

                if (insert)
                {
                    Stamp(copy, columns, "CreateBy", user.UserName);
                    Stamp(copy, columns, "CreateDate", now);
                }
                Stamp(copy, columns, "ChangeBy", user.UserName);
                Stamp(copy, columns, "ChangeDate", now);
                (insert ? dt.NewDataRows : dt.UpdateDataRows).Add(copy);
            }

            dt.SaveNonCommit();
        }

        private static void Stamp(Dictionary<string, object> row, HashSet<string> columns, string column, object value)
        {
            if (columns.Contains(column))
                row[column] = value;
        }
    }
}
