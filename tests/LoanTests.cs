/*
 * Exercises loan simulation and loan storage. The two loan types seeded by the static constructor
 * fix the day count: 30/360 for T360 and actual/365 for T365. Simulation tests build payment and
 * repayment lines with Line and read the returned JSON schedule column by column. Storage tests
 * clear an employee's four loan tables, save through SaveLoanMaintenance, and read back ids
 * combining header and line sequence.
 */
using System.Collections.Generic;
using System.Linq;
using SoldeVex.PriveBex.Business.BN;
using SoldeVex.PriveBex.Core.Application.Message;
using SoldeVex.PriveBex.Data.Access;
using SoldeVex.PriveBex.Data.Core;
using SoldeVex.PriveBex.Data.Element;
using SoldeVex.PriveBex.Implementation.Business.BN.Loan;
using Xunit;
using static SoldeVex.PriveBex.Tests.Db;

namespace SoldeVex.PriveBex.Tests
{
    public class LoanTests
    {
        static LoanTests()
        {
            // Deleting first keeps reruns from duplicating the two types.
            Run("DELETE FROM PHRBNLOANTYP WHERE LoanType IN ('T360', 'T365')");
            Run("INSERT INTO PHRBNLOANTYP VALUES ('T360', '30/360'), ('T365', 'act/365')");
        }

        /// <summary>
        /// The rate is a yearly percent. Repayment type 10 and payment type 1000 are the defaults;
        /// the payoff test passes 2000 as the payment type.
        /// </summary>
        static Dictionary<string, object> Line(string start, string end, decimal amount, string repaymentType = "10", decimal rate = 12m, string paymentType = "1000")
        {
            return Row("StartDate", start, "EndDate", end, "PaymentType", paymentType, "RepaymentType", repaymentType, "Amount", amount, "RateofInterest", rate);
        }

        /// <summary>
        /// Every simulation runs for employee LS1 under header 1; result data is a JSON string that
        /// Column parses.
        /// </summary>
        static SolreraResult Simulate(string loanType, List<Dictionary<string, object>> payments, List<Dictionary<string, object>> repayments)
        {
            return HRLoan.Instance.LoanSimulation(Row("EmployeeID", "LS1", "HeaderSequence", "1", "LoanType", loanType), payments, repayments);
        }

        [Fact]
        public void LoanSimulation_InstalmentScheduleRunsUntilTheBalanceIsPaid()
        {
            SolreraResult result = Simulate("T360", new List<Dictionary<string, object>> { Line("20260101", "20260131", 3000000m) },
                new List<Dictionary<string, object>> { Line("20260101", "20261231", 1000000m) });

            Assert.True(result.success);
            // Each month's interest is balance × 12% × 30/360, so 3,000,000 gives 30,000. The
            // repayment is the 1,000,000 principal plus that interest, and the schedule stops at
            // the third row, when the balance reaches 0.
            Assert.Equal(new List<decimal> { 30000, 20000, 10000 }, Column(result.data, "Interest"));
            Assert.Equal(new List<decimal> { 1030000, 1020000, 1010000 }, Column(result.data, "Repayment"));
            Assert.Equal(new List<decimal> { 2000000, 1000000, 0 }, Column(result.data, "Balance"));
            Assert.Equal(new List<decimal> { 1, 2, 3 }, Column(result.data, "Sequence"));
        }

        [Fact]
        public void HitungTenor_TenorIsPaymentsOverRepaymentAndZeroForNoNumber()
        {
            List<Dictionary<string, object>> payments = new List<Dictionary<string, object>> { Row("Amount", 1000000m), Row("Amount", 500000m) };

            // (1,000,000 + 500,000) / 250,000 = 6. A repayment that is not a number gives 0, and
            // both come back as strings.
            Assert.Equal(6m, decimal.Parse((string)HRLoan.Instance.HitungTenor(payments, "250000").data));
            Assert.Equal(0m, decimal.Parse((string)HRLoan.Instance.HitungTenor(payments, "abc").data));
        }

