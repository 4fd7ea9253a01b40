/*
 * Builds a month-by-month loan schedule from a header, a list of payment rows and a list of
 * repayment rows, and divides summed payments by an instalment to get a tenor. LoanSimulation
 * reads the loan type's interest method through the shared db handle. It then either passes
 * type-2000 repayment cases to two stored procedures run in sequence, or walks the months itself,
 * adjusting one running balance until the balance is paid down and the payment rows are used up.
 * Both methods report through a SolreraResult whose data holds the JSON of the computed value and
 * whose message carries the error text when an exception is caught.
 */
#region using directives

using System;
using System.Collections.Generic;
using System.Linq;
using System.Configuration;
using SoldeVex.PriveBex.Core.Security;
using SoldeVex.PriveBex.Core.Util;
using SoldeVex.PriveBex.Core.Application.Message;
using SoldeVex.PriveBex.Common;
using SoldeVex.PriveBex.Data.Element;
using SoldeVex.PriveBex.Data.Access;
using SoldeVex.PriveBex.Data.Core;

#endregion

namespace SoldeVex.PriveBex.Business.BN
{
    public class HRLoan
    {
        #region CONSTRUCTORS

        /// <summary>
        /// Created on the first read of Instance and reused after that; the constructor is public,
        /// so other instances, each with its own db, can still be built.
        /// </summary>
        static HRLoan instance = null;

