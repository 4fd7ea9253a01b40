/*
 * Runs against the database named in the config file with no transaction, so each statement uses
 * its own connection. It saves the CAR loan type through InsertData, then passes HRLoan a header,
 * one payment row and one repayment row, each a dictionary keyed by column name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SoldeVex.PriveBex.Business.BN;
using SoldeVex.PriveBex.Core.Application.Message;
using SoldeVex.PriveBex.Data.Access;
using SoldeVex.PriveBex.Data.Core;
using SoldeVex.PriveBex.Data.Element;

// Sets up one loan type, then prints the instalment schedule of a three-month loan.
IDatabase db = DatabaseFactory.Create();
SolreraDataTable loanTypes = new SolreraDataTable(db, "PHRBNLOANTYP");
SolreraMessage message = new SolreraMessage();
List<Dictionary<string, object>> loanType = new List<Dictionary<string, object>>
{
    new Dictionary<string, object> { ["LoanType"] = "CAR", ["InterestMethod"] = "30/360" }
};
// UPDATE inserts the row when no stored row has its key, so a rerun updates the row instead of
// duplicating it. The row has no StartDate or EndDate, so the date check is skipped.
InsertData.SetDataEntityTimeConstraint(db, loanTypes, "PHRBNLOANTYP", "StartDate", "EndDate", db.GetTableKey("PHRBNLOANTYP").ToList(),
    db.GetTableStructure("PHRBNLOANTYP").ToList(), loanType, ActionSave.UPDATE, new UserData { UserName = "example" }, "", false, false, ref message);

SolreraResult result = HRLoan.Instance.LoanSimulation(
    new Dictionary<string, object> { ["EmployeeID"] = "EX001", ["HeaderSequence"] = "1", ["LoanType"] = "CAR" },
    new List<Dictionary<string, object>>
    {
        new Dictionary<string, object> { ["StartDate"] = "20260101", ["EndDate"] = "20260131", ["PaymentType"] = "1000", ["Amount"] = 3000000m }
    },
    new List<Dictionary<string, object>>
    {
        new Dictionary<string, object> { ["StartDate"] = "20260101", ["EndDate"] = "20261231", ["PaymentType"] = "1000",
            ["RepaymentType"] = "10", ["Amount"] = 1000000m, ["RateofInterest"] = 12m }
    });

// data is printed through ToString; message is read only when the call fails.
Console.WriteLine(result.success ? result.data : result.message.text);
