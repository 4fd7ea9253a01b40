/*
 * Integration tests of Medical on the configured database. The static constructor resets the
 * company-wide allowance, treatment type and wage settings once. Employee resets one employee's
 * rows, and each test then calls one Medical method and checks its result or the stored rows. Each
 * test uses its own employee ids, so tests sharing the database do not disturb each other.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using SoldeVex.PriveBex.Business.BN;
using SoldeVex.PriveBex.Core.Application.Message;
using SoldeVex.PriveBex.Data.Access;
using SoldeVex.PriveBex.Data.Element;
using Xunit;
using static SoldeVex.PriveBex.Tests.Db;

namespace SoldeVex.PriveBex.Tests
{
    public class AllowanceTests
    {
        /// <summary>
        /// Runs once before the first test; each fixture is deleted before it is inserted, so
        /// reruns start from the same data.
        /// </summary>
        static AllowanceTests()
        {
            // Only company CA rows are cleared.
            Run("DELETE FROM PHRBNMEDTREATPLAF WHERE CompanyID = 'CA'");
            // FIX is a fixed 500000 x 2; WAGE is the BASE wage types x Number; NOLIST has no wage types; UNFLAG is not tracked.
            Run(@"INSERT INTO PHRBNMEDTREATPLAF VALUES ('CA', '*', '*', '*', '*', '0001', 'FIX', '1', 500000, 2, ''),
                ('CA', '*', '*', '*', '*', '0001', 'WAGE', '2', 0, 1.5, 'BASE'), ('CA', '*', '*', '*', '*', '0001', 'NOLIST', '2', 0, 1, 'NONE'),
                ('CA', '*', '*', '*', '*', '0001', 'UNFLAG', '1', 100, 1, ''), ('CA', '*', '*', '*', '*', '0002', 'WAGE', '2', 0, 1, 'BASE')");
            Run("DELETE FROM PHRBNMEDTREATTYP WHERE TreatmentType IN ('FIX', 'WAGE', 'NOLIST', 'UNFLAG')");
            Run(@"INSERT INTO PHRBNMEDTREATTYP VALUES ('FIX', '20200101', '20991231', '1', ''), ('WAGE', '20200101', '20991231', '1', ''),
                ('NOLIST', '20200101', '20991231', '1', ''), ('UNFLAG', '20200101', '20991231', '0', '')");
            Run("DELETE FROM PHRPYCU0305 WHERE WageTypeCum = 'BASE'");
            Run("INSERT INTO PHRPYCU0305 VALUES ('BASE', 'W1'), ('BASE', 'W2'), ('BASE', 'W3')");
            Run("DELETE FROM PHRPYCU0300 WHERE WageTypeDefinition IN ('W1', 'W2', 'W3')");
            Run("INSERT INTO PHRPYCU0300 VALUES ('W1', '20200101', '20991231', 'D'), ('W2', '20200101', '20991231', 'I1'), ('W3', '20200101', '20991231', 'I2')");
            Run("DELETE FROM PHRPYCU0303 WHERE WageType = 'W2'");
            Run("INSERT INTO PHRPYCU0303 VALUES ('W2', '20200101', '20991231', 100000)");
            Run("DELETE FROM PHRPYCU0304 WHERE WageType = 'W3'");
            // Employees below carry PT and PA in PHRPA0003, so only the second row applies and W3
            // is worth 300000 per unit.
            Run(@"INSERT INTO PHRPYCU0304 VALUES ('W3', '20200101', '20991231', 'XX', '*', '*', '*', 900000),
                ('W3', '20200101', '20991231', 'PT', 'PA', '*', '*', 300000)");
            Run("DELETE FROM PHRPYCU0307 WHERE PayrollParameter = 'ENCRYPTPAYROLL'");
            // The second period switches payroll encryption on; Employee's later W1 row falls in
            // it.
            Run("INSERT INTO PHRPYCU0307 VALUES ('ENCRYPTPAYROLL', '20200101', '20291231', '0'), ('ENCRYPTPAYROLL', '20300101', '20991231', '1')");
        }

        /// <summary>
        /// The form SQLUtil.SDE reads: base64 of IV and AES-CBC cipher text under SHA-256 of the key.
        /// </summary>
        static string Encrypt(string text)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes("<PAYROLL_DECRYPTION_KEY>"));
                // Aes.Create makes a random IV, which is prefixed as the 16 bytes that SDE splits
                // off before decrypting.
                return Convert.ToBase64String(aes.IV.Concat(aes.EncryptCbc(Encoding.UTF8.GetBytes(text), aes.IV)).ToArray());
            }
        }

        /// <summary>
        /// An employee of company CA earning W1 1000000 (encrypted from 2030), W2 x 2 and W3 x 1,
        /// with a spouse (0002) and a family member without a medical code.
        /// </summary>
        static void Employee(string id, string status = "01")
        {
            // Clearing all six tables first lets the same id be set up again.
            foreach (string table in new[] { "PHRPA0002", "PHRPA0003", "PHRPA0004", "PHRPA0007", "PHRPA0040", "PHRPA0041" })
                Run("DELETE FROM " + table + " WHERE EmployeeID = @p0", id);
            Run("INSERT INTO PHRPA0002 VALUES (@p0, '20200101', '20991231', @p1, 'CA')", id, status);
            Run("INSERT INTO PHRPA0003 VALUES (@p0, '20200101', '20991231', 'PT', 'PA', 'PC', 'PG')", id);
            // Both W1 periods hold 1000000, plain in the first and encrypted in the second, so
            // both test dates must give the same wage total.
            Run(@"INSERT INTO PHRPA0004 VALUES (@p0, 'W1', '20200101', '20291231', 1, '1000000'), (@p0, 'W1', '20300101', '20991231', 1, @p1),
                (@p0, 'W2', '20200101', '20991231', 2, ''), (@p0, 'W3', '20200101', '20991231', 1, '')", id, Encrypt("1000000"));
            // Member 1 has code 0002 and member 2 has none; no result row carries an empty code.
            Run("INSERT INTO PHRPA0007 VALUES (@p0, 1, '20200101', '20991231', '0002'), (@p0, 2, '20200101', '20991231', '')", id);
        }

        static List<string> Calculate(string id, string date)
        {
            // Rows become TreatmentType/MedicalFamily=Plafond without decimals and are sorted, so
            // the assertions compare strings regardless of row order.
            return new Medical().CalculatePlafond(id, date, "20991231", "1")
                .Select(r => r["TreatmentType"] + "/" + r["MedicalFamily"] + "=" + ((decimal)r["Plafond"]).ToString("0")).OrderBy(r => r).ToList();
        }

        [Fact]
        public void CalculatePlafond_AllowancesComeFromFixedValuesAndWagesForEmployeeAndFamily()
        {
            Employee("PC1");

            // FIX is 500000 × 2 = 1000000. The BASE wages are W1 1000000 + W2 2 × 100000 + W3 1 ×
            // 300000 = 1500000, so WAGE/0001 is 1.5 × 1500000 = 2250000 and WAGE/0002 is 1 ×
            // 1500000. NOLIST has no wage types and gives 0, and UNFLAG gives no row.
            Assert.Equal(new List<string> { "FIX/0001=1000000", "NOLIST/0001=0", "WAGE/0001=2250000", "WAGE/0002=1500000" }, Calculate("PC1", "20260101"));
            // At this date W1 is read from the encrypted row; the unchanged total shows it is
            // decrypted to the same amount.
            Assert.Contains("WAGE/0001=2250000", Calculate("PC1", "20300101"));
        }

        [Fact]
        public void CalculatePlafond_NoPayrollOrNoActiveEmployeeGivesNoRows()
        {
            Employee("PC2", "02");
            Employee("PC3");
            Run("DELETE FROM PHRPA0003 WHERE EmployeeID = 'PC3'");

            // PC2 has status 02 and PC3 lacks its PHRPA0003 row; either is enough to give no rows.
            Assert.Empty(Calculate("PC2", "20260101"));
            Assert.Empty(Calculate("PC3", "20260101"));
        }

        static SolreraMessage SaveMaster(ActionSave action, List<Dictionary<string, object>> header, List<Dictionary<string, object>> detail)
        {
            SolreraMessage message = new SolreraMessage();
            // Each save gets a fresh database from config; the tests expect the returned message
            // text to stay null on success.
            new Medical().SavePlafondMasterData(DatabaseFactory.Create(), header, detail, action, false, false, Token, ref message);
            return message;
        }

        static Dictionary<string, object> Allowance(string id, string treatment, decimal plafond)
        {
            // Sequences are left blank for the save to fill; the allowance starts unused, with its
            // remainder equal to the plafond.
            return Row("EmployeeID", id, "HeaderSequence", "", "Sequence", "", "TreatmentType", treatment, "MedicalFamily", "0001",
                "Plafond", plafond, "PlafondRemain", plafond, "PlafondUsed", 0m);
        }

        [Fact]
        public void SavePlafondMasterData_AddsAndEditKeepsTheRowsSent()
        {
            Employee("PM1");
            List<Dictionary<string, object>> header = new List<Dictionary<string, object>>
            {
                Row("EmployeeID", "PM1", "HeaderSequence", "", "StartDate", "20260101", "EndDate", "20261231")
            };

            SolreraMessage added = SaveMaster(ActionSave.Add, header, new List<Dictionary<string, object>> { Allowance("PM1", "FIX", 100m), Allowance("PM1", "WAGE", 200m) });
            // Drops the first stored detail row, so the FIX 100 row is not sent back and the edit
            // must remove it.
            List<Dictionary<string, object>> kept = Stored("PHRPA0041", "PM1").Skip(1).ToList();
            kept[0]["Plafond"] = 250m;
            kept.Add(Allowance("PM1", "FIX", 300m));
            // kept[1] is the new FIX 300 row, given Sequence 4 by hand.
            kept[1]["Sequence"] = 4;
            SolreraMessage edited = SaveMaster(ActionSave.Edit, Stored("PHRPA0040", "PM1"), kept);

            Assert.Null(added.text);
            Assert.Null(edited.text);
            // The blank HeaderSequence was assigned 1, and the edit added no second header.
            Assert.Equal(1, Stored("PHRPA0040", "PM1").Single()["HeaderSequence"]);
            List<Dictionary<string, object>> rows = Stored("PHRPA0041", "PM1");
            // The edit keeps just the two rows sent, numbered 3 and 4, with the WAGE row first at
            // its edited 250.
            Assert.Equal(new[] { 3, 4 }, rows.Select(r => (int)r["Sequence"]));
            Assert.Equal(("WAGE", 250m), (rows[0]["TreatmentType"], rows[0]["Plafond"]));
        }

        [Fact]
        public void DeletePlafondMasterData_RemovesHeaderAndRows()
        {
            Employee("PM2");
            SaveMaster(ActionSave.Add, new List<Dictionary<string, object>> { Row("EmployeeID", "PM2", "HeaderSequence", "", "StartDate", "20260101", "EndDate", "20261231") },
                new List<Dictionary<string, object>> { Allowance("PM2", "FIX", 100m) });
            SolreraMessage message = new SolreraMessage();

            // The delete names only the employee and HeaderSequence, yet must remove both the
            // header and its detail rows.
            new Medical().DeletePlafondMasterData(DatabaseFactory.Create(), new List<Dictionary<string, object>> { Row("EmployeeID", "PM2", "HeaderSequence", "1") },
                false, false, Token, ref message);

            Assert.Null(message.text);
            Assert.Empty(Stored("PHRPA0040", "PM2"));
            Assert.Empty(Stored("PHRPA0041", "PM2"));
        }

        [Fact]
        public void GetPlafondMedical_GivesTheAllowanceRowOfTheDate()
        {
            Employee("PM3");
            SaveMaster(ActionSave.Add, new List<Dictionary<string, object>> { Row("EmployeeID", "PM3", "HeaderSequence", "", "StartDate", "20260101", "EndDate", "20261231") },
                new List<Dictionary<string, object>> { Allowance("PM3", "FIX", 100m), Allowance("PM3", "WAGE", 200m) });
            IDatabase db = DatabaseFactory.Create();

            // 20260601 lies inside the header period, so exactly one row comes back, with a
            // remainder of 200; a date after the period gives none.
            Dictionary<string, object> row = new Medical().GetPlafondMedical(db, "PM3", "20260601", "WAGE", "0001").Single();

            Assert.Equal(200m, row["PlafondRemain"]);
            Assert.Empty(new Medical().GetPlafondMedical(db, "PM3", "20270101", "WAGE", "0001"));
        }
    }
}
