/*
 * Saves and deletes an employee loan as one header row in PHRPA0032 plus detail rows in PHRPA0033,
 * PHRPA0034 and PHRPA0035, all keyed by EmployeeID and HeaderSequence. SaveLoanMaintenance and
 * DeleteLoan open a transaction on the database and run the header step before the detail steps.
 * They then commit, or roll back when simulate is set or any step throws. SubmitLoanHeader
 * produces the header sequence that the three detail calls use, and it keeps that sequence in an
 * instance field. The helper methods rethrow failures as a new exception carrying the deepest
 * message, up to two levels down, which the two entry methods catch and copy into errorMessage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SoldeVex.PriveBex.Data.Access;
using SoldeVex.PriveBex.Core.Application.Message;
using SoldeVex.PriveBex.Data.Core;
using SoldeVex.PriveBex.Data.Element;

namespace SoldeVex.PriveBex.Business.BN
{
    /// <summary>
    /// Instances hold mutable state in HeaderSequence, so two saves running at once on one instance
    /// would both write that same field.
    /// </summary>
    public class LoanManagement:ILoanManagement
    {
        /// <summary>
        /// The header sequence SubmitLoanHeader last set or read. It carries state
        /// across calls on the same instance.
        /// </summary>
        private String HeaderSequence = "";

        /// <summary>
        /// Writes the header, then the payment, regular and balance detail sets, in one
        /// transaction. The cast on the next line sits outside the try, so a db that is not a
        /// DatabaseBase throws to the caller instead of being reported in errorMessage.
        /// </summary>
        public void SaveLoanMaintenance(IDatabase db,IEnumerable<Dictionary<String, Object>> Header, IEnumerable<Dictionary<String, Object>> Payment, IEnumerable<Dictionary<String, Object>> Regular, IEnumerable<Dictionary<String, Object>> Balance, ActionSave action, Boolean forceAction, Boolean simulate, String Token, ref SolreraMessage errorMessage)
        {
            (db as DatabaseBase).EnableTransaction = true;

            try
            {
               (db as DatabaseBase).Database.BeginTransaction();
               UserData userData = UserData.GetByToken(Token);
               // FirstOrDefault returns the same dictionary object as the first Header row. On an
               // empty Header it is null, and the EmployeeID lookups below throw, which the catch
               // reports as an error.
               var dataHeader = Header.FirstOrDefault();
               // The returned sequence is the new one (max + 1) on INSERT, or the one read from
               // the rows otherwise, and it ties every detail table to this header.
               String headerSeq = SubmitLoanHeader(db, Header, action, userData, Token, ref errorMessage);
               CRUDLoanPayment(db, dataHeader["EmployeeID"].ToString(), headerSeq, Payment, action, userData, Token, ref errorMessage);
               CRUDLoanRegulerPayment(db, dataHeader["EmployeeID"].ToString(), headerSeq, Regular, action, userData, Token, ref errorMessage);
               CRUDLoanBalance(db, dataHeader["EmployeeID"].ToString(), headerSeq, Balance, action, userData, Token, ref errorMessage);

                // With simulate set, every write has run and any error has already surfaced, but
                // the rollback discards the writes.
                if (simulate)
                {
                    (db as DatabaseBase).Database.RollBackTransaction();
                }
                else
                {
                    (db as DatabaseBase).Database.CommitTransaction();
                }

            }
            catch (Exception ex)
            {
                // Errors end here and are not rethrown. The text is the unwrapped message that the
                // helper methods put into the exception they throw.
                errorMessage.type = MessageType.ERROR;
                errorMessage.text = ex.Message;
                (db as DatabaseBase).Database.RollBackTransaction();
            }
            finally
            {
                (db as DatabaseBase).Database.CloseTransaction();
            }
        }
        /// <summary>
        /// Deletes the header and then all of its detail rows in one transaction. Unlike saving,
        /// the first Header row must already carry HeaderSequence, because nothing computes it on
        /// this path.
        /// </summary>
        public void DeleteLoan(IDatabase db, IEnumerable<Dictionary<String, Object>> Header, Boolean forceAction, Boolean simulate, String Token, ref SolreraMessage errorMessage)
        {
            (db as DatabaseBase).EnableTransaction = true;
            try
            {
                (db as DatabaseBase).Database.BeginTransaction();
                UserData userData = UserData.GetByToken(Token);
                var dataHeader = Header.FirstOrDefault();
                DeleteHeader(db, Header, userData, Token, ref errorMessage);
                // Detail rows are matched only by EmployeeID and HeaderSequence, so every payment,
                // regular-payment and balance row of this header is removed.
                DeleteDetail(db, dataHeader["EmployeeID"].ToString(), dataHeader["HeaderSequence"].ToString());
                if (simulate)
                {
                    (db as DatabaseBase).Database.RollBackTransaction();
                }
                else
                {
                    (db as DatabaseBase).Database.CommitTransaction();
                }

            }
            catch (Exception ex)
            {
                errorMessage.type = MessageType.ERROR;
                errorMessage.text = ex.Message;
                (db as DatabaseBase).Database.RollBackTransaction();
            }
            finally
            {
                (db as DatabaseBase).Database.CloseTransaction();
            }
        }
        /// <summary>
        /// Removes the given header rows through the StartDate/EndDate writer with a DELETE action,
        /// using the key and column layout read from the table.
        /// </summary>
        public void DeleteHeader(IDatabase db, IEnumerable<Dictionary<String, Object>> data, UserData user, String Token, ref SolreraMessage errorMessage)
        {
            String tablename = "PHRPA0032";
            try
            {

                SolreraDataTable dt = new SolreraDataTable(db, tablename);
                List<TableStructure> tableStructures = dt.FieldStructure = db.GetTableStructure(tablename).ToList();
                List<TableKey> tableKeys = db.GetTableKey(tablename).ToList();

                InsertData.SetDataEntityTimeConstraint(db, dt, tablename, "StartDate", "EndDate", tableKeys, tableStructures,
                data, ActionSave.DELETE, user, Token, false, false, ref errorMessage);
            }
            catch (Exception ex)
            {
                errorMessage.type = MessageType.ERROR;
                errorMessage.text = ex.Message;
                // Example: if ex wraps an inner exception that wraps another, the innermost
                // message is used; with one level of nesting, the inner message is used. The
                // caller's catch then overwrites the text set just above.
                throw new Exception(ex.InnerException == null ? ex.Message : ex.InnerException.InnerException == null ? ex.InnerException.Message : ex.InnerException.InnerException.Message);
            }
        }

        /// <summary>
        /// Bulk-deletes detail rows directly through SolreraDataTable rather than through the
        /// StartDate/EndDate writer used for the header. A table is only touched when it holds
        /// matching rows.
        /// </summary>
        public void DeleteDetail(IDatabase db, String EmployeeID, String HeaderSeq)
        {
            try
            {
                String tablename = "PHRPA0033";
                // The same two equality conditions are reused unchanged for all three tables
                // below.
                List<WhereClause> wheres = new List<WhereClause>();
                wheres.Add(new WhereClause() { FieldName = "EmployeeID", Operator = WhereClauseOperator.Equal, TargetValue = EmployeeID.ToString() });
                wheres.Add(new WhereClause() { FieldName = "HeaderSequence", Operator = WhereClauseOperator.Equal, TargetValue = HeaderSeq.ToString() });

                IEnumerable<Dictionary<String, Object>> CheckDetail = db.GetData(tablename, wheres);
                if (CheckDetail.Count() > 0)
                {
                    SolreraDataTable dt = new SolreraDataTable(db, tablename);
                    dt.FieldStructure = db.GetTableStructure(tablename).ToList();
                    if (dt.DeleteDataRows != null)
                    {
                        dt.DeleteDataRows.Clear();
                    }
                    dt.DeleteDataRows = CheckDetail.ToList();
                    // SaveNonCommit runs inside the transaction DeleteLoan opened, and that method
                    // decides whether to commit or roll back.
                    dt.SaveNonCommit();
                }

                tablename = "PHRPA0034";
                IEnumerable<Dictionary<String, Object>> CheckDetail2 = db.GetData(tablename, wheres);
                if (CheckDetail2.Count() > 0)
                {
                    SolreraDataTable dt = new SolreraDataTable(db, tablename);
                    dt.FieldStructure = db.GetTableStructure(tablename).ToList();
                    if (dt.DeleteDataRows != null)
                    {
                        dt.DeleteDataRows.Clear();
                    }
                    dt.DeleteDataRows = CheckDetail2.ToList();
                    dt.SaveNonCommit();
                }

                tablename = "PHRPA0035";
                IEnumerable<Dictionary<String, Object>> CheckDetail3 = db.GetData(tablename, wheres);
                if (CheckDetail3.Count() > 0)
                {
                    SolreraDataTable dt = new SolreraDataTable(db, tablename);
                    dt.FieldStructure = db.GetTableStructure(tablename).ToList();
                    if (dt.DeleteDataRows != null)
                    {
                        dt.DeleteDataRows.Clear();
                    }
                    dt.DeleteDataRows = CheckDetail3.ToList();
                    dt.SaveNonCommit();
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.InnerException == null ? ex.Message : ex.InnerException.InnerException == null ? ex.InnerException.Message : ex.InnerException.InnerException.Message);
            }
        }

        /// <summary>
        /// Returns the header sequence the detail tables must use, and also leaves it in the
        /// HeaderSequence field.
        /// </summary>
        public String SubmitLoanHeader(IDatabase db, IEnumerable<Dictionary<String, Object>> data, ActionSave action, UserData user, String Token, ref SolreraMessage errorMessage)
        {
            String tablename = "PHRPA0032";
            try
            {
                SolreraDataTable dt = new SolreraDataTable(db, tablename);
                List<TableStructure> tableStructures = dt.FieldStructure = db.GetTableStructure(tablename).ToList();
                List<TableKey> tableKeys = db.GetTableKey(tablename).ToList();

                var dataHeader = data.FirstOrDefault();
                if (action == ActionSave.INSERT)
                {
                   // Sequences are numbered per employee: a stored maximum of 4 gives 5, and an
                   // employee with no headers gets 0 + 1 = 1. Int32.Parse throws on a non-numeric
                   // maximum, which ends in the catch below.
                   String maxHeaderSeq = GetMaxHeaderSequence(db, dataHeader["EmployeeID"].ToString());
                   HeaderSequence = (Int32.Parse(maxHeaderSeq) + 1).ToString();
                    foreach (Dictionary<String, Object> row in data)
                    {
                        // Only rows that already have a HeaderSequence key get the new value. The
                        // dictionaries are changed in place, so the caller's Header rows see it
                        // too.
                        if (row.ContainsKey("HeaderSequence"))
                        {
                            row["HeaderSequence"] = HeaderSequence;
                        }
                    }
                }
                else
                {
                    // For other actions the sequence is read from the rows, and the last row
                    // holding the key wins. If no row has it, the value left by an earlier call on
                    // this instance is returned.
                    foreach (Dictionary<String, Object> row in data)
                    {
                        if (row.ContainsKey("HeaderSequence"))
                        {
                            HeaderSequence = row["HeaderSequence"].ToString();
                        }
                    }
                }

                InsertData.SetDataEntityTimeConstraint(db, dt, tablename, "StartDate", "EndDate", tableKeys, tableStructures,
                data, action, user, Token, false, false, ref errorMessage);
            }
            catch (Exception ex)
            {
                errorMessage.type = MessageType.ERROR;
                errorMessage.text = ex.Message;
                throw new Exception(ex.InnerException == null ? ex.Message : ex.InnerException.InnerException == null ? ex.InnerException.Message : ex.InnerException.InnerException.Message);
            }

            return HeaderSequence;
        }

        /// <summary>
        /// Syncs one detail table with the incoming rows by Sequence within one header. New
        /// Sequences are inserted and known ones updated. When at least one row is updated, stored
        /// rows absent from the input are deleted. An empty detail set touches nothing.
        /// </summary>
        public void CRUDLoanDetail(IDatabase db, String EmployeeID, String HeaderSeq, String tableName, IEnumerable<Dictionary<String, Object>> detail, ActionSave action, UserData user, String Token, ref SolreraMessage errorMessage)
        {
            List<Dictionary<String, Object>> insert = new List<Dictionary<String, Object>>();
            List<Dictionary<String, Object>> update = new List<Dictionary<String, Object>>();

            try
            {
                if (detail.Count() > 0)
                {
                    List<WhereClause> wheres = new List<WhereClause>();
                    wheres.Add(new WhereClause() { FieldName = "EmployeeID", Operator = WhereClauseOperator.Equal, TargetValue = EmployeeID.ToString() });
                    wheres.Add(new WhereClause() { FieldName = "HeaderSequence", Operator = WhereClauseOperator.Equal, TargetValue = HeaderSeq.ToString() });
                    // Stored rows of this header; they are used only to decide between insert and
                    // update.
                    IEnumerable<Dictionary<String, Object>> CheckDetail = db.GetData(tableName, wheres);

                    SolreraDataTable dt = new SolreraDataTable(db, tableName);
                    List<TableStructure> tableStructures = dt.FieldStructure = db.GetTableStructure(tableName).ToList();
                    List<TableKey> tableKeys = db.GetTableKey(tableName).ToList();
                    String seq = String.Empty;
                    foreach (Dictionary<String, Object> row in detail)
                    {
                        seq = row["Sequence"].ToString();
                        // Example: stored Sequences 1, 2, 3 with incoming 2, 4 give update [2] and
                        // insert [4]. A row without a Sequence key throws here.
                        int matchCount = CheckDetail.Where(x => x["Sequence"].ToString() == seq).Count();
                        if (matchCount == 0)
                        {
                            insert.Add(row);
                        }
                        else
                            update.Add(row);
                    }
                    List<WhereClause> wheres2 = new List<WhereClause>();
                    wheres2.Add(new WhereClause() { FieldName = "EmployeeID", Operator = WhereClauseOperator.Equal, TargetValue = EmployeeID.ToString() });
                    wheres2.Add(new WhereClause() { FieldName = "HeaderSequence", Operator = WhereClauseOperator.Equal, TargetValue = HeaderSeq.ToString() });
                    // seq holds the Sequence of the last row in detail after the loop. Of the
                    // stored rows, only those whose Sequence no incoming row carries are kept here.
                    wheres2.Add(new WhereClause() { FieldName = "Sequence", Operator = WhereClauseOperator.NotEqual, TargetValue = seq.ToString() });
                    // Continuing the example, the query returns 1, 2, 3 (all differ from the last
                    // incoming 4), and the filter then leaves 1 and 3 to delete.
                    IEnumerable<Dictionary<String, Object>> CheckDetail2 = db.GetData(tableName, wheres2)
                        .Where(x => !detail.Any(d => d["Sequence"].ToString() == x["Sequence"].ToString())).ToList();

                    // Deletes run only inside this branch, so when every incoming row is new,
                    // stored rows missing from the input remain.
                    if (update.Count() > 0)
                    {
                        // Each of the three table checks runs the same per-row DELETE. A table
                        // name other than these three gets no deletes.
                        if (tableName == "PHRPA0035")
                        {
                            foreach (Dictionary<String, Object> data in CheckDetail2)
                            {
                                List<Dictionary<String, Object>> newList = new List<Dictionary<String, Object>>();
                                newList.Add(data);

                                InsertData.SetDataEntityTimeConstraint(db, dt, tableName, "StartDate", "EndDate", tableKeys, tableStructures,
                                newList, ActionSave.DELETE, user, Token, false, false, ref errorMessage);
                            }
                        }

                        if (tableName == "PHRPA0034")
                        {
                            foreach (Dictionary<String, Object> data in CheckDetail2)
                            {
                                List<Dictionary<String, Object>> newList = new List<Dictionary<String, Object>>();
                                newList.Add(data);

                                InsertData.SetDataEntityTimeConstraint(db, dt, tableName, "StartDate", "EndDate", tableKeys, tableStructures,
                                newList, ActionSave.DELETE, user, Token, false, false, ref errorMessage);
                            }
                        }

                        if (tableName == "PHRPA0033")
                        {
                            foreach (Dictionary<String, Object> data in CheckDetail2)
                            {
                                List<Dictionary<String, Object>> newList = new List<Dictionary<String, Object>>();
                                newList.Add(data);

                                InsertData.SetDataEntityTimeConstraint(db, dt, tableName, "StartDate", "EndDate", tableKeys, tableStructures,
                                newList, ActionSave.DELETE, user, Token, false, false, ref errorMessage);
                            }
                        }

                        // Matched rows, which the deletes above leave stored, are written with
                        // UPDATE.
                        foreach (Dictionary<String, Object> data2 in update)
                        {
                            List<Dictionary<String, Object>> newList2 = new List<Dictionary<String, Object>>();
                            newList2.Add(data2);

                            InsertData.SetDataEntityTimeConstraint(db, dt, tableName, "StartDate", "EndDate", tableKeys, tableStructures,
                            newList2, ActionSave.UPDATE, user, Token, false, false, ref errorMessage);
                        }
                    }

                    if (insert.Count() > 0)
                    {
                        foreach (Dictionary<String, Object> data2 in insert)
                        {

                            List<Dictionary<String, Object>> newList2 = new List<Dictionary<String, Object>>();

                            // Inserted rows get this call's EmployeeID and header sequence, which
                            // matters for a new header whose sequence was only just computed. Keys
                            // absent from a row are not added, and rows sent as updates are not
                            // rewritten this way.
                            if (data2.ContainsKey("EmployeeID"))
                            {
                                data2["EmployeeID"] = EmployeeID;
                            }
                            if (data2.ContainsKey("HeaderSequence"))
                            {
                                data2["HeaderSequence"] = HeaderSeq;
                            }

                            newList2.Add(data2);

                            // Rows go to the writer one at a time, each wrapped in a one-item
                            // list, all against the same dt instance.
                            InsertData.SetDataEntityTimeConstraint(db, dt, tableName, "StartDate", "EndDate", tableKeys, tableStructures,
                            newList2, ActionSave.INSERT, user, Token, false, false, ref errorMessage);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Uses the same unwrapping as the other catches. errorMessage is left for the
                // entry method's catch to fill.
                throw new Exception(ex.InnerException == null ? ex.Message : ex.InnerException.InnerException == null ? ex.InnerException.Message : ex.InnerException.InnerException.Message);
            }
        }

        /// <summary>
        /// Binds the shared detail logic to PHRPA0033, the table SaveLoanMaintenance fills from
        /// Payment.
        /// </summary>
        public void CRUDLoanPayment(IDatabase db, String EmployeeID, String HeaderSeq, IEnumerable<Dictionary<String, Object>> data, ActionSave action, UserData user, String Token, ref SolreraMessage errorMessage)
        {
            CRUDLoanDetail(db, EmployeeID,HeaderSeq,"PHRPA0033", data, action, user, Token, ref errorMessage);
        }

        /// <summary>
        /// Binds the shared detail logic to PHRPA0034, the table SaveLoanMaintenance fills from
        /// Regular.
        /// </summary>
        public void CRUDLoanRegulerPayment(IDatabase db, String EmployeeID, String HeaderSeq, IEnumerable<Dictionary<String, Object>> data, ActionSave action, UserData user, String Token, ref SolreraMessage errorMessage)
        {
            CRUDLoanDetail(db, EmployeeID, HeaderSeq, "PHRPA0034", data, action, user, Token, ref errorMessage);
        }

        /// <summary>
        /// Binds the shared detail logic to PHRPA0035, the table SaveLoanMaintenance fills from
        /// Balance.
        /// </summary>
        public void CRUDLoanBalance(IDatabase db, String EmployeeID, String HeaderSeq, IEnumerable<Dictionary<String, Object>> data, ActionSave action, UserData user, String Token, ref SolreraMessage errorMessage)
        {
            CRUDLoanDetail(db, EmployeeID, HeaderSeq, "PHRPA0035", data, action, user, Token, ref errorMessage);
        }

        /// <summary>
        /// Returns the highest stored HeaderSequence for the employee as text, or "0" when there is
        /// none, for SubmitLoanHeader to add one to.
        /// </summary>
        public String GetMaxHeaderSequence(IDatabase db, String EmployeeID)
        {
            String seq = "0";

            List<String> columns = new List<string>();
            // A raw aggregate expression is passed as the column list, and its alias Seq is the
            // key read back below.
            columns.Add("MAX(HeaderSequence) AS Seq");
            List<WhereClause> wheres = new List<WhereClause>();
            wheres.Add(new WhereClause { FieldName = "EmployeeID", Operator = WhereClauseOperator.Equal, TargetValue = EmployeeID });

            IEnumerable<Dictionary<String, Object>> checkseq = db.GetData("PHRPA0032", columns, wheres);
            if (checkseq.Count() > 0)
            {
                Dictionary<String, Object> maxID = checkseq.ElementAt(0);
                // An employee with no header rows gives no maximum, so when Seq renders empty or
                // whitespace the default "0" is kept.
                if (!String.IsNullOrWhiteSpace(maxID["Seq"].ToString()))
                {
                    seq = maxID["Seq"].ToString();
                }
            }

            return seq;

        }
       
    }
}
