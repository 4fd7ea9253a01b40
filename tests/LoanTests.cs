using System.Collections.Generic;
using SoldeVex.PriveBex.Business.BN;
using SoldeVex.PriveBex.Core.Application.Message;
using Xunit;
using static SoldeVex.PriveBex.Tests.Db;

namespace SoldeVex.PriveBex.Tests
{
    public class LoanTests
    {
        static LoanTests()
        {
            Run("DELETE FROM PHRBNLOANTYP WHERE LoanType IN ('T360', 'T365')");
            Run("INSERT INTO PHRBNLOANTYP VALUES ('T360', '30/360'), ('T365', 'act/365')");
        }

        static Dictionary<string, object> Line(string start, string end, decimal amount, string repaymentType = "10", decimal rate = 12m, string paymentType = "1000")
        {
            return Row("StartDate", start, "EndDate", end, "PaymentType", paymentType, "RepaymentType", repaymentType, "Amount", amount, "RateofInterest", rate);
        }

        static SolreraResult Simulate(string loanType, List<Dictionary<string, object>> payments, List<Dictionary<string, object>> repayments)
        {
            return HRLoan.Instance.LoanSimulation(Row("EmployeeID", "L1", "HeaderSequence", "1", "LoanType", loanType), payments, repayments);
        }

        [Fact]
        public void L1_InstalmentScheduleRunsUntilTheBalanceIsPaid()
        {
            SolreraResult result = Simulate("T360", new List<Dictionary<string, object>> { Line("20260101", "20260131", 3000000m) },
                new List<Dictionary<string, object>> { Line("20260101", "20261231", 1000000m) });

            Assert.True(result.success);
            Assert.Equal(new List<decimal> { 30000, 20000, 10000 }, Column(result.data, "Interest"));
            Assert.Equal(new List<decimal> { 1030000, 1020000, 1010000 }, Column(result.data, "Repayment"));
            Assert.Equal(new List<decimal> { 2000000, 1000000, 0 }, Column(result.data, "Balance"));
            Assert.Equal(new List<decimal> { 1, 2, 3 }, Column(result.data, "Sequence"));
        }

        [Fact]
        public void L3_TenorIsPaymentsOverRepaymentAndZeroForNoNumber()
        {
            List<Dictionary<string, object>> payments = new List<Dictionary<string, object>> { Row("Amount", 1000000m), Row("Amount", 500000m) };

            Assert.Equal(6m, decimal.Parse((string)HRLoan.Instance.HitungTenor(payments, "250000").data));
            Assert.Equal(0m, decimal.Parse((string)HRLoan.Instance.HitungTenor(payments, "abc").data));
        }
    }
}
