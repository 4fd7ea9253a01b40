/*
 * Exercises medical-claim saving, deletion, recalculation and checks against a shared database.
 * The static constructor seeds the treatment types, their cover rules, the reject-status parameter
 * and the cost-type names, and each test seeds its own employees through Employee. Claims are
 * built as header and line dictionaries by Claim and Line and sent through the Save helpers. Each
 * test then reads the stored header, line, allowance and payroll rows straight back from the
 * tables. Most assertions rest on PlafondRemain of the employee's single PHRPA0041 row, read by
 * Remain.
 */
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
    public class ClaimTests
    {
        /// <summary>
        /// Runs once, before the first test of the class. Each insert follows a delete of the same
        /// keys, so a rerun against the same database does not hit duplicate rows.
        /// </summary>
        static ClaimTests()
        {
            Run("DELETE FROM PHRBNMEDTREATTYP WHERE TreatmentType IN ('OUT', 'NOPL')");
            // NOPL is a valid treatment type but gets no cover rules, and Employee gives it no
            // allowance row, so a claim under it meets the no-allowance refusal.
            Run("INSERT INTO PHRBNMEDTREATTYP VALUES ('OUT', '20200101', '20991231', '1', 'MED'), ('NOPL', '20200101', '20991231', '1', 'MED')");
            Run("DELETE FROM PHRBNMEDTREATCOVER WHERE TreatmentType = 'OUT'");
            // DOC has no limit; LAB pays 80% below 500 and 50% of 500 above; DENT once in 30 days; XRAY only for pay type OTHER.
            Run(@"INSERT INTO PHRBNMEDTREATCOVER VALUES ('OUT', '0001', 'DOC', '20200101', '20991231', '*', '*', '*', '*', '*', 0, 100, 100, 0, 0),
                ('OUT', '0001', 'LAB', '20200101', '20991231', '*', '*', '*', '*', '*', 500, 80, 50, 0, 0),
                ('OUT', '0001', 'DENT', '20200101', '20991231', '*', '*', '*', '*', '*', 1000, 100, 100, 1, 30),
                ('OUT', '0001', 'XRAY', '20200101', '20991231', '*', 'OTHER', '*', '*', '*', 0, 100, 100, 0, 0)");
            Run("DELETE FROM PCMEPGENPARAM WHERE Parameter = 'PHRBNMED_CLAIM_REJECT'");
            // Statuses 05 and 06 count as rejected: later tests show such claims neither take
            // allowance nor count toward a frequency limit.
            Run("INSERT INTO PCMEPGENPARAM VALUES ('PHRBNMED_CLAIM_REJECT', '05,06')");
            // The frequency message reports cost types by these descriptions, such as Dental, not
            // by their codes.
            Run("DELETE FROM PHRBNMEDCOSTYP WHERE CostType IN ('DOC', 'LAB', 'DENT')");
            Run("INSERT INTO PHRBNMEDCOSTYP VALUES ('DOC', 'Doctor'), ('LAB', 'Laboratory'), ('DENT', 'Dental')");
        }

        /// <summary>
        /// An active employee with an allowance of 1000 for OUT, 'remain' of it left.
        /// </summary>
        static void Employee(string id, decimal remain = 1000m)
        {
            // Clears every table the tests read for this id, including postings in PHRPA0005, so
            // each run starts from nothing for that employee.
            foreach (string table in new[] { "PHRPA0002", "PHRPA0003", "PHRPA0040", "PHRPA0041", "PHRPA0042", "PHRPA0043", "PHRPA0005" })
                Run("DELETE FROM " + table + " WHERE EmployeeID = @p0", id);
            Run("INSERT INTO PHRPA0002 VALUES (@p0, '20200101', '20991231', '01', 'C1')", id);
            Run("INSERT INTO PHRPA0003 VALUES (@p0, '20200101', '20991231', 'PT', 'PA', 'PC', 'PG')", id);
            // The allowance master covers 2026 only; a date such as 20270101 finds no allowance.
            Run("INSERT INTO PHRPA0040 (EmployeeID, HeaderSequence, StartDate, EndDate) VALUES (@p0, 1, '20260101', '20261231')", id);
            // Used is written as 1000 minus remain, so remain plus used always equals the 1000
            // plafond; with remain 900, used is 100.
            Run(@"INSERT INTO PHRPA0041 (EmployeeID, HeaderSequence, Sequence, TreatmentType, MedicalFamily, Plafond, PlafondRemain, PlafondUsed)
                VALUES (@p0, 1, 1, 'OUT', '0001', 1000, @p1, @p2)", id, remain, 1000m - remain);
        }

        /// <summary>
        /// An empty sequence makes the save number a new claim, while "1" addresses the employee's
        /// first stored claim for an edit or delete. The header coverage is set by the caller and
        /// need not match the lines.
        /// </summary>
        static Dictionary<string, object> Claim(string id, string sequence, string status, decimal coverage, string treatment = "OUT", string date = "20260310")
        {
            return Row("EmployeeID", id, "HeaderSequence", sequence, "StartDate", date, "EndDate", date, "InvoiceDate", date, "PaidDate", "20260331",
                "TreatmentType", treatment, "MedicalFamily", "0001", "ClaimType", "01", "ClaimStatus", status, "CoverageByCompany", coverage);
        }

        /// <summary>
        /// Coverage starts equal to the amount; the calculation tests check what CalculateClaim
        /// writes over it.
        /// </summary>
        static Dictionary<string, object> Line(string id, string sequence, int line, string costType, decimal amount, string date = "20260310")
        {
            return Row("EmployeeID", id, "HeaderSequence", sequence, "Sequence", line, "StartDate", date, "EndDate", date,
                "CostType", costType, "TotalAmount", amount, "CoverageByCompany", amount);
        }

        /// <summary>
        /// Saves for real, with simulate false, under the signed-in test token.
        /// </summary>
        static SolreraMessage Save(ActionSave action, Dictionary<string, object> header, params Dictionary<string, object>[] lines)
        {
            return Save(action, header, false, Token, lines);
        }

        /// <summary>
        /// The header goes in as a one-item list. The outcome is read only from the message passed
        /// by ref, whose text stays null on success.
        /// </summary>
        static SolreraMessage Save(ActionSave action, Dictionary<string, object> header, bool simulate, string token, params Dictionary<string, object>[] lines)
        {
            SolreraMessage message = new SolreraMessage();
            new Medical().SaveClaim(DatabaseFactory.Create(), new List<Dictionary<string, object>> { header }, lines.ToList(), action, false, simulate, token, ref message);
            return message;
        }

        /// <summary>
        /// Single throws unless the employee has exactly one allowance row, which Employee sets up.
        /// </summary>
        static decimal Remain(string id)
        {
            return (decimal)Rows("SELECT PlafondRemain FROM PHRPA0041 WHERE EmployeeID = @p0", id).Single()["PlafondRemain"];
        }

        [Fact]
        public void SaveClaim_StoresItTakesTheAllowanceAndPostsToPayroll()
        {
            Employee("CS1");

            // HeaderSequence comes out as 1 because Employee removed any earlier claims. With
            // status 03 the save also posts one MED payroll row for the 300 covered, dated
            // 20260331, the header's paid date.
            SolreraMessage message = Save(ActionSave.Add, Claim("CS1", "", "03", 300m), Line("CS1", "", 1, "DOC", 300m));

            Assert.Null(message.text);
            Assert.Equal(1, Stored("PHRPA0042", "CS1").Single()["HeaderSequence"]);
            Assert.Equal(300m, Stored("PHRPA0043", "CS1").Single()["CoverageByCompany"]);
            Assert.Equal(700m, Remain("CS1"));
            Dictionary<string, object> posting = Stored("PHRPA0005", "CS1").Single();
            Assert.Equal(("MED", "20260331", 300m), (posting["WageType"], posting["StartDate"], posting["Amount"]));
        }

        [Fact]
        public void SaveClaim_RefusalsAndSimulationWriteNothing()
        {
            Employee("CS2");
            Employee("CS3");
            // CS3 keeps its allowance lines but loses the master period, which gives the
            // missing-allowance refusal.
            Run("DELETE FROM PHRPA0040 WHERE EmployeeID = 'CS3'");

            Assert.StartsWith("The employee has no medical allowance", Save(ActionSave.Add, Claim("CS3", "", "03", 300m), Line("CS3", "", 1, "DOC", 300m)).text);
            Assert.Equal("No allowance is set up for treatment type NOPL.", Save(ActionSave.Add, Claim("CS2", "", "03", 300m, "NOPL"), Line("CS2", "", 1, "DOC", 300m)).text);
            // The 1200 claimed exceeds the 1000 remaining.
            Assert.Equal("The claim is more than the remaining allowance.", Save(ActionSave.Add, Claim("CS2", "", "03", 1200m), Line("CS2", "", 1, "DOC", 1200m)).text);
            Assert.Equal("Token is not signed in.", Save(ActionSave.Add, Claim("CS2", "", "03", 300m), false, "nobody", Line("CS2", "", 1, "DOC", 300m)).text);
            // A simulated save reports no error, yet the assertions below show it stores nothing.
            Assert.Null(Save(ActionSave.Add, Claim("CS2", "", "03", 300m), true, Token, Line("CS2", "", 1, "DOC", 300m)).text);

            // Every refused or simulated save targets CS2, so its empty tables and untouched 1000
            // show that none of them wrote anything.
            Assert.Empty(Stored("PHRPA0042", "CS2"));
            Assert.Empty(Stored("PHRPA0043", "CS2"));
            Assert.Empty(Stored("PHRPA0005", "CS2"));
            Assert.Equal(1000m, Remain("CS2"));
        }

        [Fact]
        public void SaveClaim_EditGivesBackDeletedLinesAndARejectedStatusRefundsTheClaim()
        {
            Employee("CS4");
            Employee("CS5");
            // Status 01 already takes allowance, and it takes the line total of 500, not the
            // header's 300: 1000 - 500 = 500.
            Save(ActionSave.Add, Claim("CS4", "", "01", 300m), Line("CS4", "", 1, "DOC", 300m), Line("CS4", "", 2, "DOC", 200m));
            Assert.Equal(500m, Remain("CS4"));

            Save(ActionSave.Edit, Claim("CS4", "1", "01", 300m), Line("CS4", "1", 1, "DOC", 300m), Line("CS4", "", 3, "DOC", 100m));
            // Status 05 is in the reject parameter, so CS5's allowance stays at 1000.
            Save(ActionSave.Add, Claim("CS5", "", "05", 300m), Line("CS5", "", 1, "DOC", 300m));

            Assert.Equal(new[] { 1, 3 }, Stored("PHRPA0043", "CS4").Select(l => (int)l["Sequence"]));
            Assert.Equal(600m, Remain("CS4"));
            Assert.Equal(1000m, Remain("CS5"));
        }

        [Fact]
        public void SaveClaim_EditThatChangesOnlyTheStatusLeavesTheAllowance()
        {
            Employee("CS6");
            // LAB 300 is under the 500 limit and covered at 80%, so 240 is taken: 1000 - 240 =
            // 760.
            Save(ActionSave.Add, Claim("CS6", "", "01", 300m), Line("CS6", "", 1, "LAB", 300m));

            // Only the status moves to 03; the lines and amounts are the same, so nothing more is
            // taken or given back.
            Save(ActionSave.Edit, Claim("CS6", "1", "03", 300m), Line("CS6", "1", 1, "LAB", 300m));

            Assert.Equal(760m, Remain("CS6"));
        }

        /// <summary>
        /// Sends claim 1 with the given status under the test token; the outcome is read from the
        /// message.
        /// </summary>
        static SolreraMessage Delete(string id, string status)
        {
            SolreraMessage message = new SolreraMessage();
            new Medical().DeleteClaim(DatabaseFactory.Create(), new List<Dictionary<string, object>> { Claim(id, "1", status, 300m) }, false, false, Token, ref message);
            return message;
        }

        [Fact]
        public void DeleteClaim_RemovesItsRowsAndPostingAndGivesTheAllowanceBack()
        {
            Employee("CD1");
            Employee("CD2");
            Save(ActionSave.Add, Claim("CD1", "", "03", 300m), Line("CD1", "", 1, "DOC", 300m));
            Save(ActionSave.Add, Claim("CD2", "", "03", 300m), Line("CD2", "", 1, "DOC", 300m));

            // Only CD1 is deleted; CD2's posting must survive, which shows the delete touches only
            // the given employee's rows.
            SolreraMessage message = Delete("CD1", "03");

            Assert.Null(message.text);
            Assert.Empty(Stored("PHRPA0042", "CD1"));
            Assert.Empty(Stored("PHRPA0043", "CD1"));
            Assert.Empty(Stored("PHRPA0005", "CD1"));
            Assert.Equal(1000m, Remain("CD1"));
            Assert.Single(Stored("PHRPA0005", "CD2"));
        }

        [Fact]
        public void DeleteClaim_RefusesPaidAndRejectedClaims()
        {
            Employee("CD3");
            Save(ActionSave.Add, Claim("CD3", "", "01", 300m), Line("CD3", "", 1, "DOC", 300m));
            // The stored status is set to 04 and the same status is sent with the delete, so the
            // refusal holds whichever of the two is checked.
            Run("UPDATE PHRPA0042 SET ClaimStatus = '04' WHERE EmployeeID = 'CD3'");

            Assert.Equal("Claim has been Reject or Cancel", Delete("CD3", "04").text);
            Assert.Single(Stored("PHRPA0042", "CD3"));
        }

        [Fact]
        public void MassUpdateClaimStatus_ResavesEachClaimUnderTheNewStatus()
        {
            Employee("CM1");
            Employee("CM2");
            Save(ActionSave.Add, Claim("CM1", "", "01", 300m), Line("CM1", "", 1, "DOC", 300m));
            Save(ActionSave.Add, Claim("CM2", "", "01", 300m), Line("CM2", "", 1, "DOC", 300m));
            // Without its allowance master, CM2 cannot be re-saved.
            Run("DELETE FROM PHRPA0040 WHERE EmployeeID = 'CM2'");

            // The failing batch lists CM2 before CM1; the call reports failure and CM2 keeps
            // status 01. CM1 is then moved to 03 on its own.
            SolreraResult failed = new Medical().MassUpdateClaimStatus("04", Stored("PHRPA0042", "CM2").Concat(Stored("PHRPA0042", "CM1")), Token);
            SolreraResult passed = new Medical().MassUpdateClaimStatus("03", Stored("PHRPA0042", "CM1"), Token);

            Assert.False(failed.success);
            Assert.True(passed.success);
            Assert.Equal("01", Stored("PHRPA0042", "CM2").Single()["ClaimStatus"]);
            Assert.Equal("03", Stored("PHRPA0042", "CM1").Single()["ClaimStatus"]);
            // After the move to 03, CM1 has exactly one payroll posting of 300.
            Assert.Equal(300m, Stored("PHRPA0005", "CM1").Single()["Amount"]);
        }

        [Fact]
        public void CalculateClaim_CoverageFollowsTheLimitsAndTheRunningAllowance()
        {
            Employee("CC1");
            // The allowance starts at 1000, and each line's coverage reduces what is left for the
            // lines after it.
            List<Dictionary<string, object>> lines = new List<Dictionary<string, object>>
            {
                Line("CC1", "", 1, "DOC", 300m), Line("CC1", "", 2, "LAB", 400m), Line("CC1", "", 3, "LAB", 1500m), Line("CC1", "", 4, "DOC", 200m)
            };

            // The lines are updated in place.
            new Medical().CalculateClaim("CC1", "OUT", "0001", "20260310", "20260310", lines);

            // DOC 300 has no limit, so it gets 300. LAB 400 is below 500, so 80% gives 320. LAB
            // 1500 is above 500, so 50% of 500 gives 250. DOC 200 would be paid in full, but only
            // 1000 - 300 - 320 - 250 = 130 remains.
            Assert.Equal(new List<decimal> { 300, 320, 250, 130 }, lines.Select(l => (decimal)l["CoverageByCompany"]));
        }

        [Fact]
        public void CalculateClaim_ALineWithNoRuleForThePayrollGetsNothingAndABlankAmountIsReported()
        {
            Employee("CC3");
            // XRAY's only rule is for pay type OTHER. The preset 9 makes a result of 0 show that
            // the line's coverage was written, not left as it was.
            List<Dictionary<string, object>> lines = new List<Dictionary<string, object>> { Line("CC3", "", 1, "XRAY", 100m), Line("CC3", "", 2, "DOC", 200m) };
            lines.ForEach(l => l["CoverageByCompany"] = 9m);

            new Medical().CalculateClaim("CC3", "OUT", "0001", "20260310", "20260310", lines);
            // Convert.ToDecimal is used rather than a cast, so the check does not depend on the
            // boxed numeric type written back.
            Assert.Equal(new List<decimal> { 0, 200 }, lines.Select(l => System.Convert.ToDecimal(l["CoverageByCompany"])));
            lines[1]["TotalAmount"] = "";
            // A blank TotalAmount makes the call throw exactly System.Exception; Assert.Throws
            // does not accept subclasses.
            Assert.Throws<System.Exception>(() => new Medical().CalculateClaim("CC3", "OUT", "0001", "20260310", "20260310", lines));
        }

        [Fact]
        public void CalculateClaim_NoCoveragePastTheFrequencyLimitInThePeriodBefore()
        {
            Employee("CC2");
            // A stored claim dated 20260301 already holds DENT lines. 20260315 falls inside DENT's
            // 30-day window, whose limit is one.
            Save(ActionSave.Add, Claim("CC2", "", "01", 200m, "OUT", "20260301"), Line("CC2", "", 1, "DENT", 100m, "20260301"), Line("CC2", "", 2, "DENT", 100m, "20260301"));
            List<Dictionary<string, object>> lines = new List<Dictionary<string, object>>
            {
                Line("CC2", "", 1, "DENT", 100m, "20260315"), Line("CC2", "", 2, "DOC", 100m, "20260315")
            };
            lines.ForEach(l => l["CoverageByCompany"] = 0m);

            new Medical().CalculateClaim("CC2", "OUT", "0001", "20260315", "20260315", lines);

            // DENT is past its frequency and gets 0, while DOC is unaffected and gets its full
            // 100.
            Assert.Equal(new List<decimal> { 0, 100 }, lines.Select(l => (decimal)l["CoverageByCompany"]));
        }

        [Fact]
        public void SaveDetailClaim2_StoresTheLinesAndTakesTheirSumOnce()
        {
            Employee("CT1", 900m);
            Run("INSERT INTO PHRPA0042 (EmployeeID, HeaderSequence, StartDate, EndDate) VALUES ('CT1', 1, '20260310', '20260310')");
            SolreraMessage message = new SolreraMessage();

            // Lines of 300 and 200 take 500 from the 900 left: remain 400, used 600.
            new Medical().SaveDetailClaim2(DatabaseFactory.Create(), "1", Claim("CT1", "1", "01", 500m),
                new List<Dictionary<string, object>> { Line("CT1", "", 1, "DOC", 300m), Line("CT1", "", 2, "LAB", 200m) }, UserData.GetByToken(Token), ref message);
            Assert.Equal(2, Stored("PHRPA0043", "CT1").Count);
            // Resending the stored lines, now carrying their sequences, takes nothing more, so the
            // sum is taken once.
            new Medical().SaveDetailClaim2(DatabaseFactory.Create(), "1", Claim("CT1", "1", "01", 500m),
                Stored("PHRPA0043", "CT1"), UserData.GetByToken(Token), ref message);

            Dictionary<string, object> allowance = Stored("PHRPA0041", "CT1").Single();
            Assert.Equal((400m, 600m), (allowance["PlafondRemain"], allowance["PlafondUsed"]));
            new Medical().SaveDetailClaim2(DatabaseFactory.Create(), "1", Claim("CT1", "1", "01", 400m),
                new List<Dictionary<string, object>> { Stored("PHRPA0043", "CT1")[0], Line("CT1", "", 3, "DOC", 100m) }, UserData.GetByToken(Token), ref message);

            Assert.Equal(new[] { 1, 3 }, Stored("PHRPA0043", "CT1").Select(l => (int)l["Sequence"]));
            Assert.Equal(500m, Stored("PHRPA0041", "CT1").Single()["PlafondRemain"]);
        }

        /// <summary>
        /// Checks a DOC line and a DENT line dated 20260315 with language EN. The result data holds
        /// the lines that pass.
        /// </summary>
        static SolreraResult CheckFrequency(string id)
        {
            SolreraResult result = new SolreraResult();
            new Medical().CekCostTypeFrequency(id, "20260315", "0001", "OUT",
                new List<Dictionary<string, object>> { Line(id, "", 1, "DOC", 100m), Line(id, "", 2, "DENT", 100m) }, "EN", "0", ref result);
            return result;
        }

        [Fact]
        public void CekCostTypeFrequency_LinesOverTheFrequencyAreNamedAndRejectedClaimsDoNotCount()
        {
            Employee("CF1");
            Employee("CF2");
            // CF1's stored DENT claim falls inside the 30-day window, but CF2's has status 06, one
            // of the reject statuses.
            Save(ActionSave.Add, Claim("CF1", "", "01", 100m, "OUT", "20260301"), Line("CF1", "", 1, "DENT", 100m, "20260301"));
            Save(ActionSave.Add, Claim("CF2", "", "06", 100m, "OUT", "20260301"), Line("CF2", "", 1, "DENT", 100m, "20260301"));

            SolreraResult over = CheckFrequency("CF1");
            SolreraResult rejected = CheckFrequency("CF2");

            Assert.False(over.success);
            // The message names the over-limit cost type by its description, and the data keeps
            // only the DOC line.
            Assert.Equal("These cost types are over their claim frequency: ,Dental", over.message.text);
            Assert.Equal(new[] { "DOC" }, ((List<Dictionary<string, object>>)over.data).Select(l => l["CostType"]));
            Assert.True(rejected.success);
            // For CF2 both lines pass, because its rejected claim does not count.
            Assert.Equal(2, ((List<Dictionary<string, object>>)rejected.data).Count);
        }

        [Fact]
        public void CheckRelatedMD_NeedsAnAllowanceMasterOnTheDate()
        {
            Employee("CR1");
            UserData user = UserData.GetByToken(Token);

            // 20260601 falls inside the 2026 master period, and 20270101 falls after it.
            Assert.True(new Medical().CheckRelatedMD(DatabaseFactory.Create(), "CR1", user, "20260601").success);
            SolreraResult outside = new Medical().CheckRelatedMD(DatabaseFactory.Create(), "CR1", user, "20270101");
            Assert.False(outside.success);
            Assert.StartsWith("The employee has no medical allowance", outside.message.text);
        }
    }
}