        [Fact]
        public void LoanSimulation_RefusesMissingLinesAndUnknownLoanTypes()
        {
            List<Dictionary<string, object>> lines = new List<Dictionary<string, object>> { Line("20260101", "20260131", 1000m) };

            // Having no repayment lines, or an unknown loan type, fails with a message instead of
            // a schedule.
            SolreraResult noRepayment = Simulate("T360", lines, new List<Dictionary<string, object>>());
            SolreraResult unknownType = Simulate("NONE", lines, new List<Dictionary<string, object>> { Line("20260101", "20261231", 1000m) });

            Assert.False(noRepayment.success);
            Assert.StartsWith("A loan needs", noRepayment.message.text);
            Assert.False(unknownType.success);
            Assert.Equal("The loan type is not set up.", unknownType.message.text);
        }

        [Fact]
        public void LoanSimulation_ActualDaysCountTheMonthAndTypeTwentyTakesInterestFromTheInstalment()
        {
            // February 2026 has 28 days: 3,650,000 × 10% × 28/365 = 28,000. The single instalment
            // clears the balance, so there is one row.
            SolreraResult actual = Simulate("T365", new List<Dictionary<string, object>> { Line("20260201", "20260228", 3650000m) },
                new List<Dictionary<string, object>> { Line("20260201", "20261231", 3650000m, "10", 10m) });
            // Type 20 treats 612,000 as the whole instalment. In month one, 12,000 interest leaves
            // 600,000 principal. In month two, interest on 600,000 is 6,000 and principal is
            // capped at the 600,000 left, so the repayment is 606,000.
            SolreraResult annuity = Simulate("T360", new List<Dictionary<string, object>> { Line("20260101", "20260131", 1200000m) },
                new List<Dictionary<string, object>> { Line("20260101", "20261231", 612000m, "20") });

            Assert.Equal(new List<decimal> { 28000 }, Column(actual.data, "Interest"));
            Assert.Equal(new List<decimal> { 600000, 600000 }, Column(annuity.data, "Principal"));
            Assert.Equal(new List<decimal> { 612000, 606000 }, Column(annuity.data, "Repayment"));
            Assert.Equal(new List<decimal> { 600000, 0 }, Column(annuity.data, "Balance"));
        }

        [Fact]
        public void LoanSimulation_LaterPaymentsRaiseTheBalanceAndALaterRepaymentGivesInterestOnlyMonths()
        {
            // At 0%, January's 1,000,000 is paid off in two months. March's payment lifts the
            // balance back to 1,000,000, and the March repayment leaves 500,000.
            SolreraResult extra = Simulate("T360",
                new List<Dictionary<string, object>> { Line("20260101", "20260131", 1000000m), Line("20260301", "20260331", 1000000m) },
                new List<Dictionary<string, object>> { Line("20260101", "20261231", 500000m, "10", 0m) });
            // Repayment starts in March, so January and February charge 12,000 interest on
            // 1,200,000 with no principal. From March, 600,000 is repaid each month and the
            // interest falls to 6,000.
            SolreraResult deferred = Simulate("T360", new List<Dictionary<string, object>> { Line("20260101", "20260131", 1200000m) },
                new List<Dictionary<string, object>> { Line("20260301", "20261231", 600000m) });

            Assert.Equal(new List<decimal> { 500000, 0, 500000, 0 }, Column(extra.data, "Balance"));
            Assert.Equal(new List<decimal> { 12000, 12000, 12000, 6000 }, Column(deferred.data, "Interest"));
            Assert.Equal(new List<decimal> { 0, 0, 600000, 600000 }, Column(deferred.data, "Principal"));
        }