        public static HRLoan Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new HRLoan();
                }
                return instance;
            }
        }
        /// <summary>
        /// Used only for the loan type lookup; the stored procedure calls build their own DbAccess
        /// from configuration.
        /// </summary>
        private IDatabase db;
        public HRLoan()
        {

            this.db = DatabaseFactory.Create();
        }
        #endregion

        /// <summary>
        /// Doubles every single quote so the value can sit inside a quoted SQL literal, e.g. a'b
        /// becomes a''b; null passes through and then concatenates as an empty string.
        /// </summary>
        private static string SqlQuote(string value)
        {
            return value == null ? value : value.Replace("'", "''");
        }

        /// <summary>
        /// Returns the schedule rows as JSON in result.data; validation failures return a message
        /// from GetMessage, and any exception thrown along the way is turned into an error message
        /// by the catch block.
        /// </summary>
        public SolreraResult LoanSimulation(Dictionary<string, object> DataLoanHeader, List<Dictionary<string, object>> DataLoanPayment, List<Dictionary<string, object>> DataLoanRepayment)
        {
            SolreraResult result = new SolreraResult();
            SolreraMessage message = new SolreraMessage();
            List<Dictionary<string, object>> dataResult = new List<Dictionary<string, object>>();
            result.success = true;
            message.type = MessageType.info;

            try
            {
                // Both lists must hold at least one row; the header is not checked here, so a null
                // header or missing key throws and lands in the catch.
                if (DataLoanPayment == null || DataLoanRepayment == null || DataLoanPayment.Count() == 0 || DataLoanRepayment.Count() == 0)
                {
                    message = GetMessage.Get("LN0001");
                    result.message = message;
                    result.success = false;
                    return result;
                }

                List<WhereClause> parameter = new List<WhereClause>();
                parameter.Add(new WhereClause() { FieldName = "LoanType", Operator = WhereClauseOperator.Equal, TargetValue = DataLoanHeader["LoanType"].ToString() });
                var DataLoanType = db.GetData("PHRBNLOANTYP", parameter);
                if (DataLoanType.Count() == 0)
                {
                    message = GetMessage.Get("LN0002");
                    result.message = message;
                    result.success = false;
                    return result;
                }

                // The interest method is split on '/' into a day count and a year length, e.g.
                // act/365 gives dayCount "act" (days of the calendar month) and yearDays 365,
                // while 30/360 gives a fixed 30 days per month over 360.
                string InterestMethod = DataLoanType.FirstOrDefault()["InterestMethod"].ToString();
                string dayCount = InterestMethod.Split('/')[0];
                decimal days = 0;
                decimal yearDays = Convert.ToDecimal(InterestMethod.Split('/')[1]);
                // Dates are eight-character year-month-day strings, so string order is date order;
                // ToList makes a new list, so later removals leave the caller's payment list
                // alone, though the row dictionaries are shared.
                DataLoanPayment = DataLoanPayment.OrderBy(a=>a["StartDate"].ToString()).ToList();

                string strDt = string.Empty;

                int sequence = 0;
                decimal amount = 0;
                Dictionary<string, object> Payment = DataLoanPayment.FirstOrDefault();
                // The opening balance is the earliest payment's amount.
                amount = Convert.ToDecimal(Payment["Amount"].ToString());

                // Deferred query: it is evaluated again each time it is enumerated.
                var DataPelunasan = DataLoanRepayment.Where(a => a["PaymentType"].ToString() == "2000");
                if (DataPelunasan.Count() > 0)
                {
                    List<Dictionary<string, object>> Data = new List<Dictionary<string, object>>();
                    string strSql = string.Empty;
                    DbParameter[] dbParameterValues = new DbParameter[0];
                    DbParameter[] dbParameterReturns = new DbParameter[0];

#pragma warning disable CS0618 // Type or member is obsolete
                    // A missing or differently typed section makes raCfg null and the next line
                    // throws into the catch.
                    var raCfg = ConfigurationManager.GetSection("SolreraDataAccess") as DataConfigSection;

                    DbAccess dbAccess = new DbAccess(raCfg.DatabaseType, raCfg.Server, raCfg.Database, raCfg.User, raCfg.Password);
                    // Asks for the last tenor and balance as of the first type-2000 row's start
                    // date; the first returned row feeds the next call, and an empty result makes
                    // FirstOrDefault return null and throws.
                    String Query = String.Format("EXEC PDSLOANLASTBALANCEPELUNASAN '" + SqlQuote(DataLoanHeader["EmployeeID"].ToString()) + "', '" + SqlQuote(DataPelunasan.FirstOrDefault()["StartDate"].ToString()) + "', '" + SqlQuote(DataLoanHeader["HeaderSequence"].ToString()) + "', '" + SqlQuote(DataLoanHeader["LoanType"].ToString()) + "' ");
                    Data = dbAccess.ExecuteToDictionary(dbParameterValues, ref dbParameterReturns, Query, ref strSql);

                    List<Dictionary<string, object>> Result = new List<Dictionary<string, object>>();
                    dbParameterValues = new DbParameter[0];
                    dbParameterReturns = new DbParameter[0];

#pragma warning disable CS0618 // Type or member is obsolete
                    raCfg = ConfigurationManager.GetSection("SolreraDataAccess") as DataConfigSection;

                    dbAccess = new DbAccess(raCfg.DatabaseType, raCfg.Server, raCfg.Database, raCfg.User, raCfg.Password);
                    // The rows this procedure returns become the schedule as they are, including
                    // their Sequence values.
                    Query = String.Format("EXEC CBWSLOANSIMULATEPELUNASAN '" + SqlQuote(DataLoanHeader["EmployeeID"].ToString()) + "', '" + SqlQuote(DataLoanHeader["HeaderSequence"].ToString()) + "', '" + SqlQuote(Data.FirstOrDefault()["LastTenor"].ToString()) + "', '" + SqlQuote(Data.FirstOrDefault()["LastBalance"].ToString()) + "' ");
                    Result = dbAccess.ExecuteToDictionary(dbParameterValues, ref dbParameterReturns, Query, ref strSql);
                    foreach (Dictionary<string, object> item in Result)
                    {
                        dataResult.Add(item);
                    }
                }
                else
                {
                    // Each pass emits one row for the month in strDt. The loop continues while the
                    // balance exceeds 0.49 or any payment row remains, and the sequence cap stops
                    // it otherwise.
                    do
                    {
                        Dictionary<string, object> item = new Dictionary<string, object>();
                        if (string.IsNullOrEmpty(strDt)) strDt = Payment["StartDate"].ToString();
                        // Example: strDt 20240215 gives dtstart 20240201, dtEnd 20240301 and
                        // EndDate 20240229.
                        string dtstart = strDt.Substring(0, 6) + "01";
                        DateTime dtEnd = DateConverter.Instance.DateStrDB8ToDatetime(dtstart).AddMonths(1);
                        string EndDate = DateConverter.Instance.DatetimeToDateStrDB8(dtEnd.AddDays(-1));

                        // For "act", days is the length of strDt's month, e.g. 29 for 202402;
                        // otherwise the numeric day count is used.
                        if (dayCount == "act")
                            days = System.DateTime.DaysInMonth(Convert.ToInt32(strDt.Substring(0, 4)), Convert.ToInt32(strDt.Substring(4, 2)));
                        else
                            days = Convert.ToInt16(dayCount);

                        item["EmployeeID"] = DataLoanHeader["EmployeeID"];
                        item["HeaderSequence"] = DataLoanHeader["HeaderSequence"];

                        // A row covers this month when its start month is on or before, and its
                        // end month on or after, the yyyyMM of strDt.
                        var Payments = DataLoanRepayment.Where(a => a["StartDate"].ToString().Substring(0, 6).CompareTo(strDt.Substring(0, 6)) <= 0 && a["EndDate"].ToString().Substring(0, 6).CompareTo(strDt.Substring(0, 6)) >= 0 && a["PaymentType"].ToString() == "2000");
                        var PaymentsBefore = DataLoanPayment.Where(a => a["StartDate"].ToString().Substring(0, 6).CompareTo(strDt.Substring(0, 6)) <= 0 && a["EndDate"].ToString().Substring(0, 6).CompareTo(strDt.Substring(0, 6)) >= 0 && a["PaymentType"].ToString() == "2000");

                        if (Payments.Count() > 0)
                        {
                            Dictionary<string, object> DataLoanRepayments = Payments.FirstOrDefault();
                            item["StartDate"] = dtstart;
                            item["EndDate"] = EndDate;
                            amount = amount - Convert.ToDecimal(DataLoanRepayments["Amount"].ToString());
                            item["Interest"] = "0";
                            item["Period"] = dtstart.Substring(0, 4);
                            item["Principal"] = DataLoanRepayments["Amount"].ToString(); ;
                            item["Repayment"] = DataLoanRepayments["Amount"].ToString(); ;
                            item["Balance"] = amount;
                            DataLoanRepayment.Remove(DataLoanRepayments);
                        }
                        else if (PaymentsBefore.Count() > 0)
                        {
                            // A type-2000 payment row covering the month lowers the balance and is
                            // consumed. strDt is only advanced at the end of the last branch, so
                            // the same month is processed again on the next pass without that row.
                            Dictionary<string, object> DataLoanPayments = PaymentsBefore.FirstOrDefault();
                            item["StartDate"] = dtstart;
                            item["EndDate"] = EndDate;
                            amount = amount - Convert.ToDecimal(DataLoanPayments["Amount"].ToString());
                            item["Interest"] = "0";
                            item["Period"] = dtstart.Substring(0, 4);
                            item["Principal"] = "0";
                            item["Repayment"] = "0";
                            item["Balance"] = amount;
                            DataLoanPayment.Remove(DataLoanPayments);
                        }
                        else
                        {
                            // The current payment was already added to the balance, so it is
                            // removed and its dictionary emptied to avoid counting it twice. Clear
                            // also empties the caller's dictionary object.
                            if (Payment.Count() > 0)
                            {
                                DataLoanPayment.Remove(Payment);
                                Payment.Clear();
                            }
                            // Any further payment covering this month is added to the balance and
                            // becomes the current one, to be removed on the next pass through this
                            // branch.
                            var DataPayment = DataLoanPayment.Where(a => a["StartDate"].ToString().Substring(0, 6).CompareTo(strDt.Substring(0, 6)) <= 0 && a["EndDate"].ToString().Substring(0, 6).CompareTo(strDt.Substring(0, 6)) >= 0);

                            if (DataPayment.Count() > 0)
                            {
                                Payment = DataPayment.FirstOrDefault();
                                amount = amount + Convert.ToDecimal(Payment["Amount"].ToString());
                            }

                            var DataLoanRepayments = DataLoanRepayment.Where(a => a["StartDate"].ToString().Substring(0, 6).CompareTo(strDt.Substring(0, 6)) <= 0 && a["EndDate"].ToString().Substring(0, 6).CompareTo(strDt.Substring(0, 6)) >= 0 && a["PaymentType"].ToString() == "1000");
                            item["StartDate"] = dtstart;
                            item["EndDate"] = EndDate;

                            if (DataLoanRepayments.Count() > 0)
                            {
                                Dictionary<string, object> Loan = DataLoanRepayments.FirstOrDefault();

                                // In act mode, a repayment that starts mid-month in this month
                                // accrues interest only from its start day, e.g. start 20240115
                                // and EndDate 20240131 give 31 Jan minus 14 Jan = 17 days.
                                if (dayCount == "act")
                                    if (Loan["StartDate"].ToString().Substring(0, 6).CompareTo(dtstart.ToString().Substring(0, 6)) == 0)
                                        if (Loan["StartDate"].ToString().Substring(6, 2).CompareTo("01") != 0)
                                        {
                                            DateTime date1 = DateConverter.Instance.DateStrDB8ToDatetime(Loan["StartDate"].ToString());
                                            date1 = date1.AddDays(-1);

                                            DateTime date2 = DateConverter.Instance.DateStrDB8ToDatetime(EndDate);
                                            double totalday = (date2 - date1).TotalDays;
                                            days = Convert.ToDecimal(totalday);
                                        }
                                decimal Instalment = Convert.ToDecimal(Loan["Amount"].ToString());
                                decimal rateInt = Convert.ToDecimal(Loan["RateofInterest"].ToString());
                                // Simple interest on the running balance, e.g. 12,000,000 at 12
                                // for 31 days over 365 gives 12,000,000 × 12 × 31 / 365 / 100 ≈
                                // 122,301.37.
                                decimal Interest = amount * rateInt * days / yearDays / 100;
                                decimal Principal = 0;
                                // Type 10 takes the whole instalment as principal, with interest
                                // on top; type 20 takes interest out of the instalment. For
                                // example, 1,000,000 less 122,301.37 leaves 877,698.63 of
                                // principal. Any other type leaves principal at 0.
                                if (Loan["RepaymentType"].ToString() == "10")
                                    Principal = Instalment ;
                                else if (Loan["RepaymentType"].ToString() == "20")
                                    Principal = Instalment - Interest;
                                // Capping principal at the balance keeps the balance from going
                                // negative on the final instalment.
                                if (Principal > amount)
                                    Principal = amount;
                                amount = amount - Principal;
                                item["Interest"] = Interest;
                                item["Period"] = dtstart.Substring(0, 4);
                                item["Principal"] = Principal;

                                if (amount == 0)
                                {
                                    item["Repayment"] = Principal + Interest;
                                    amount = 0;
                                }
                                else
                                    item["Repayment"] = Principal + Interest;
                                item["Balance"] = amount;
                            }
                            else
                            {
                                // With no type-1000 row covering the month but one starting on or
                                // after strDt, the month carries interest only at that row's rate
                                // and the balance is unchanged; with none at all, the row is
                                // zeros.
                                var DataLoanRepayments2 = DataLoanRepayment.Where(a => a["StartDate"].ToString().CompareTo(strDt) >= 0);

                                if (DataLoanRepayments2.Count() > 0)
                                {
                                    Dictionary<string, object> Loan = DataLoanRepayments2.FirstOrDefault();
                                    decimal rateInt = Convert.ToDecimal(Loan["RateofInterest"].ToString());
                                    decimal Interest = amount * rateInt * days / yearDays / 100;

                                    item["Interest"] = Interest;
                                    item["Period"] = dtstart.Substring(0, 4);
                                    item["Principal"] = "0";
                                    item["Repayment"] = Interest;
                                    item["Balance"] = amount;
                                }
                                else
                                {
                                    item["Interest"] = "0";
                                    item["Period"] = dtstart.Substring(0, 4);
                                    item["Principal"] = "0";
                                    item["Repayment"] = "0";
                                    item["Balance"] = amount;
                                }

                            }
                            // Moves strDt to the first of the next month, e.g. 20240301.
                            strDt = DateConverter.Instance.DatetimeToDateStrDB8(dtEnd);
                        }
                        sequence = sequence + 1;
                        item["Sequence"] = sequence;
                        dataResult.Add(item);

                        // After 1001 rows the loop stops even if the balance or payment rows
                        // remain.
                        if (sequence > 1000)
                        {
                            break;
                        }
                    } while (amount > decimal.Parse("0.49") || DataLoanPayment.Count() != 0);
                }

                // The cast requires every row's Sequence to be a boxed int; loop rows always meet
                // this, and rows from the stored procedure that do not throw into the catch.
                dataResult = (dataResult.OrderBy(a => (int)a["Sequence"])).ToList();
                dataResult.ForEach(item =>
                {
                    // Math.Round on a decimal rounds to a whole number with midpoint values going
                    // to the even neighbour, e.g. 122,301.37 becomes 122,301 and 2.5 becomes 2.
                    // Values stored as the string "0" are converted first.
                    item["Interest"] = Math.Round(Convert.ToDecimal(item["Interest"]));
                    item["Principal"] = Math.Round(Convert.ToDecimal(item["Principal"]));
                    item["Repayment"] = Math.Round(Convert.ToDecimal(item["Repayment"]));
                    item["Balance"] = Math.Round(Convert.ToDecimal(item["Balance"]));
                });
                result.data = JSONHelper.objectToJson(dataResult);
            }
            catch (Exception ex)
            {
                message.type = MessageType.error;
                // Reports the innermost message found within two levels of inner exception.
                message.text = ex.InnerException == null ? ex.Message : ex.InnerException.InnerException == null ? ex.InnerException.Message : ex.InnerException.InnerException.Message;
                result.message = message;
                result.success = false;
            }

            return result;
        }

        /// <summary>
        /// Tenor is the total payment amount divided by the instalment parsed from DataRepayment,
        /// returned unrounded as JSON.
        /// </summary>
        public SolreraResult HitungTenor(List<Dictionary<string, object>> DataLoanPayment, string DataRepayment)
        {
            SolreraResult result = new SolreraResult();
            SolreraMessage message = new SolreraMessage();
            decimal tenor = 0;
            result.success = true;
            message.type = MessageType.info;

            try
            {
                decimal AmountPay = 0;
                foreach (Dictionary<string, object> item in DataLoanPayment)
                {
                    // Each Amount must be a boxed decimal for this unboxing cast; any other type,
                    // or a null list, throws and is reported through the catch.
                    AmountPay = AmountPay + (decimal)item["Amount"];
                }

                decimal RepaymentAmount = 0;
                // Parsing uses the current culture, and text that fails to parse leaves
                // RepaymentAmount at 0.
                decimal.TryParse(DataRepayment, out RepaymentAmount);

                // A zero or unparsable instalment leaves the tenor at 0; otherwise, e.g.,
                // 10,000,000 / 3,000,000 gives 3.333…
                if (RepaymentAmount != 0)
                    tenor = AmountPay / RepaymentAmount;

                result.data = JSONHelper.objectToJson(tenor);
            }
            catch (Exception ex)
            {
                message.type = MessageType.error;
                message.text = ex.InnerException == null ? ex.Message : ex.InnerException.InnerException == null ? ex.InnerException.Message : ex.InnerException.InnerException.Message;
                result.message = message;
                result.success = false;
            }

            return result;
        }

    }
}
