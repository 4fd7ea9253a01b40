/*
 * Checks the data layer directly: transactions, the types of values read back, update-or-insert
 * with user stamping, and SQL errors returned through a message. The Save helper writes PHRPA0032
 * rows through InsertData.SetDataEntityTimeConstraint with that table's key and structure. Rows
 * are read back with GetData, filtered on EmployeeID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SoldeVex.PriveBex.Business.BN;
using SoldeVex.PriveBex.Core.Application.Message;
using SoldeVex.PriveBex.Data.Access;
using SoldeVex.PriveBex.Data.Core;
using SoldeVex.PriveBex.Data.Element;
using Xunit;
using static SoldeVex.PriveBex.Tests.Db;

namespace SoldeVex.PriveBex.Tests
{
    public class DataLayerTests
    {
        /// <summary>
        /// A bare user named tester; the stamping test expects this name in CreateBy and ChangeBy.
        /// </summary>
        static readonly UserData User = new UserData { UserName = "tester" };

        static List<WhereClause> Employee(string id)
        {
            return new List<WhereClause> { new WhereClause { FieldName = "EmployeeID", Operator = WhereClauseOperator.Equal, TargetValue = id } };
        }

        /// <summary>
        /// StartDate and EndDate are named as the columns that bound each row's period.
        /// </summary>
        static void Save(IDatabase db, ActionSave action, params Dictionary<string, object>[] rows)
        {
            SolreraMessage message = new SolreraMessage();
            InsertData.SetDataEntityTimeConstraint(db, new SolreraDataTable(db, "PHRPA0032"), "PHRPA0032", "StartDate", "EndDate",
                db.GetTableKey("PHRPA0032").ToList(), db.GetTableStructure("PHRPA0032").ToList(), rows, action, User, Token, false, false, ref message);
        }

        static Dictionary<string, object> Header(string employee, string loanType, string start = "20260101")
        {
            return Row("EmployeeID", employee, "HeaderSequence", 1, "StartDate", start, "EndDate", "20261231", "LoanType", loanType);
        }

        [Fact]
        public void ReadsInsideATransactionSeeItsWritesAndRollbackUndoesThem()
        {
            Run("DELETE FROM PHRPA0032 WHERE EmployeeID IN ('DL1')");
            IDatabase db = DatabaseFactory.Create();
            DatabaseBase database = (DatabaseBase)db;
            // Transaction use is switched on for this database object before BeginTransaction is
            // called.
            database.EnableTransaction = true;

            database.Database.BeginTransaction();
            Save(db, ActionSave.INSERT, Header("DL1", "A"));
            // The same connection sees its uncommitted row, even with a lowercase table name, but
            // a fresh connection from the factory does not.
            Assert.Single(db.GetData("phrpa0032", Employee("DL1")));
            Assert.Empty(DatabaseFactory.Create().GetData("PHRPA0032", Employee("DL1")));
            // After rollback and close, the row is gone even for this connection.
            database.Database.RollBackTransaction();
            database.Database.CloseTransaction();
            Assert.Empty(db.GetData("PHRPA0032", Employee("DL1")));

            database.Database.BeginTransaction();
            Save(db, ActionSave.INSERT, Header("DL1", "B"));
            // Commit makes the second row visible to a new connection.
            database.Database.CommitTransaction();
            database.Database.CloseTransaction();
            Assert.Equal("B", DatabaseFactory.Create().GetData("PHRPA0032", Employee("DL1")).Single()["LoanType"]);
        }

        [Fact]
        public void NullStaysDBNullAndColumnsKeepTheirTypes()
        {
            IDatabase db = DatabaseFactory.Create();
            // MAX over no rows comes back as DBNull.Value, not null, and GetMaxHeaderSequence
            // turns that into "0".
            Assert.Equal(DBNull.Value, db.GetData("PHRPA0032", new[] { "MAX(HeaderSequence) AS Seq" }, Employee("nobody")).Single()["Seq"]);
            Assert.Equal("0", new LoanManagement().GetMaxHeaderSequence(db, "nobody"));

            Run("DELETE FROM PHRPA0033 WHERE EmployeeID = 'DL2'");
            Run("INSERT INTO PHRPA0033 (EmployeeID, HeaderSequence, Sequence, Amount) VALUES ('DL2', 1, 1, 10.5)");
            Dictionary<string, object> row = db.GetData("PHRPA0033", Employee("DL2")).Single();
            // Integer and decimal columns keep their CLR types, and a StartDate never written
            // reads as DBNull.
            Assert.IsType<int>(row["Sequence"]);
            Assert.IsType<decimal>(row["Amount"]);
            Assert.Equal(DBNull.Value, row["StartDate"]);
        }

        [Fact]
        public void UpdateInsertsAMissingRowAndStampsTheUser()
        {
            Run("DELETE FROM PHRPA0032 WHERE EmployeeID IN ('DL3')");
            IDatabase db = DatabaseFactory.Create();

            // The first UPDATE finds no row and inserts one, and the second changes LoanType on
            // that same row.
            Save(db, ActionSave.UPDATE, Header("DL3", "A"));
            Save(db, ActionSave.UPDATE, Header("DL3", "B"));

            Dictionary<string, object> row = db.GetData("PHRPA0032", Employee("DL3")).Single();
            Assert.Equal("B", row["LoanType"]);
            Assert.Equal("tester", row["CreateBy"]);
            Assert.Equal("tester", row["ChangeBy"]);
            // A start of 20270101, after the end of 20261231, makes the save throw
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => Save(db, ActionSave.UPDATE, Header("DL3", "C", "20270101")));
        }

        [Fact]
        public void AnSqlErrorComesBackAsMessage()
        {
            string message = string.Empty;
            // The failing query returns an empty list, and the database's error text, which names
            // the table, lands in message.
            Assert.Empty(DatabaseFactory.Create().GetDataDictionaryByQuery("SELECT * FROM NOSUCHTABLE", ref message));
            Assert.Contains("nosuchtable", message, StringComparison.OrdinalIgnoreCase);
        }
    }
}