        /// <summary>
        /// Three stored 2025 months for header 1, with the balance falling 900, 800, 700; both
        /// tables are cleared first.
        /// </summary>
        static void SeedStoredSchedule(string employee)
        {
            Run("DELETE FROM PHRPA0032 WHERE EmployeeID = @p0", employee);
            Run("DELETE FROM PHRPA0035 WHERE EmployeeID = @p0", employee);
            Run("INSERT INTO PHRPA0032 (EmployeeID, HeaderSequence, StartDate, EndDate, LoanType) VALUES (@p0, 1, '20250101', '20251231', 'T360')", employee);
            Run(@"INSERT INTO PHRPA0035 (EmployeeID, HeaderSequence, Sequence, StartDate, EndDate, Period, Interest, Principal, Repayment, Balance) VALUES
                (@p0, 1, 1, '20250101', '20250131', '2025', 10, 100, 110, 900), (@p0, 1, 2, '20250201', '20250228', '2025', 9, 100, 109, 800),
                (@p0, 1, 3, '20250301', '20250331', '2025', 8, 100, 108, 700)", employee);
        }

        [Fact]
        public void LoanSimulation_PayoffKeepsTheStoredScheduleAndRepaysTheLastBalance()
        {
            SeedStoredSchedule("LP1");

            // A zero-amount line of payment type 2000 dated 20250315 acts as the payoff.
            SolreraResult result = HRLoan.Instance.LoanSimulation(Row("EmployeeID", "LP1", "HeaderSequence", "1", "LoanType", "T360"),
                new List<Dictionary<string, object>> { Line("20250101", "20250131", 1000m) },
                new List<Dictionary<string, object>> { Line("20250315", "20250315", 0m, "10", 0m, "2000") });

            Assert.True(result.success, result.message?.text);
            Assert.Equal(new List<decimal> { 1, 2, 3 }, Column(result.data, "Sequence"));
            // Rows 1 and 2 stay as stored, and row 3 repays the 800 left after row 2 with no
            // interest, ending at 0.
            Assert.Equal(new List<decimal> { 100, 100, 800 }, Column(result.data, "Principal"));
            Assert.Equal(new List<decimal> { 10, 9, 0 }, Column(result.data, "Interest"));
            Assert.Equal(new List<decimal> { 900, 800, 0 }, Column(result.data, "Balance"));
        }

        [Fact]
        public void LoadDataSet_LastBalanceIsTheLastStoredRowBeforeThePayoffDate()
        {
            SeedStoredSchedule("LP2");

            // The parameter is one comma-joined string: employee, date, header sequence, loan
            // type. Row 3 ends after 20250315, and the row returned is row 2, with balance 800.
            Dictionary<string, object> row = new LoadDataSet().PDSLOANLASTBALANCEPELUNASAN("LP2,20250315,1,T360").Single();

            Assert.Equal(2, row["LastTenor"]);
            Assert.Equal(800m, row["LastBalance"]);
        }

        /// <summary>
        /// The amount is 100 times the sequence, so rows with different sequences carry different
        /// amounts.
        /// </summary>
        static List<Dictionary<string, object>> Detail(string employee, string headerSequence, params int[] sequences)
        {
            return sequences.Select(s => Row("EmployeeID", employee, "HeaderSequence", headerSequence, "Sequence", s,
                "StartDate", "20260101", "EndDate", "20261231", "Amount", 100m * s)).ToList();
        }

        /// <summary>
        /// As the read-backs show, payments land in PHRPA0033, the one-row detail in PHRPA0034 and
        /// balance in PHRPA0035.
        /// </summary>
        static SolreraMessage SaveLoan(string employee, string headerSequence, ActionSave action, bool simulate,
            List<Dictionary<string, object>> payments, List<Dictionary<string, object>> balance)
        {
            SolreraMessage message = new SolreraMessage();
            List<Dictionary<string, object>> header = new List<Dictionary<string, object>>
            {
                Row("EmployeeID", employee, "HeaderSequence", headerSequence, "StartDate", "20260101", "EndDate", "20261231", "LoanType", "T360")
            };
            new LoanManagement().SaveLoanMaintenance(DatabaseFactory.Create(), header, payments, Detail(employee, headerSequence, 1), balance,
                action, false, simulate, Token, ref message);
            return message;
        }

        static List<int> StoredIds(string table, string employee)
        {
            return Rows("SELECT HeaderSequence * 10 + Sequence AS Id FROM " + table + " WHERE EmployeeID = @p0 ORDER BY Id", employee)
                .Select(r => System.Convert.ToInt32(r["Id"])).ToList();
        }

        static void Clear(string employee)
        {
            foreach (string table in new[] { "PHRPA0032", "PHRPA0033", "PHRPA0034", "PHRPA0035" })
                Run("DELETE FROM " + table + " WHERE EmployeeID = @p0", employee);
        }

        [Fact]
        public void SaveLoanMaintenance_InsertNumbersEachNewLoanAndKeysItsDetailRows()
        {
            Clear("LM1");

            SaveLoan("LM1", "", ActionSave.INSERT, false, Detail("LM1", "", 1), Detail("LM1", "", 1, 2));
            // The second insert with an empty header sequence gets header 2, and its detail rows
            // are keyed to it.
            SolreraMessage message = SaveLoan("LM1", "", ActionSave.INSERT, false, Detail("LM1", "", 1), Detail("LM1", "", 1, 2));

            Assert.Null(message.text);
            Assert.Equal(new List<int> { 1, 2 }, Rows("SELECT HeaderSequence FROM PHRPA0032 WHERE EmployeeID = 'LM1' ORDER BY 1").Select(r => (int)r["HeaderSequence"]));
            Assert.Equal(new List<int> { 11, 21 }, StoredIds("PHRPA0033", "LM1"));
            Assert.Equal(new List<int> { 11, 21 }, StoredIds("PHRPA0034", "LM1"));
            Assert.Equal(new List<int> { 11, 12, 21, 22 }, StoredIds("PHRPA0035", "LM1"));
        }

        [Fact]
        public void SaveLoanMaintenance_UpdateLeavesTheRowsSentAndSimulateOrAnErrorWritesNothing()
        {
            Clear("LM2");
            SaveLoan("LM2", "", ActionSave.INSERT, false, Detail("LM2", "", 1), Detail("LM2", "", 1, 2));
            // Marks the existing schedule rows so the test can tell whether the update rewrites or
            // keeps them.
            Run("UPDATE PHRPA0035 SET CreateDate = '20250101000000' WHERE EmployeeID = 'LM2'");

            List<Dictionary<string, object>> balance = Detail("LM2", "1", 1, 3);
            balance[0]["Amount"] = 5m;
            // An update with balance rows 1 and 3 and no payments: row 12 goes, row 13 arrives,
            // row 11 keeps its create date, and PHRPA0033 stays as it was.
            SaveLoan("LM2", "1", ActionSave.UPDATE, false, new List<Dictionary<string, object>>(), balance);
            // A simulated insert returns no error, and the single stored header shows it wrote
            // nothing.
            SolreraMessage simulated = SaveLoan("LM2", "", ActionSave.INSERT, true, Detail("LM2", "", 1), Detail("LM2", "", 1));
            List<Dictionary<string, object>> wrong = Detail("LM2", "", 1);
            wrong[0]["StartDate"] = "20270101";
            // A payment start of 20270101, after its end date, is refused with an 'is after'
            // message and no header is stored.
            SolreraMessage refused = SaveLoan("LM2", "", ActionSave.INSERT, false, wrong, Detail("LM2", "", 1));

            Assert.Equal(new List<int> { 11, 13 }, StoredIds("PHRPA0035", "LM2"));
            Assert.Equal("20250101000000", Stored("PHRPA0035", "LM2")[0]["CreateDate"]);
            Assert.Equal(new List<int> { 11 }, StoredIds("PHRPA0033", "LM2"));
            Assert.Null(simulated.text);
            Assert.Contains("is after", refused.text);
            Assert.Single(Rows("SELECT * FROM PHRPA0032 WHERE EmployeeID = 'LM2'"));
        }

        [Fact]
        public void CRUDLoanPayment_DetailSaveOnItsOwnRemovesStoredRowsLeftOut()
        {
            Clear("LM3");
            SaveLoan("LM3", "", ActionSave.INSERT, false, Detail("LM3", "", 1, 2), Detail("LM3", "", 1));
            SolreraMessage message = new SolreraMessage();

            // Sent on its own with sequences 1 and 3, the detail save drops stored sequence 2.
            new LoanManagement().CRUDLoanPayment(DatabaseFactory.Create(), "LM3", "1", Detail("LM3", "1", 1, 3), ActionSave.UPDATE,
                UserData.GetByToken(Token), Token, ref message);

            Assert.Equal(new List<int> { 11, 13 }, StoredIds("PHRPA0033", "LM3"));
        }

        [Fact]
        public void DeleteLoan_RemovesTheHeaderAndAllItsRows()
        {
            Clear("LM4");
            SaveLoan("LM4", "", ActionSave.INSERT, false, Detail("LM4", "", 1), Detail("LM4", "", 1, 2));
            SolreraMessage message = new SolreraMessage();

            // Only the header key is sent: employee and header sequence 1.
            new LoanManagement().DeleteLoan(DatabaseFactory.Create(), new List<Dictionary<string, object>> { Row("EmployeeID", "LM4", "HeaderSequence", "1") },
                false, false, Token, ref message);

            Assert.Null(message.text);
            Assert.Empty(Rows("SELECT * FROM PHRPA0032 WHERE EmployeeID = 'LM4'"));
            Assert.Empty(StoredIds("PHRPA0033", "LM4"));
            Assert.Empty(StoredIds("PHRPA0034", "LM4"));
            Assert.Empty(StoredIds("PHRPA0035", "LM4"));
        }
    }
}
