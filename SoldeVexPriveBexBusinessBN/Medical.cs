using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using SoldeVex.PriveBex.Core.Application.Message;
using SoldeVex.PriveBex.Core.Util;
using SoldeVex.PriveBex.Data.Access;
using SoldeVex.PriveBex.Data.Core;
using SoldeVex.PriveBex.Data.Element;

namespace SoldeVex.PriveBex.Business.BN
{
    public class Medical : IMedical
    {

        #region SaveClaim

        /// <summary>
        /// Proses saving Claim data
        /// </summary>
        /// <param name="db">Database object</param>
        /// <param name="Header">Header data</param>
        /// <param name="Detail">Detail data</param>
        /// <param name="action">Action save</param>
        /// <param name="forceAction">Force Action</param>
        /// <param name="simulate">simulation</param>
        /// <param name="Token">user login</param>
        /// <param name="errorMessage">Error message when fail save data</param>
        public void SaveClaim(IDatabase db,
            IEnumerable<Dictionary<string, object>> Header,
            IEnumerable<Dictionary<string, object>> Detail,
            ActionSave action,
            bool forceAction,
            bool simulate,
            string Token,
            ref SolreraMessage errorMessage)
        {
            #region Declaration

            SolreraResult result = new SolreraResult();
            (db as DatabaseBase).EnableTransaction = true;
            string temp = "";

            #endregion Declaration

            try
            {

                decimal newPlafond = 0;

                (db as DatabaseBase).Database.BeginTransaction();

                UserData user = UserData.GetByToken(Token);


                Dictionary<string, object> _data = Header.FirstOrDefault();


                // The employee must hold an allowance master record covering StartDate. Otherwise
                // the claim is refused with MEDMD before any data is read or written.
                result = CheckRelatedMD(db, _data["EmployeeID"].ToString(), user, _data["StartDate"].ToString());


                if (result.success)
                {
                    #region Define param

                    string vEmployeeID = _data["EmployeeID"].ToString();
                    string vInvoiceDate = _data["InvoiceDate"].ToString();
                    string vTreatmentType = _data["TreatmentType"].ToString();
                    string vMedicalFamily = _data["MedicalFamily"].ToString();
                    string vCostBySelf = _data["CoverageByCompany"].ToString();
                    string vSolreraScheduleDate = _data["StartDate"].ToString();
                    bool vplafondStatus = true;


                    // A blank claim amount is treated as zero so that decimal.Parse does not
                    // throw.
                    if (string.IsNullOrWhiteSpace(vCostBySelf))
                        vCostBySelf = "0";

                    decimal decCostBySelf = decimal.Parse(vCostBySelf);

                    #endregion Define param

                    #region "Plafond Validation"



                    Dictionary<string, object> masterPlafondData = GetPlafondMedical(db,
                        vEmployeeID,
                        vInvoiceDate,
                        vTreatmentType,
                        vMedicalFamily).FirstOrDefault();

                    List<WhereClause> whereClauses = new List<WhereClause>();
                    whereClauses.Add(new WhereClause
                    {
                        FieldName = "TreatmentType",
                        Operator = WhereClauseOperator.Equal,
                        TargetValue = vTreatmentType
                    });
                    whereClauses.Add(new WhereClause
                    {
                        FieldName = "StartDate",
                        Operator = WhereClauseOperator.LessThanEqual,
                        TargetValue = vSolreraScheduleDate
                    });
                    whereClauses.Add(new WhereClause
                    {
                        FieldName = "EndDate",
                        Operator = WhereClauseOperator.GreaterThanEqual,
                        TargetValue = vSolreraScheduleDate
                    });

                    IEnumerable<Dictionary<string, object>> paramPlafond = db.GetData("PHRBNMEDTREATTYP", whereClauses);
                    Dictionary<string, object> paramPlafondItem;

                    // A treatment type with no rule valid on StartDate is refused. A rule with
                    // Plafond "0" is unlimited and needs no allowance row. Any other value
                    // requires an allowance row for the employee, or the claim is refused with
                    // BNNOPLAF.
                    if (paramPlafond.Count() > 0)
                    {
                        paramPlafondItem = paramPlafond.FirstOrDefault();
                        if (paramPlafondItem["Plafond"].ToString() == "0")
                        {
                            vplafondStatus = true;
                        }
                        else
                        {
                            if (masterPlafondData != null)
                            {
                                vplafondStatus = true;
                            }
                            else
                            {
                                vplafondStatus = false;
                            }
                        }
                    }
                    else
                    {
                        vplafondStatus = false;
                    }

                    if (vplafondStatus)
                    {

                        string tempRemainPlafond = "0";
                        if (masterPlafondData != null)
                        {
                            tempRemainPlafond = masterPlafondData["PlafondRemain"].ToString();
                        }

                        if (string.IsNullOrWhiteSpace(tempRemainPlafond))
                            tempRemainPlafond = "0";

                        decimal decRemainPlafond = decimal.Parse(tempRemainPlafond);
                        // The header's CoverageByCompany is compared against the remaining
                        // allowance. Example: remaining 1,000 and claim 1,200 gives -200, so the
                        // claim is refused with BNMINUS.
                        newPlafond = decRemainPlafond - decCostBySelf;


                        Dictionary<string, object> tempData = paramPlafond.FirstOrDefault();
                        if (tempData["Plafond"].ToString() == "0")
                        {
                            // For unlimited treatment types the result is set so high that the
                            // non-negative check always passes.
                            newPlafond = 99999999999999;
                        }

                        if (newPlafond >=0)
                        {

                            // temp records the stage reached, so an exception message starts with
                            // "Header" or "Detail" to show where it failed.
                            temp = "Header";

                            string HeaderSeq = SaveHeaderClaim(db,
                                Header,
                                action,
                                user,
                                Token,
                                ref errorMessage);

                            temp = "Detail";

                            // Header errors come back through errorMessage as well as through
                            // exceptions. The lines are saved only when the header left no
                            // message.
                            if (errorMessage.text == "" || errorMessage.text == null)
                            {
                                SaveDetailClaim(db, HeaderSeq, _data, Detail, user, ref errorMessage);
                                temp = "Done";
                                if (errorMessage.text != "" && errorMessage.text != null)
                                {
                                    (db as DatabaseBase).Database.RollBackTransaction();
                                }
                            }
                            else
                            {

                                (db as DatabaseBase).Database.RollBackTransaction();

                            }


                        }
                        else
                        {

                            errorMessage = Core.Application.Message.GetMessage.Get("BNMINUS", "");

                        }

                    }
                    else
                    {
                        errorMessage = Core.Application.Message.GetMessage.GetMessageWithParam("BNNOPLAF", "EN",
                            vTreatmentType
                            );
                    }

                    #endregion "Plafond Validation"

                }
                else
                {
                    SolreraMessage solreraMessage = Core.Application.Message.GetMessage.Get("MEDMD", user.LangId);
                    errorMessage = solreraMessage;
                }

            }
            catch (Exception ex)
            {

                errorMessage.type = Core.Application.Message.MessageType.Error;
                errorMessage.text = temp + ex.Message;

                (db as DatabaseBase).Database.RollBackTransaction();

            }
            finally
            {
                // The commit needs errorMessage empty and simulate false. Otherwise CloseTransaction,
                // which always runs, rolls back what is still open. forceAction is not consulted.
                if (!simulate && (errorMessage.text == "" || errorMessage.text == null))
                {
                    (db as DatabaseBase).Database.CommitTransaction();
                }

                (db as DatabaseBase).Database.CloseTransaction();

            }
        }

        #region SaveHeaderClaim

        /// <summary>
        /// This saves the claim header and, for statuses "03" and "04", the payroll posting. It
        /// returns the header's sequence, which is new on add and taken from the data otherwise. It
        /// returns "" when errorMessage was already set on entry.
        /// </summary>
        public string SaveHeaderClaim(IDatabase db,
         IEnumerable<Dictionary<string, object>> data,
         ActionSave action,
         UserData user,
         String Token,
         ref SolreraMessage errorMessage)
        {
            #region Declaration

            string HeaderSequence = "";
            string tableNameMR = "PHRPA0042";

            #endregion Declaration

            try
            {

                #region get header data

                SolreraDataTable DataTableMR = new SolreraDataTable(db, tableNameMR);

                List<TableStructure> FieldStructureMR = DataTableMR.FieldStructure = db.GetTableStructure(tableNameMR).ToList();
                List<TableKey> KeyStructureMR = db.GetTableKey(tableNameMR).ToList();

                #endregion get header data

                Dictionary<string, object> _data = data.FirstOrDefault();

                if (errorMessage.text == "" || errorMessage.text == null)
                {

                    #region Declaration

                    List<WhereClause> whereClauses = new List<WhereClause>();

                    string vEmployeeID = _data["EmployeeID"].ToString();
                    string vTreatmentType = _data["TreatmentType"].ToString();
                    string vCostBySelf = _data["CoverageByCompany"].ToString();
                    string vClaimStatus = _data["ClaimStatus"].ToString();


                    if (string.IsNullOrWhiteSpace(vCostBySelf))
                        vCostBySelf = "0";

                    decimal decCostBySelf = decimal.Parse(vCostBySelf);

                    #endregion Declaration

                    whereClauses.Clear();
                    whereClauses.Add(new WhereClause
                    {
                        FieldName = "TreatmentType",
                        Operator = WhereClauseOperator.Equal,
                        TargetValue = vTreatmentType
                    });

                    IEnumerable<Dictionary<string, object>> paramPlafond = db.GetData("PHRBNMEDTREATTYP", whereClauses);

                    // The company-paid amount is posted to payroll only when the treatment type
                    // has a rule and the claim amount is positive.
                    if (paramPlafond.Count() > 0 && decCostBySelf > 0)
                    {

                        string vWageTypeCoverage = paramPlafond.FirstOrDefault()["WageTypeCoverage"].ToString();

                        if (vWageTypeCoverage != "")
                        {

                            // Only statuses "03" and "04" post the company-paid amount to payroll
                            // under the rule's WageTypeCoverage, dated on PaidDate.
                            if (vClaimStatus == "03" || vClaimStatus == "04")
                            {


                                #region Saving ECM

                                string tableName = "PHRPA0005";

                                SolreraDataTable DataTable1 = new SolreraDataTable(db, tableName);
                                List<TableStructure> FieldStructure1 = DataTable1.FieldStructure = db.GetTableStructure(tableName).ToList();
                                List<TableKey> KeyStructure1 = db.GetTableKey(tableName).ToList();

                                List<Dictionary<string, object>> _data1 = new List<Dictionary<string, object>>();
                                Dictionary<string, object> temp1 = new Dictionary<string, object>();

                                string vStartDate = _data["PaidDate"].ToString();

                                temp1.Add("StartDate", vStartDate);
                                temp1.Add("EndDate", vStartDate);
                                temp1.Add("EmployeeID", vEmployeeID);
                                temp1.Add("WageType", vWageTypeCoverage);
                                temp1.Add("Sequence", "1");
                                temp1.Add("Number", 1);
                                temp1.Add("Flag", "D");
                                temp1.Add("Amount", decCostBySelf);
                                temp1.Add("Currency", "IDR");
                                temp1.Add("CreateBy", user.UserName);
                                temp1.Add("CreateDate", DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now));
                                temp1.Add("ChangeBy", user.UserName);
                                temp1.Add("ChangeDate", DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now));

                                // Status "04" switches the header save below to ActionSave.Update.
                                // This also changes how the header sequence is resolved.
                                if (vClaimStatus == "04")
                                {
                                    action = ActionSave.Update;
                                }

                                _data1.Add(temp1);



                                #region checkData

                                whereClauses.Clear();

                                whereClauses.Add(new WhereClause
                                {
                                    FieldName = "EmployeeID",
                                    Operator = WhereClauseOperator.Equal,
                                    TargetValue = vEmployeeID
                                });

                                whereClauses.Add(new WhereClause
                                {
                                    FieldName = "WageType",
                                    Operator = WhereClauseOperator.Equal,
                                    TargetValue = vWageTypeCoverage
                                });

                                whereClauses.Add(new WhereClause
                                {
                                    FieldName = "StartDate",
                                    Operator = WhereClauseOperator.Equal,
                                    TargetValue = vStartDate
                                });

                                whereClauses.Add(new WhereClause
                                {
                                    FieldName = "EndDate",
                                    Operator = WhereClauseOperator.Equal,
                                    TargetValue = vStartDate
                                });

                                IEnumerable<Dictionary<string, object>> findData1 = db.GetData(tableName, whereClauses);

                                // An existing entry of this employee for the same wage type and the
                                // same single-day period is edited rather than added. This way a
                                // repeated save does not post the amount twice.
                                ActionSave act = ActionSave.Add;
                                if (findData1.Count() > 0)
                                {
                                    act = ActionSave.Edit;
                                }


                                #endregion checkData

                                Data.Element.InsertData.SetDataEntityTimeConstraint(db,
                                DataTable1,
                                tableName,
                                "StartDate",
                                "EndDate",
                                KeyStructure1,
                                FieldStructure1,
                                _data1,
                                act,
                                user,
                                Token,
                                false,
                                false,
                                ref errorMessage);

                                #endregion Saving ECM


                            }


                        }

                    }


                    // The header is written only if posting to payroll left no error message.
                    if (errorMessage.text == "" || errorMessage.text == null)
                    {
                        #region Create Header Sequence

                        if (action == ActionSave.Add)
                        {


                            // A new header gets one more than the employee's highest
                            // HeaderSequence, starting at 1 when none exists. Two concurrent saves
                            // for one employee can obtain the same number.
                            string tempMaxSequence = GetMaxHeaderSequence(db, tableNameMR, _data["EmployeeID"].ToString());
                            HeaderSequence = (int.Parse(tempMaxSequence) + 1).ToString();

                            foreach (var mod in data)
                            {
                                if (mod.ContainsKey("HeaderSequence"))
                                    mod["HeaderSequence"] = HeaderSequence;
                            }


                        }
                        else
                        {

                            // On edit, the sequence comes from the incoming header. The last row
                            // carrying the key wins.
                            foreach (var mod in data)
                            {
                                if (mod.ContainsKey("HeaderSequence"))
                                    HeaderSequence = mod["HeaderSequence"].ToString();

                            }

                        }

                        #endregion Create Header Sequence


                        #region Plafond Validation

                            Data.Element.InsertData.SetDataEntityTimeConstraint(db,
                            DataTableMR,
                            tableNameMR,
                            "StartDate",
                            "EndDate",
                            KeyStructureMR,
                            FieldStructureMR,
                            data,
                            action,
                            user,
                            Token,
                            false,
                            false,
                            ref errorMessage);

                        #endregion Plafond Validation
                    }

                }




            }
            catch (Exception ex)
            {

                errorMessage.type = Core.Application.Message.MessageType.Error;
                errorMessage.text = ex.Message;

                // The error is both recorded in errorMessage and rethrown, so SaveClaim's catch
                // rolls back and overwrites the message with a stage prefix.
                throw new Exception(ex.InnerException == null ? ex.Message : ex.InnerException.InnerException == null ? ex.InnerException.Message : ex.InnerException.InnerException.Message);
            }

            return HeaderSequence;

        }

        #endregion SaveHeaderClaim

        #region SaveDetailClaim

        /// <summary>
        /// This saves the claim lines for one header and keeps the employee's allowance in step
        /// with each deleted, changed or added line. It then refunds the header amount if the
        /// status is in the reject list. It runs inside the caller's transaction and commits
        /// nothing itself.
        /// </summary>
        public void SaveDetailClaim(IDatabase db,
            String HeaderSeq,
            Dictionary<string, object> headerEntity,
            IEnumerable<Dictionary<string, object>> detail,
            UserData user,
            ref SolreraMessage errorMessage)
        {

            #region Declaration

            string tableName = "PHRPA0043";

            List<Dictionary<string, object>> delDetail = new List<Dictionary<string, object>>();
            List<Dictionary<string, object>> addDetail = new List<Dictionary<string, object>>();

            string vEmployeeID = headerEntity["EmployeeID"].ToString();
            string vInvoiceDate = headerEntity["InvoiceDate"].ToString();
            string vTreatmentType = headerEntity["TreatmentType"].ToString();
            string vClaimStatus = headerEntity["ClaimStatus"].ToString();
            string vMedicalFamily = headerEntity["MedicalFamily"].ToString();
            string vSolreraScheduleDate = headerEntity["StartDate"].ToString();

            List<WhereClause> whereClauses = new List<WhereClause>();

            #endregion Declaration

            #region data1

            whereClauses.Add(new WhereClause
            {
                FieldName = "EmployeeID",
                Operator = WhereClauseOperator.Equal,
                TargetValue = vEmployeeID
            });

            whereClauses.Add(new WhereClause
            {
                FieldName = "HeaderSequence",
                Operator = WhereClauseOperator.Equal,
                TargetValue = HeaderSeq.ToString()
            });

            Dictionary<string, object> data2 = db.GetData("PHRPA0042", whereClauses).FirstOrDefault();

            #endregion data1

            #region data2

            whereClauses.Clear();

            whereClauses.Clear();
            whereClauses.Add(new WhereClause
            {
                FieldName = "EmployeeID",
                Operator = WhereClauseOperator.Equal,
                TargetValue = vEmployeeID
            });
            whereClauses.Add(new WhereClause
            {
                FieldName = "StartDate",
                Operator = WhereClauseOperator.LessThanEqual,
                TargetValue = vSolreraScheduleDate
            });
            whereClauses.Add(new WhereClause
            {
                FieldName = "EndDate",
                Operator = WhereClauseOperator.GreaterThanEqual,
                TargetValue = vSolreraScheduleDate
            });

            IEnumerable<Dictionary<string, object>> data3 = db.GetData("PHRPA0003", whereClauses);

            #endregion data2

            // Without a payroll assignment on the schedule date, no lines are saved and no error
            // is reported. SaveClaim then commits only the header.
            if (data3.Count() == 0)
            {
                return;

            }
            else
            {
                #region Define param

                Dictionary<string, object> t = data3.FirstOrDefault();

                string vPayrollType = t["PayrollType"].ToString();
                string vPayrollArea = t["PayrollArea"].ToString();
                string vPayrollClass = t["PayrollClass"].ToString();
                string vPayrollGrade = t["PayrollGrade"].ToString();

                #endregion Define param

                #region detail

                whereClauses.Clear();
                IEnumerable<Dictionary<string, object>> data0 = new List<Dictionary<string, object>>();

                whereClauses.Add(new WhereClause
                {
                    FieldName = "TreatmentType",
                    Operator = WhereClauseOperator.Equal,
                    TargetValue = vTreatmentType
                });
                whereClauses.Add(new WhereClause
                {
                    FieldName = "MedicalFamily",
                    Operator = WhereClauseOperator.Equal,
                    TargetValue = vMedicalFamily
                });
                whereClauses.Add(new WhereClause
                {
                    FieldName = "StartDate",
                    Operator = WhereClauseOperator.LessThanEqual,
                    TargetValue = vSolreraScheduleDate
                });
                whereClauses.Add(new WhereClause
                {
                    FieldName = "EndDate",
                    Operator = WhereClauseOperator.GreaterThanEqual,
                    TargetValue = vSolreraScheduleDate
                });

                data0 = db.GetData("PHRBNMEDTREATCOVER", whereClauses);

                // "*" in any payroll column of a coverage rule matches every employee value. A
                // rule must pass all four columns to apply.
                data0 = data0.Where(a => a["PayType"].ToString() == vPayrollType || a["PayType"].ToString() == "*")
                            .Where(a => a["PayArea"].ToString() == vPayrollArea || a["PayArea"].ToString() == "*")
                            .Where(a => a["PayClass"].ToString() == vPayrollClass || a["PayClass"].ToString() == "*")
                            .Where(a => a["PayGrade"].ToString() == vPayrollGrade || a["PayGrade"].ToString() == "*");

                #endregion detail


                if (detail.Count() > 0)
                {

                    #region existingData

                    whereClauses.Clear();
                    IEnumerable<Dictionary<string, object>> existingData = new List<Dictionary<string, object>>();

                    whereClauses.Add(new WhereClause
                    {
                        FieldName = "EmployeeID",
                        Operator = WhereClauseOperator.Equal,
                        TargetValue = vEmployeeID
                    });

                    whereClauses.Add(new WhereClause
                    {
                        FieldName = "HeaderSequence",
                        Operator = WhereClauseOperator.Equal,
                        TargetValue = HeaderSeq.ToString()
                    });

                    existingData = db.GetData(tableName, whereClauses);

                    #endregion existingData


                    #region sync data

                    SolreraDataTable DataTable = new SolreraDataTable(db, tableName);
                    DataTable.FieldStructure = db.GetTableStructure(tableName).ToList();


                    foreach (var item in detail)
                    {
                        int chckDt = (from r in existingData
                                      where r["Sequence"].ToString() == item["Sequence"].ToString()
                                      select r).Count();
                        if (chckDt == 0)
                        {
                            addDetail.Add(item);
                        }
                    }

                    // Stored lines missing from the request are treated as removed: there are some
                    // when more lines are stored than sent lines match them. A swap of one line
                    // for another removes the old one, and the allowance is refunded below.
                    if (existingData.Count() > detail.Count() - addDetail.Count())
                    {
                        foreach (var i in existingData)
                        {
                            int chkDt = (from r in detail
                                         where r["Sequence"].ToString() == i["Sequence"].ToString()
                                         select r).Count();
                            if (chkDt == 0)
                            {
                                delDetail.Add(i);
                            }
                        }
                    }

                    #endregion sync data

                    #region delete

                    // Each operation clears all three pending row lists first. This keeps a
                    // SaveNonCommit from also replaying rows queued for a different operation.
                    if (delDetail.Count() > 0)
                    {

                        if (DataTable.DeleteDataRows != null)
                            DataTable.DeleteDataRows.Clear();
                        if (DataTable.UpdateDataRows != null)
                            DataTable.UpdateDataRows.Clear();
                        if (DataTable.NewDataRows != null)
                            DataTable.NewDataRows.Clear();

                        DataTable.DeleteDataRows = delDetail.ToList();
                        DataTable.SaveNonCommit();

                        #region Reset Plafond

                        foreach (var dtl in delDetail)
                        {
                            // The refund uses the line's stored CoverageByCompany run again
                            // through the coverage rule, not the amount that was originally
                            // deducted. Both paths must use the same formula or the balance
                            // drifts.
                            decimal vCostBySelf = dtl.Where(a => a.Key == "CoverageByCompany").Count() > 0 ? decimal.Parse(dtl["CoverageByCompany"].ToString()) : 0;

                            IEnumerable<Dictionary<string, object>> paramPlafond =
                                data0.Where(a => a["CostType"].ToString() == dtl["CostType"].ToString());

                            if (paramPlafond.Count() > 0)
                            {

                                // The allowance row is fetched again for each line rather than
                                // once. Each update is saved before the next fetch, so within the
                                // transaction the next line sees the refreshed remaining value.
                                Dictionary<string, object> masterPlafondData = GetPlafondMedical(db,
                                    vEmployeeID,
                                    vInvoiceDate,
                                    vTreatmentType,
                                    vMedicalFamily).FirstOrDefault();

                                if (masterPlafondData != null)
                                {

                                    decimal TransactionLimit = decimal.Parse(paramPlafond.FirstOrDefault()["TransactionLimit"].ToString());
                                    decimal CovCompanyInLimit = decimal.Parse(paramPlafond.FirstOrDefault()["CovCompanyInLimit"].ToString());
                                    decimal CovCompanyOverLimit = decimal.Parse(paramPlafond.FirstOrDefault()["CovCompanyOverLimit"].ToString());


                                    // A TransactionLimit of 0 means no limit, so the in-limit
                                    // percentage always applies. Example: 200 at 90% refunds 180.
                                    // At or above a limit of 1000 with 60%, the refund is a flat
                                    // 600.
                                    if (vCostBySelf < TransactionLimit || TransactionLimit == 0)
                                    {
                                        vCostBySelf = vCostBySelf * (CovCompanyInLimit / 100);
                                    }
                                    else
                                    {
                                        vCostBySelf = TransactionLimit * (CovCompanyOverLimit / 100);
                                    }

                                    string tempRemainPlafond = masterPlafondData["PlafondRemain"].ToString();

                                    if (string.IsNullOrWhiteSpace(tempRemainPlafond))
                                        tempRemainPlafond = "0";


                                    // Deleting a line gives its company share back to the
                                    // remaining allowance. PlafondUsed is recomputed as Plafond
                                    // minus remaining, so the two always sum to Plafond.
                                    tempRemainPlafond =
                                        (decimal.Parse(tempRemainPlafond) + vCostBySelf)
                                        .ToString();

                                    if (masterPlafondData.ContainsKey("PlafondRemain"))
                                    {

                                        List<Dictionary<string, object>> updatePlf = new List<Dictionary<string, object>>();
                                        string vPlafond = masterPlafondData["Plafond"].ToString();

                                        masterPlafondData["PlafondRemain"] = tempRemainPlafond;
                                        masterPlafondData["PlafondUsed"] = (decimal.Parse(vPlafond) - decimal.Parse(tempRemainPlafond)).ToString();

                                        updatePlf.Add(masterPlafondData);

                                        SolreraDataTable dt1 = new SolreraDataTable(db, "PHRPA0041");
                                        dt1.FieldStructure = db.GetTableStructure("PHRPA0041").ToList();

                                        if (dt1.DeleteDataRows != null)
                                            dt1.DeleteDataRows.Clear();
                                        if (dt1.UpdateDataRows != null)
                                            dt1.UpdateDataRows.Clear();
                                        if (dt1.NewDataRows != null)
                                            dt1.NewDataRows.Clear();
                                        dt1.UpdateDataRows = updatePlf.ToList();
                                        dt1.SaveNonCommit();

                                    }
                                }
                            }
                        }

                        #endregion Reset Plafond

                    }

                    #endregion delete


                    #region update

                    // Every incoming line passes this filter, including new ones with a blank
                    // HeaderSequence. New lines are therefore also run through the update
                    // adjustment below, and existingRow lookup then finds nothing.
                    var updateData = detail.Where(x => x["HeaderSequence"].ToString() != "" || !string.IsNullOrWhiteSpace(x["HeaderSequence"].ToString()));

                    if (updateData.Count() > 0)
                    {

                        if (DataTable.DeleteDataRows != null)
                            DataTable.DeleteDataRows.Clear();
                        if (DataTable.UpdateDataRows != null)
                            DataTable.UpdateDataRows.Clear();
                        if (DataTable.NewDataRows != null)
                            DataTable.NewDataRows.Clear();

                        foreach (var row in updateData)
                        {
                            if (row.ContainsKey("ChangeBy"))
                            {
                                row["ChangeBy"] = user.UserName;
                            }
                            if (row.ContainsKey("ChangeDate"))
                            {
                                row["ChangeDate"] = DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now);
                            }

                            #region check existing

                            decimal vCostBeforeDel = 0;

                            decimal vCostBySelf = row.Where(a => a.Key == "CoverageByCompany").Count() > 0 ? decimal.Parse(row["CoverageByCompany"].ToString()) : 0;

                            IEnumerable<Dictionary<string, object>> paramPlafond = data0.Where(a => a["CostType"].ToString() == row["CostType"].ToString());

                            if (paramPlafond.Count() > 0)
                            {
                                decimal TransactionLimit = decimal.Parse(paramPlafond.FirstOrDefault()["TransactionLimit"].ToString());
                                decimal CovCompanyInLimit = decimal.Parse(paramPlafond.FirstOrDefault()["CovCompanyInLimit"].ToString());
                                decimal CovCompanyOverLimit = decimal.Parse(paramPlafond.FirstOrDefault()["CovCompanyOverLimit"].ToString());


                                if (vCostBySelf < TransactionLimit || TransactionLimit == 0)
                                {
                                    vCostBySelf = vCostBySelf * (CovCompanyInLimit / 100);
                                }
                                else
                                {
                                    vCostBySelf = TransactionLimit * (CovCompanyOverLimit / 100);
                                }

                                // First() throws when the line's Sequence is not stored yet. This
                                // is the case for new lines with a matching coverage rule. The
                                // exception reaches SaveClaim, which rolls back.
                                Dictionary<string, object> existingRow = existingData.Where(a => a["Sequence"].ToString() == row["Sequence"].ToString()).First();
                                vCostBeforeDel = decimal.Parse(existingRow["CoverageByCompany"].ToString());
                                // The stored CoverageByCompany goes through the same coverage rule,
                                // and the difference of the two company shares is returned to the
                                // balance. Example: stored share 500 and new share 400 gives 100
                                // back; a line saved again unchanged gives 0.
                                vCostBeforeDel = vCostBeforeDel < TransactionLimit || TransactionLimit == 0
                                    ? vCostBeforeDel * (CovCompanyInLimit / 100)
                                    : TransactionLimit * (CovCompanyOverLimit / 100);
                                decimal resetCostBySelf = vCostBeforeDel - vCostBySelf;

                                Dictionary<string, object> masterPlafondData = GetPlafondMedical(db,
                                    vEmployeeID,
                                    vInvoiceDate,
                                    vTreatmentType,
                                    vMedicalFamily).FirstOrDefault();


                                if (masterPlafondData != null)
                                {
                                    string tempRemainPlafond = masterPlafondData["PlafondRemain"].ToString();

                                    if (string.IsNullOrWhiteSpace(tempRemainPlafond))
                                        tempRemainPlafond = "0";


                                    tempRemainPlafond =
                                        (decimal.Parse(tempRemainPlafond) + resetCostBySelf)
                                        .ToString();

                                    if (masterPlafondData.ContainsKey("PlafondRemain"))
                                    {

                                        List<Dictionary<string, object>> uptPlf = new List<Dictionary<string, object>>();
                                        string vPlafond = masterPlafondData["Plafond"].ToString();

                                        masterPlafondData["PlafondRemain"] = tempRemainPlafond;
                                        masterPlafondData["PlafondUsed"] = (decimal.Parse(vPlafond) - decimal.Parse(tempRemainPlafond)).ToString();

                                        uptPlf.Add(masterPlafondData);

                                        SolreraDataTable updt = new SolreraDataTable(db, "PHRPA0041");
                                        updt.FieldStructure = db.GetTableStructure("PHRPA0041").ToList();

                                        if (updt.DeleteDataRows != null)
                                            updt.DeleteDataRows.Clear();
                                        if (updt.UpdateDataRows != null)
                                            updt.UpdateDataRows.Clear();
                                        if (updt.NewDataRows != null)
                                            updt.NewDataRows.Clear();
                                        updt.UpdateDataRows = uptPlf.ToList();
                                        updt.SaveNonCommit();

                                    }

                                }

                            }

                            #endregion check existing

                        }

                        DataTable.UpdateDataRows = updateData.ToList();
                        DataTable.SaveNonCommit();

                    }

                    #endregion update


                    #region insert

                    if (addDetail.Count() > 0)
                    {

                        if (DataTable.DeleteDataRows != null)
                            DataTable.DeleteDataRows.Clear();
                        if (DataTable.UpdateDataRows != null)
                            DataTable.UpdateDataRows.Clear();
                        if (DataTable.NewDataRows != null)
                            DataTable.NewDataRows.Clear();

                        foreach (var row1 in addDetail)
                        {

                            #region addData

                            if (row1.ContainsKey("EmployeeID"))
                            {
                                row1["EmployeeID"] = headerEntity["EmployeeID"].ToString();
                            }

                            if (row1.ContainsKey("HeaderSequence"))
                            {
                                row1["HeaderSequence"] = HeaderSeq;
                            }

                            if (row1.ContainsKey("CreateBy"))
                            {
                                row1["CreateBy"] = user.UserName;
                            }

                            if (row1.ContainsKey("CreateDate"))
                            {
                                row1["CreateDate"] = DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now);
                            }

                            if (row1.ContainsKey("ChangeBy"))
                            {
                                row1["ChangeBy"] = user.UserName;
                            }

                            if (row1.ContainsKey("ChangeDate"))
                            {
                                row1["ChangeDate"] = DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now);
                            }

                            #endregion addData

                            //plafond calculation

                            #region existing data

                            decimal vCostBySelf = 0;

                            // New lines deduct their calculated company share from the remaining
                            // allowance. This can drive it below zero, because no floor is applied
                            // here.
                            vCostBySelf = row1.Where(a => a.Key == "CoverageByCompany").Count() > 0 ? decimal.Parse(row1["CoverageByCompany"].ToString()) : 0;


                            IEnumerable<Dictionary<string, object>> paramPlafond =
                                data0.Where(a => a["CostType"].ToString() == row1["CostType"].ToString());

                            if (paramPlafond.Count() > 0)
                            {

                                Dictionary<string, object> masterPlafondData = GetPlafondMedical(db,
                                    vEmployeeID,
                                    vInvoiceDate,
                                    vTreatmentType,
                                    vMedicalFamily).FirstOrDefault();


                                if (masterPlafondData != null)
                                {

                                    decimal TransactionLimit = decimal.Parse(paramPlafond.FirstOrDefault()["TransactionLimit"].ToString());
                                    decimal CovCompanyInLimit = decimal.Parse(paramPlafond.FirstOrDefault()["CovCompanyInLimit"].ToString());
                                    decimal CovCompanyOverLimit = decimal.Parse(paramPlafond.FirstOrDefault()["CovCompanyOverLimit"].ToString());


                                    if (vCostBySelf < TransactionLimit || TransactionLimit == 0)
                                    {
                                        vCostBySelf = vCostBySelf * (CovCompanyInLimit / 100);
                                    }
                                    else
                                    {
                                        vCostBySelf = TransactionLimit * (CovCompanyOverLimit / 100);
                                    }

                                    string tempRemainPlafond = masterPlafondData["PlafondRemain"].ToString();

                                    if (string.IsNullOrWhiteSpace(tempRemainPlafond))
                                        tempRemainPlafond = "0";

                                    tempRemainPlafond =
                                        (decimal.Parse(tempRemainPlafond) - vCostBySelf)
                                        .ToString();

                                    if (masterPlafondData.ContainsKey("PlafondRemain"))
                                    {

                                        List<Dictionary<string, object>> updatePlf = new List<Dictionary<string, object>>();
                                        string vPlafond = masterPlafondData["Plafond"].ToString();

                                        masterPlafondData["PlafondRemain"] = tempRemainPlafond;
                                        masterPlafondData["PlafondUsed"] = (decimal.Parse(vPlafond) - decimal.Parse(tempRemainPlafond)).ToString();

                                        updatePlf.Add(masterPlafondData);

                                        SolreraDataTable upd2 = new SolreraDataTable(db, "PHRPA0041");
                                        upd2.FieldStructure = db.GetTableStructure("PHRPA0041").ToList();

                                        if (upd2.DeleteDataRows != null)
                                            upd2.DeleteDataRows.Clear();
                                        if (upd2.UpdateDataRows != null)
                                            upd2.UpdateDataRows.Clear();
                                        if (upd2.NewDataRows != null)
                                            upd2.NewDataRows.Clear();
                                        upd2.UpdateDataRows = updatePlf.ToList();
                                        upd2.SaveNonCommit();

                                    }



                                }


                            }


                            #endregion existing data



                        }

                        DataTable.NewDataRows = addDetail.ToList();
                        DataTable.SaveNonCommit();

                    }

                    #endregion insert

                    #region Rejected claim

                    whereClauses.Clear();
                    whereClauses.Add(new WhereClause
                    {
                        FieldName = "Parameter",
                        Operator = WhereClauseOperator.Equal,
                        TargetValue = "PHRBNMED_CLAIM_REJECT"
                    });
                    IEnumerable<Dictionary<string, object>> genParam = db.GetData("PCMEPGENPARAM", whereClauses);

                    // After the lines are saved, a claim whose status appears in the
                    // comma-separated reject list has the header's CoverageByCompany returned to
                    // the allowance. A list of "03,05" matches status "05" exactly, and spaces
                    // around the commas would prevent a match.
                    if (genParam.Count() > 0)
                    {
                        string value1 = genParam.FirstOrDefault()["Value1"].ToString();
                        string[] rejectStatus = value1.Split(new char[] { ',' }).ToArray();
                        IEnumerable<string> matchStatus = rejectStatus.Where(a => a == vClaimStatus);

                        if (matchStatus.Count() > 0)
                        {
                            Dictionary<string, object> plafondData = GetPlafondMedical(db,
                                vEmployeeID,
                                vInvoiceDate,
                                vTreatmentType,
                                vMedicalFamily).FirstOrDefault();

                            // data2 is the header as read before this call's header save became
                            // visible to the query, depending on the data layer. When no header is
                            // found, nothing is refunded.
                            if (plafondData != null && data2 != null)
                            {
                                List<Dictionary<string, object>> updatePlf = new List<Dictionary<string, object>>();
                                string vPlafondRemain = plafondData["PlafondRemain"].ToString();
                                string vPlafondUsed = plafondData["PlafondUsed"].ToString();
                                string vCoverage = data2["CoverageByCompany"].ToString();

                                // Remaining goes up by the header coverage, and used goes down by
                                // the same amount. Example: remaining 2,000, used 3,000 and
                                // coverage 500 become 2,500 and 2,500.
                                plafondData["PlafondRemain"] = (decimal.Parse(vCoverage) + decimal.Parse(vPlafondRemain)).ToString();
                                plafondData["PlafondUsed"] = (decimal.Parse(vPlafondUsed) - decimal.Parse(vCoverage)).ToString();

                                updatePlf.Add(plafondData);

                                SolreraDataTable dtReject = new SolreraDataTable(db, "PHRPA0041");
                                dtReject.FieldStructure = db.GetTableStructure("PHRPA0041").ToList();

                                if (dtReject.DeleteDataRows != null)
                                    dtReject.DeleteDataRows.Clear();
                                if (dtReject.UpdateDataRows != null)
                                    dtReject.UpdateDataRows.Clear();
                                if (dtReject.NewDataRows != null)
                                    dtReject.NewDataRows.Clear();
                                dtReject.UpdateDataRows = updatePlf.ToList();
                                dtReject.SaveNonCommit();
                            }
                        }
                    }

                    #endregion Rejected claim
                }


            }


        }

        #endregion SaveDetailClaim

        #endregion SaveClaim


        #region SavePlafondMasterData

        /// <summary>
        /// Saving Plafond masterdata procces
        /// </summary>
        /// <param name="db">database object</param>
        /// <param name="Header">Header data</param>
        /// <param name="Detail">Detail data</param>
        /// <param name="action">Action save</param>
        /// <param name="forceAction">Force action</param>
        /// <param name="simulate">Simulation</param>
        /// <param name="Token">login user</param>
        /// <param name="errorMessage">Error Message</param>
        public void SavePlafondMasterData(IDatabase db,
                IEnumerable<Dictionary<string, object>> Header,
                IEnumerable<Dictionary<string, object>> Detail,
                ActionSave action,
                bool forceAction,
                bool simulate,
                string Token,
                ref SolreraMessage errorMessage)
        {

            #region Declaration
            (db as DatabaseBase).EnableTransaction = true;
            #endregion Declaration

            try
            {
                (db as DatabaseBase).Database.BeginTransaction();

                UserData user = UserData.GetByToken(Token);
                Dictionary<string, object> _data = Header.FirstOrDefault();

                // The header is saved first because its sequence, new on add, keys the detail
                // rows.
                string HeaderSeq = SavePlafond(db,
                        Header,
                        action,
                        user,
                        Token,
                        ref errorMessage);

                CRUDDetail(db, _data["EmployeeID"].ToString(), HeaderSeq, "PHRPA0041", Detail, user, ref errorMessage);


                // simulate runs every write and then rolls back, so a caller can see errors
                // without keeping changes.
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

                errorMessage.type = Core.Application.Message.MessageType.Error;
                errorMessage.text = ex.Message;

                (db as DatabaseBase).Database.RollBackTransaction();
            }
            finally
            {
                (db as DatabaseBase).Database.CloseTransaction();

            }




        } //SavePlafondMasterData(IDatabase db, IEnumerable<Dictionary<string, object>> Header, IEnumerable<Dictionary<string, object>> Detail, ActionSave action, bool forceAction, bool simulate, string Token, ref SolreraMessage errorMessage) {

        #endregion SavePlafondMasterData

        #region DeletePlafondMasterData

        /// <summary>
        /// Deleting Plafond masterdata procces
        /// </summary>
        /// <param name="db">Database object</param>
        /// <param name="Header">Header Data</param>
        /// <param name="forceAction">Force action</param>
        /// <param name="simulate">Simulation</param>
        /// <param name="Token">Login user</param>
        /// <param name="errorMessage">Error Message</param>
        public void DeletePlafondMasterData(IDatabase db,
            IEnumerable<Dictionary<string, object>> Header,
            bool forceAction,
            bool simulate,
            string Token,
            ref SolreraMessage errorMessage)
        {


            #region Declaration

            (db as DatabaseBase).EnableTransaction = true;

            #endregion Declaration

            try
            {

                (db as DatabaseBase).Database.BeginTransaction();
                UserData user = UserData.GetByToken(Token);


                Dictionary<string, object> _data = Header.FirstOrDefault();

                DeletePlafond(db, _data["EmployeeID"].ToString(), _data["HeaderSequence"].ToString());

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

                errorMessage.type = MessageType.Error;
                errorMessage.text = ex.Message;

                (db as DatabaseBase).Database.RollBackTransaction();
            }
            finally
            {
                (db as DatabaseBase).Database.CloseTransaction();

            }



        } //DeletePlafondMasterData(IDatabase db, IEnumerable<Dictionary<string, object>> Header, bool forceAction, bool simulate, string Token, ref SolreraMessage errorMessage) {

        #endregion DeletePlafondMasterData

        #region Save Claim Plafond Master

        /// <summary>
        /// This saves the allowance master header and returns its HeaderSequence for the detail
        /// save.
        /// </summary>
        public string SavePlafond(IDatabase db,
           IEnumerable<Dictionary<string, object>> data,
           ActionSave action,
           UserData user,
           String Token,
           ref SolreraMessage errorMessage)
        {
            #region Declaration

            string HeaderSequence = "";
            string tableName = "PHRPA0040";

            #endregion Declaration

            try
            {
                #region get header data

                SolreraDataTable DataTable = new SolreraDataTable(db, tableName);

                List<TableStructure> FieldStructure = DataTable.FieldStructure = db.GetTableStructure(tableName).ToList();
                List<TableKey> KeyStructure = db.GetTableKey(tableName).ToList();

                #endregion get header data

                Dictionary<string, object> _data = data.FirstOrDefault();

                // On add, every incoming header row is stamped with max+1 for this employee. The
                // parse needs the stored maximum to be numeric.
                if (action == ActionSave.Add)
                {
                    string tempMaxSequence = GetMaxHeaderSequence(db, tableName, _data["EmployeeID"].ToString());
                    HeaderSequence = (int.Parse(tempMaxSequence) + 1).ToString();

                    foreach (var mod in data)
                    {
                        if (mod.ContainsKey("HeaderSequence"))
                            mod["HeaderSequence"] = HeaderSequence;
                    }


                }
                else
                {
                    foreach (var mod in data)
                    {
                        if (mod.ContainsKey("HeaderSequence"))
                            HeaderSequence = mod["HeaderSequence"].ToString();

                    }
                }


                Data.Element.InsertData.SetDataEntityTimeConstraint(db,
                        DataTable,
                        tableName,
                        "StartDate",
                        "EndDate",
                        KeyStructure,
                        FieldStructure,
                        data,
                        action,
                        user,
                        Token,
                        false,
                        false,
                        ref errorMessage);

            }
            catch (Exception ex)
            {

                errorMessage.type = Core.Application.Message.MessageType.Error;
                errorMessage.text = ex.Message;
                throw new Exception(ex.InnerException == null ? ex.Message : ex.InnerException.InnerException == null ? ex.InnerException.Message : ex.InnerException.InnerException.Message);
            }

            return HeaderSequence;

        }

        #endregion Save Claim Plafond Master

        #region Delete Detail Claim Plafond Master

        /// <summary>
        /// This synchronises the detail rows of one header against the stored rows in tableName,
        /// matched on Sequence. It deletes stored rows not sent, updates all sent rows and inserts
        /// rows whose Sequence is new. An empty detail set changes nothing.
        /// </summary>
        public void CRUDDetail(IDatabase db,
            string EmployeeID,
            String HeaderSeq,
            string tableName,
            IEnumerable<Dictionary<string, object>> detail,
            UserData user,
            ref SolreraMessage errorMessage)
        {


            List<Dictionary<string, object>> addDetail = new List<Dictionary<string, object>>();
            List<Dictionary<string, object>> delDetail = new List<Dictionary<string, object>>();

            try
            {
                if (detail.Count() > 0)
                {
                    List<WhereClause> whereClauses = new List<WhereClause>();
                    whereClauses.Add(new WhereClause
                    {
                        FieldName = "EmployeeID",
                        Operator = WhereClauseOperator.Equal,
                        TargetValue = EmployeeID.ToString()
                    });
                    whereClauses.Add(new WhereClause
                    {
                        FieldName = "HeaderSequence",
                        Operator = WhereClauseOperator.Equal,
                        TargetValue = HeaderSeq.ToString()
                    });

                    IEnumerable<Dictionary<string, object>> data = db.GetData(tableName, whereClauses);

                    SolreraDataTable DataTable = new SolreraDataTable(db, tableName);
                    DataTable.FieldStructure = db.GetTableStructure(tableName).ToList();

                    //Check Insert for new One
                    int seqnya = detail.Count();
                    foreach (var dtl in detail)
                    {
                        if (string.IsNullOrEmpty(Convert.ToString(dtl["Sequence"])))
                        {
                            // Blank sequences are numbered upward from the number of incoming
                            // rows, counting every row, not just the blank ones. Example: with 3
                            // rows where only the third is blank, it becomes 5. Two calls can
                            // therefore produce clashing numbers if existing rows already use
                            // those values.
                            dtl["Sequence"] = seqnya;
                        }

                        seqnya++;
                    }

                    foreach (var dtl in detail)
                    {


                        string tsequence = dtl["Sequence"].ToString();

                        int chckDt = (from t in data
                                      where t["Sequence"].ToString() == tsequence
                                      select t)
                                        .Count();

                        if (chckDt == 0)
                        {
                            addDetail.Add(dtl);
                        }
                    }

                    //Check delete data
                    if (data.Count() > detail.Count() - addDetail.Count())
                    {
                        foreach (var i in data)
                        {
                            string isequence = i["Sequence"].ToString();
                            int chckDt = (from t in detail
                                          where t["Sequence"].ToString() == isequence
                                          select t).Count();

                            if (chckDt == 0)
                            {
                                delDetail.Add(i);
                            }
                        }
                    }

                    //Delete
                    if (delDetail.Count() > 0)
                    {
                        if (DataTable.DeleteDataRows != null)
                            DataTable.DeleteDataRows.Clear();
                        if (DataTable.UpdateDataRows != null)
                            DataTable.UpdateDataRows.Clear();
                        if (DataTable.NewDataRows != null)
                            DataTable.NewDataRows.Clear();
                        DataTable.DeleteDataRows = delDetail.ToList();
                        DataTable.SaveNonCommit();

                    }


                    //Update
                    var updateData = detail.Where(x => x["HeaderSequence"].ToString() != "" || !string.IsNullOrWhiteSpace(x["HeaderSequence"].ToString()));
                    if (updateData.Count() > 0)
                    {
                        if (DataTable.DeleteDataRows != null)
                            DataTable.DeleteDataRows.Clear();
                        if (DataTable.UpdateDataRows != null)
                            DataTable.UpdateDataRows.Clear();
                        if (DataTable.NewDataRows != null)
                            DataTable.NewDataRows.Clear();

                        foreach (var mod in updateData)
                        {
                            if (mod.ContainsKey("ChangeBy"))
                            {
                                mod["ChangeBy"] = user.UserName;
                            }
                            if (mod.ContainsKey("ChangeDate"))
                            {
                                mod["ChangeDate"] = DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now);
                            }
                        }


                        DataTable.UpdateDataRows = updateData.ToList();

                        DataTable.SaveNonCommit();
                    }

                    if (addDetail.Count() > 0)
                    {
                        if (DataTable.DeleteDataRows != null)
                            DataTable.DeleteDataRows.Clear();
                        if (DataTable.UpdateDataRows != null)
                            DataTable.UpdateDataRows.Clear();
                        if (DataTable.NewDataRows != null)
                            DataTable.NewDataRows.Clear();
                        foreach (var mod in addDetail)
                        {
                            if (mod.ContainsKey("EmployeeID"))
                            {
                                mod["EmployeeID"] = EmployeeID;
                            }
                            if (mod.ContainsKey("HeaderSequence"))
                            {
                                // HeaderSeq must be numeric here, because Convert.ToInt64 throws
                                // on anything else. The header save supplies it as a string
                                // number.
                                mod["HeaderSequence"] = Convert.ToInt64(HeaderSeq);
                            }
                            if (mod.ContainsKey("CreateBy"))
                            {
                                mod["CreateBy"] = user.UserName;
                            }
                            if (mod.ContainsKey("CreateDate"))
                            {
                                mod["CreateDate"] = DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now);
                            }
                            if (mod.ContainsKey("ChangeBy"))
                            {
                                mod["ChangeBy"] = user.UserName;
                            }
                            if (mod.ContainsKey("ChangeDate"))
                            {
                                mod["ChangeDate"] = DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now);
                            }
                        }


                        DataTable.NewDataRows = addDetail.ToList();
                        DataTable.SaveNonCommit();
                    }
                }
            }
            catch (Exception ex)
            {


                // Only the innermost of up to two nested exception messages is kept, and the stack
                // trace is dropped. The caller sees a plain Exception.
                throw new Exception(ex.InnerException == null ? ex.Message : ex.InnerException.InnerException == null ? ex.InnerException.Message : ex.InnerException.InnerException.Message);
            }
        }

        #endregion Delete Detail Claim Plafond Master

        #region Delete Claim Plafond Master

        /// <summary>
        /// The allowance header and its detail rows are removed for one employee and sequence. Both
        /// queries reuse the same key conditions, and missing rows are skipped.
        /// </summary>
        public void DeletePlafond(IDatabase db, string EmployeeID, string HeaderSeq)
        {
            try
            {
                List<WhereClause> whereClauses = new List<WhereClause>();
                whereClauses.Add(new WhereClause
                {
                    FieldName = "EmployeeID",
                    Operator = WhereClauseOperator.Equal,
                    TargetValue = EmployeeID.ToString()
                });
                whereClauses.Add(new WhereClause
                {
                    FieldName = "HeaderSequence",
                    Operator = WhereClauseOperator.Equal,
                    TargetValue = HeaderSeq.ToString()
                });

                IEnumerable<Dictionary<string, object>> data = db.GetData("PHRPA0040", whereClauses);

                if (data.Count() > 0)
                {
                    SolreraDataTable DataTable = new SolreraDataTable(db, "PHRPA0040");
                    DataTable.FieldStructure = db.GetTableStructure("PHRPA0040").ToList();

                    if (DataTable.DeleteDataRows != null)
                        DataTable.DeleteDataRows.Clear();

                    DataTable.DeleteDataRows = data.ToList();
                    DataTable.SaveNonCommit();

                }


                IEnumerable<Dictionary<string, object>> dataDetail = db.GetData("PHRPA0041", whereClauses);

                if (dataDetail.Count() > 0)
                {
                    SolreraDataTable DataTableDetail = new SolreraDataTable(db, "PHRPA0041");
                    DataTableDetail.FieldStructure = db.GetTableStructure("PHRPA0041").ToList();

                    if (DataTableDetail.DeleteDataRows != null)
                        DataTableDetail.DeleteDataRows.Clear();

                    DataTableDetail.DeleteDataRows = dataDetail.ToList();
                    DataTableDetail.SaveNonCommit();

                }

            }
            catch (Exception ex)
            {
                throw new Exception(ex.InnerException == null ? ex.Message : ex.InnerException.InnerException == null ? ex.InnerException.Message : ex.InnerException.InnerException.Message);
            }
        }

        #endregion Delete Claim Plafond Master

        #region Delete Claim

        public void DeleteClaim(IDatabase db,
        IEnumerable<Dictionary<string, object>> Header,
        bool forceAction,
        bool simulate,
        string Token,
        ref SolreraMessage errorMessage)
        {

            #region Declaration

            (db as DatabaseBase).EnableTransaction = true;

            #endregion Declaration

            try
            {
                (db as DatabaseBase).Database.BeginTransaction();

                UserData user = UserData.GetByToken(Token);
                Dictionary<string, object> _data = Header.FirstOrDefault();

                #region check Claim
                List<WhereClause> whereClauses = new List<WhereClause>();

                whereClauses.Clear();
                whereClauses.Add(new WhereClause
                {
                    FieldName = "StartDate",
                    Operator = WhereClauseOperator.Equal,
                    TargetValue = _data["StartDate"].ToString()
                });
                whereClauses.Add(new WhereClause
                {
                    FieldName = "EndDate",
                    Operator = WhereClauseOperator.Equal,
                    TargetValue = _data["EndDate"].ToString()
                });
                whereClauses.Add(new WhereClause
                {
                    FieldName = "EmployeeID",
                    Operator = WhereClauseOperator.Equal,
                    TargetValue = _data["EmployeeID"].ToString()
                });
                whereClauses.Add(new WhereClause
                {
                    FieldName = "HeaderSequence",
                    Operator = WhereClauseOperator.Equal,
                    TargetValue = _data["HeaderSequence"].ToString()
                });

                var phrpa0042 = db.GetData("PHRPA0042", whereClauses);
                bool isAllow = true;

                // The header must be found with exactly the given StartDate, EndDate and sequence.
                // Otherwise FirstOrDefault returns null, this line throws, and the catch rolls
                // back.
                string tempCL = phrpa0042.FirstOrDefault()["ClaimStatus"].ToString();
                // Claims with status "04" or "05" cannot be deleted. The transaction is then
                // closed without commit or rollback, and only a fixed English message is returned.
                if (tempCL == "04" || tempCL == "05")
                {
                    isAllow = false;

                }



                #endregion check Claim

                if (isAllow)
                {
                    DeleteClaimData(db, _data);

                    if (simulate)
                    {
                        (db as DatabaseBase).Database.RollBackTransaction();
                    }
                    else
                    {
                        (db as DatabaseBase).Database.CommitTransaction();

                    }

                }
                else
                {
                    errorMessage.type = Core.Application.Message.MessageType.Error;
                    errorMessage.text = "Claim has been Reject or Cancel";
                }




            }
            catch (Exception ex)
            {

                errorMessage.type = Core.Application.Message.MessageType.Error;
                errorMessage.text = ex.Message;

                (db as DatabaseBase).Database.RollBackTransaction();
            }
            finally
            {
                (db as DatabaseBase).Database.CloseTransaction();

            }



        }

        #endregion Delete Claim
        #region DeleteClaimData

        /// <summary>
        /// This deletes a claim's lines, refunds their company share to the allowance, deletes the
        /// header, and removes the payroll entry posted for it. It stops silently with nothing
        /// deleted when the employee has no payroll assignment on the claim date.
        /// </summary>
        public void DeleteClaimData(IDatabase db, Dictionary<string, object> headerEntity)
        {
            try
            {

                #region "Declaration"

                // Table Claim
                string vEmployeeID = headerEntity["EmployeeID"].ToString();
                string vHeaderSeq = headerEntity["HeaderSequence"].ToString();
                string vInvoiceDate = headerEntity["InvoiceDate"].ToString();
                string vTreatmentType = headerEntity["TreatmentType"].ToString();
                string vMedicalFamily = headerEntity["MedicalFamily"].ToString();
                string vSolreraScheduleDate = headerEntity["StartDate"].ToString();

                string vPayrollType = "";
                string vPayrollArea = "";
                string vPayrollClass = "";
                string vPayrollGrade = "";

                #endregion "Declaration"

                #region Check if SOLRERA Data exists
                List<WhereClause> whereClauses = new List<WhereClause>();

                whereClauses.Add(new WhereClause
                {
                    FieldName = "EmployeeID",
                    Operator = WhereClauseOperator.Equal,
                    TargetValue = vEmployeeID.ToString()
                });
                whereClauses.Add(new WhereClause
                {
                    FieldName = "HeaderSequence",
                    Operator = WhereClauseOperator.Equal,
                    TargetValue = vHeaderSeq.ToString()
                });

                IEnumerable<Dictionary<string, object>> data1 = db.GetData("PHRPA0043", whereClauses);

                whereClauses.Clear();

                whereClauses.Add(new WhereClause
                {
                    FieldName = "EmployeeID",
                    Operator = WhereClauseOperator.Equal,
                    TargetValue = vEmployeeID
                });

                whereClauses.Add(new WhereClause
                {
                    FieldName = "StartDate",
                    Operator = WhereClauseOperator.LessThanEqual,
                    TargetValue = vSolreraScheduleDate
                });

                whereClauses.Add(new WhereClause
                {
                    FieldName = "EndDate",
                    Operator = WhereClauseOperator.GreaterThanEqual,
                    TargetValue = vSolreraScheduleDate
                });

                IEnumerable<Dictionary<string, object>> data3 = db.GetData("PHRPA0003", whereClauses);

                if (data3.Count() == 0)
                {
                    return;

                }

                #endregion Check if SOLRERA Data exists

                #region proceed

                Dictionary<string, object> t = data3.FirstOrDefault();

                vPayrollType = t["PayrollType"].ToString();
                vPayrollArea = t["PayrollArea"].ToString();
                vPayrollClass = t["PayrollClass"].ToString();
                vPayrollGrade = t["PayrollGrade"].ToString();

                whereClauses.Clear();
                whereClauses.Add(new WhereClause
                {
                    FieldName = "TreatmentType",
                    Operator = WhereClauseOperator.Equal,
                    TargetValue = vTreatmentType
                });
                whereClauses.Add(new WhereClause
                {
                    FieldName = "MedicalFamily",
                    Operator = WhereClauseOperator.Equal,
                    TargetValue = vMedicalFamily
                });
                whereClauses.Add(new WhereClause
                {
                    FieldName = "StartDate",
                    Operator = WhereClauseOperator.LessThanEqual,
                    TargetValue = vSolreraScheduleDate
                });
                whereClauses.Add(new WhereClause
                {
                    FieldName = "EndDate",
                    Operator = WhereClauseOperator.GreaterThanEqual,
                    TargetValue = vSolreraScheduleDate
                });

                IEnumerable<Dictionary<string, object>> data0 = db.GetData("PHRBNMEDTREATCOVER", whereClauses);

                data0 = data0.Where(a => a["PayType"].ToString() ==
                                                vPayrollType ||
                                                a["PayType"].ToString() == "*")
                                            .Where(a => a["PayArea"].ToString() ==
                                                vPayrollArea ||
                                                a["PayArea"].ToString() == "*")
                                            .Where(a => a["PayClass"].ToString() ==
                                                vPayrollClass ||
                                                a["PayClass"].ToString() == "*")
                                            .Where(a => a["PayGrade"].ToString() ==
                                                vPayrollGrade ||
                                                a["PayGrade"].ToString() == "*");

                if (data1.Count() > 0)
                {

                    #region "Proceed"

                    // Proceed Detail Item
                    SolreraDataTable dt1 = new SolreraDataTable(db, "PHRPA0043");
                    dt1.FieldStructure =
                    db.GetTableStructure("PHRPA0043").ToList();

                    if (dt1.DeleteDataRows != null)
                        dt1.DeleteDataRows.Clear();
                    if (dt1.UpdateDataRows != null)
                        dt1.UpdateDataRows.Clear();
                    if (dt1.NewDataRows != null)
                        dt1.NewDataRows.Clear();

                    dt1.DeleteDataRows = data1.ToList();
                    dt1.SaveNonCommit();

                    foreach (var de in data1)
                    {

                        #region Reset Plafond

                        String costType = de["CostType"].ToString();
                        decimal vCostBySelf = decimal.Parse(de["CoverageByCompany"].ToString());
                        IEnumerable<Dictionary<string, object>> vparamPlafond =
                              data0
                                   .Where(a => a["CostType"].ToString() ==
                                        costType);

                        if (vparamPlafond.Count() > 0)
                        {
                            Dictionary<string, object> masterPlafondData = GetPlafondMedical(db,
                                        vEmployeeID,
                                        vInvoiceDate,
                                        vTreatmentType,
                                        vMedicalFamily).FirstOrDefault();

                            if (masterPlafondData != null)
                            {

                                decimal TransactionLimit = decimal.Parse(vparamPlafond.FirstOrDefault()["TransactionLimit"].ToString());
                                decimal CovCompanyInLimit = decimal.Parse(vparamPlafond.FirstOrDefault()["CovCompanyInLimit"].ToString());
                                decimal CovCompanyOverLimit = decimal.Parse(vparamPlafond.FirstOrDefault()["CovCompanyOverLimit"].ToString());


                                if (vCostBySelf < TransactionLimit || TransactionLimit == 0)
                                {
                                    vCostBySelf = vCostBySelf * (CovCompanyInLimit / 100);
                                }
                                else
                                {
                                    vCostBySelf = TransactionLimit * (CovCompanyOverLimit / 100);
                                }


                                // Refunds are skipped for unlimited or blank allowance rows, whose
                                // balance is not tracked.
                                if (masterPlafondData["Plafond"].ToString() != "0" && !string.IsNullOrWhiteSpace(masterPlafondData["Plafond"].ToString()))
                                {

                                    string tempRemainPlafond = masterPlafondData["PlafondRemain"].ToString();

                                    if (string.IsNullOrWhiteSpace(tempRemainPlafond))
                                        tempRemainPlafond = "0";

                                    tempRemainPlafond =
                                        (decimal.Parse(tempRemainPlafond) + vCostBySelf)
                                        .ToString();

                                    if (masterPlafondData.ContainsKey("PlafondRemain"))
                                    {

                                        List<Dictionary<string, object>> updatePlf = new List<Dictionary<string, object>>();
                                        string vPlafond = masterPlafondData["Plafond"].ToString();

                                        masterPlafondData["PlafondRemain"] = tempRemainPlafond;
                                        masterPlafondData["PlafondUsed"] = (decimal.Parse(vPlafond) - decimal.Parse(tempRemainPlafond)).ToString();

                                        updatePlf.Add(masterPlafondData);

                                        SolreraDataTable dt2 = new SolreraDataTable(db, "PHRPA0041");
                                        dt2.FieldStructure = db.GetTableStructure("PHRPA0041").ToList();

                                        if (dt2.DeleteDataRows != null)
                                            dt2.DeleteDataRows.Clear();
                                        if (dt2.UpdateDataRows != null)
                                            dt2.UpdateDataRows.Clear();
                                        if (dt2.NewDataRows != null)
                                            dt2.NewDataRows.Clear();
                                        dt2.UpdateDataRows = updatePlf.ToList();
                                        dt2.SaveNonCommit();

                                    }


                                }



                            }


                        }

                        #endregion Reset Plafond
                    }



                    #endregion "Proceed"

                }

                #endregion proceed

                #region Proceed Header Item
                // The conditions list still holds the four coverage-rule conditions here.
                // EmployeeID and HeaderSequence are appended to them rather than replacing them.
                whereClauses.Add(new WhereClause
                {
                    FieldName = "EmployeeID",
                    Operator = WhereClauseOperator.Equal,
                    TargetValue = vEmployeeID
                });
                whereClauses.Add(new WhereClause
                {
                    FieldName = "HeaderSequence",
                    Operator = WhereClauseOperator.Equal,
                    TargetValue = vHeaderSeq
                });

                IEnumerable<Dictionary<string, object>> header = db.GetData("PHRPA0042", whereClauses);

                SolreraDataTable dt = new SolreraDataTable(db, "PHRPA0042");
                dt.FieldStructure = db.GetTableStructure("PHRPA0042").ToList();

                if (dt.DeleteDataRows != null)
                    dt.DeleteDataRows.Clear();
                if (dt.UpdateDataRows != null)
                    dt.UpdateDataRows.Clear();
                if (dt.NewDataRows != null)
                    dt.NewDataRows.Clear();

                dt.DeleteDataRows = header.ToList();
                dt.SaveNonCommit();



                #endregion Proceed Header Item

                #region Check Saving ECM
                whereClauses.Clear();
                whereClauses.Add(new WhereClause
                {
                    FieldName = "TreatmentType",
                    Operator = WhereClauseOperator.Equal,
                    TargetValue = vTreatmentType
                });

                var phrbne = db.GetData("PHRBNMEDTREATTYP", whereClauses);

                if (phrbne.Count() > 0)
                {
                    string vWageTypeCoverage = phrbne.FirstOrDefault()["WageTypeCoverage"].ToString();


                    #region Delete ECM

                    // The posting that SaveHeaderClaim made: this employee's entry of the wage
                    // type, dated on PaidDate.
                    whereClauses.Clear();
                    whereClauses.Add(new WhereClause
                    {
                        FieldName = "EmployeeID",
                        Operator = WhereClauseOperator.Equal,
                        TargetValue = vEmployeeID
                    });
                    whereClauses.Add(new WhereClause
                    {
                        FieldName = "StartDate",
                        Operator = WhereClauseOperator.Equal,
                        TargetValue = headerEntity["PaidDate"].ToString()
                    });

                    whereClauses.Add(new WhereClause
                    {
                        FieldName = "EndDate",
                        Operator = WhereClauseOperator.Equal,
                        TargetValue = headerEntity["PaidDate"].ToString()
                    });

                    whereClauses.Add(new WhereClause
                    {
                        FieldName = "WageType",
                        Operator = WhereClauseOperator.Equal,
                        TargetValue = vWageTypeCoverage
                    });

                    var ph = db.GetData("PHRPA0005", whereClauses);

                    if (ph.Count() > 0)
                    {
                        SolreraDataTable dt2 = new SolreraDataTable(db, "PHRPA0005");
                        dt2.FieldStructure = db.GetTableStructure("PHRPA0005").ToList();

                        if (dt2.DeleteDataRows != null)
                            dt2.DeleteDataRows.Clear();
                        if (dt2.UpdateDataRows != null)
                            dt2.UpdateDataRows.Clear();
                        if (dt2.NewDataRows != null)
                            dt2.NewDataRows.Clear();

                        dt2.DeleteDataRows = ph.ToList();
                        dt2.SaveNonCommit();
                    }

                    #endregion Delete ECM

                }



                #endregion Check Saving ECM

            }
            catch (Exception ex)
            {

                throw new Exception(ex.InnerException == null ? ex.Message : ex.InnerException.InnerException == null ? ex.InnerException.Message : ex.InnerException.InnerException.Message);

            }
        }

        #endregion DeleteClaimData
        /// <summary>
        /// Get Medical Plafond value
        /// </summary>
        /// <param name="db">Database object</param>
        /// <param name="EmployeeID">EmployeeID</param>
        /// <param name="date">Solrera Schedule Date</param>
        /// <param name="MedBenefitType">Medical Benefit Type</param>
        /// <param name="MedicalFamily">Medical Family Category</param>
        /// <returns></returns>
        public IEnumerable<Dictionary<string, object>> GetPlafondMedical(IDatabase db,
           string EmployeeID,
           string date,
           string MedBenefitType,
           string MedicalFamily
           )
        {

            #region Declaration
            IEnumerable<Dictionary<string, object>> data = new List<Dictionary<string, object>>();

            // The SQL Server lock hint is added only when the configured database type is
            // "SQLServer". Other engines get the plain query.
            DataConfigSection section = System.Configuration.ConfigurationManager.GetSection("SolreraDataAccess") as DataConfigSection;
            string _databaseType = section.DatabaseType.ToString();
            string nolock = string.Empty;
            if (_databaseType == "SQLServer")
            {
                nolock = " WITH (nolock) ";
            }
            string message = string.Empty;

            #endregion Declaration
            try
            {

                    // {0} is the date, which must fall inside the master period. {1} is the
                    // employee, and {2} and {3} are the treatment type and family, which pick the
                    // detail allowance row.
                    string queryTemplate = " SELECT  a.StartDate ,    a.EndDate ,    a.EmployeeID ,    a.HeaderSequence ,    b.Sequence ,    b.TreatmentType,    b.Plafond,    b.PlafondRemain,    b.PlafondUsed,    b.MedicalFamily  FROM    PHRPA0040 a " + nolock + "   INNER JOIN PHRPA0041 b " + nolock + " ON a.EmployeeID = b.EmployeeID    AND a.HeaderSequence = b.HeaderSequence    AND b.TreatmentType = '{2}'    AND b.MedicalFamily = '{3}'  WHERE a.StartDate <= '{0}'  AND  a.EndDate >= '{0}'  AND  a.EmployeeID = '{1}' ";
                    string queryPlafond = string.Format(queryTemplate, EscapeSqlValue(date), EscapeSqlValue(EmployeeID), EscapeSqlValue(MedBenefitType),
                 EscapeSqlValue(MedicalFamily));
                    data = db.GetDataDictionaryByQuery(queryPlafond, ref message);

                if (!string.IsNullOrWhiteSpace(message))
                {
                    throw new Exception(message);
                }


            }
            catch (Exception ex)
            {

                // The original exception is replaced by one carrying only its message.
                throw new Exception(ex.Message);
            }

            return data;
        }

        /// <summary>
        /// Escapes a value for use inside a quoted SQL literal
        /// </summary>
        private static string EscapeSqlValue(object value)
        {
            // Single quotes are doubled so the value stays inside a quoted SQL literal. A null
            // becomes an empty string.
            return Convert.ToString(value).Replace("'", "''");
        }

        #region GetMaxEmploymentSequence

        /// <summary>
        /// Method to get Max Header Sequence in table
        /// </summary>
        /// <param name="db">database</param>
        /// <param name="tableName">Table Name</param>
        /// <param name="EmployeeID">Employee ID</param>
        /// <returns>MAX Header Sequence</returns>
        public string GetMaxHeaderSequence(IDatabase db,
            String tableName,
            String EmployeeID
            )
        {
            string result = "0";
            List<String> maxField = new List<String>();
            maxField.Add("MAX(HeaderSequence) AS Seq");

            List<WhereClause> conditions = new List<WhereClause>();
            conditions.Add(new WhereClause
            {
                FieldName = "EmployeeID",
                Operator = WhereClauseOperator.Equal,
                TargetValue = EmployeeID
            });


            IEnumerable<Dictionary<string, object>> getMaxID = db.GetData(tableName, maxField, conditions);

            // An employee with no rows gets "0", and the next sequence is then 1.
            if (getMaxID.Count() > 0)
            {
                Dictionary<string, object> maxID = getMaxID.ElementAt(0);
                if (!string.IsNullOrWhiteSpace(maxID["Seq"].ToString()))
                {
                    result = maxID["Seq"].ToString();
                }
            }


            return result;

        }


        #endregion

        /// <summary>
        /// This builds the allowance rows for one master header. The employee's own rows come from
        /// family "0001" and the family members' rows from their MedicalFamilyCode. Each Plafond is
        /// either FixedValue × Number or the sum of the employee's wage components × Number. Only
        /// treatment types flagged Plafond "1" are returned. Nothing is saved.
        /// </summary>
        public List<Dictionary<string, object>> CalculatePlafond(string EmployeeID, string StartDate, string EndDate, string HeaderSequence)
        {

            #region Declaration

            SolreraResult result = new SolreraResult();
            SolreraMessage _errorMessage = new SolreraMessage();
            IDatabase db = DatabaseFactory.Create();
            List<WhereClause> whereClauses = new List<WhereClause>();
            List<Dictionary<string, object>> DataPlafond = new List<Dictionary<string, object>>();

            result.success = true;

            #endregion Declaration

            //Calculate Plafond
            whereClauses.Clear();
            whereClauses.Add(new WhereClause
            {
                FieldName = "EmployeeID",
                Operator = WhereClauseOperator.Equal,
                TargetValue = EmployeeID
            });
            whereClauses.Add(new WhereClause
            {
                FieldName = "StartDate",
                Operator = WhereClauseOperator.LessThanEqual,
                TargetValue = StartDate
            });
            whereClauses.Add(new WhereClause
            {
                FieldName = "EndDate",
                Operator = WhereClauseOperator.GreaterThanEqual,
                TargetValue = StartDate
            });

            IEnumerable<Dictionary<string, object>> data3 = db.GetData("PHRPA0003", whereClauses);

            // Failures return an empty list. The result and message are built locally and never
            // returned.
            if (data3.Count() == 0)
            {
                _errorMessage = Core.Application.Message.GetMessage.Get("PY0001", "");
                result.success = false;
                result.message = _errorMessage;
                return DataPlafond;

            }
            else
            {
                #region Define param

                Dictionary<string, object> t = data3.FirstOrDefault();

                string vPayrollType = t["PayrollType"].ToString();
                string vPayrollArea = t["PayrollArea"].ToString();
                string vPayrollClass = t["PayrollClass"].ToString();
                string vPayrollGrade = t["PayrollGrade"].ToString();

                #endregion Define param
                whereClauses.Add(new WhereClause
                {
                    FieldName = "EmployeeStatus",
                    Operator = WhereClauseOperator.Equal,
                    TargetValue = "01"
                });
                IEnumerable<Dictionary<string, object>> data = db.GetData("PHRPA0002", whereClauses);
                if (data.Count() == 0)
                {
                    _errorMessage = Core.Application.Message.GetMessage.Get("WZEMPNOFOUND", "");
                    result.success = false;
                    result.message = _errorMessage;
                    return DataPlafond;
                }
                else
                {
                    Dictionary<string, object> t1 = data.FirstOrDefault();
                    string vCompanyID = t1["CompanyID"].ToString();

                    #region "get Family Data"
                    whereClauses.Clear();
                    IEnumerable<Dictionary<string, object>> data0 = db.GetData("PHRBNMEDTREATPLAF", whereClauses);
                    data0 = data0.Where(a => a["CompanyID"].ToString() ==
                                                    vCompanyID ||
                                                    a["CompanyID"].ToString() == "*")
                                                    .Where(a => a["PayArea"].ToString() ==
                                                    vPayrollArea ||
                                                    a["PayArea"].ToString() == "*")
                                                    .Where(a => a["PayType"].ToString() ==
                                                    vPayrollType ||
                                                    a["PayType"].ToString() == "*")
                                                    .Where(a => a["PayClass"].ToString() ==
                                                    vPayrollClass ||
                                                    a["PayClass"].ToString() == "*")
                                                    .Where(a => a["PayGrade"].ToString() ==
                                                    vPayrollGrade ||
                                                    a["PayGrade"].ToString() == "*");
                    #endregion

                    var tempData010 = data0.Where(a => a["MedicalFamily"].ToString() == "0001");
                    if (tempData010.Count() > 0)
                    {
                        foreach (var item in tempData010)
                        {
                            #region Data

                            string vTreatmentType = item["TreatmentType"].ToString();
                            // PlafondCalculationType "1" means a fixed amount. Example: FixedValue
                            // 500,000 and Number 2 give 1,000,000. Any other type is derived from
                            // wages.
                            bool isFixValue = item["PlafondCalculationType"].ToString() == "1" ? true : false;

                            //Check Insert to plafond Data
                            Dictionary<string, object> itemPlafond = new Dictionary<string, object>();
                            itemPlafond.Add("EmployeeID", EmployeeID);
                            itemPlafond.Add("HeaderSequence", HeaderSequence);
                            itemPlafond.Add("TreatmentType", vTreatmentType);
                            itemPlafond.Add("MedicalFamily", "0001");
                            itemPlafond.Add("PlafondUsed", 0);
                            itemPlafond.Add("Sequence", "");

                            #endregion


                            //Calculation 
                            if (isFixValue)
                            {
                                string iFixValue = item["FixedValue"].ToString();
                                decimal vFixValue = 0;
                                // An unparsable FixedValue counts as zero.
                                decimal.TryParse(iFixValue, out vFixValue);
                                // Number must be stored as a decimal, because the unboxing cast
                                // throws for any other type.
                                decimal vNumber = (decimal)item["Number"];

                                decimal resultPlafond = vFixValue * vNumber;
                                itemPlafond.Add("Plafond", resultPlafond);
                                itemPlafond.Add("PlafondRemain", resultPlafond);
                                DataPlafond.Add(itemPlafond);
                                continue;
                            }
                            else
                            {
                                string vWagetypeBase = item["WagetypeBase"].ToString();



                                //Resetting Variable
                                decimal vPlafondNominal = 0;

                                if (string.IsNullOrWhiteSpace(vWagetypeBase))
                                {
                                    itemPlafond.Add("Plafond", vPlafondNominal);
                                    itemPlafond.Add("PlafondRemain", vPlafondNominal);
                                    DataPlafond.Add(itemPlafond);
                                    continue;
                                }
                                else
                                {
                                    //Check Cumulative Table exist for gettinng WT group
                                    whereClauses.Clear();
                                    whereClauses.Add(new WhereClause
                                    {
                                        FieldName = "WageTypeCum",
                                        Operator = WhereClauseOperator.Equal,
                                        TargetValue = vWagetypeBase
                                    });
                                    //Get Cumulative data
                                    var iData = db.GetData("PHRPYCU0305", whereClauses);
                                    //If Cumulative not found set plafond with value 0
                                    if (iData.Count() == 0)
                                    {
                                        itemPlafond.Add("Plafond", vPlafondNominal);
                                        itemPlafond.Add("PlafondRemain", vPlafondNominal);
                                        DataPlafond.Add(itemPlafond);
                                        continue;
                                    }
                                    else
                                    {
                                        foreach (var i in iData)
                                        {
                                            string vWageType = i["WageType"].ToString();

                                            //Check wagetype history
                                            whereClauses.Clear();
                                            whereClauses.Add(new WhereClause
                                            {
                                                FieldName = "EmployeeID",
                                                Operator = WhereClauseOperator.Equal,
                                                TargetValue = EmployeeID
                                            });
                                            whereClauses.Add(new WhereClause
                                            {
                                                FieldName = "StartDate",
                                                Operator = WhereClauseOperator.LessThanEqual,
                                                TargetValue = StartDate
                                            });
                                            whereClauses.Add(new WhereClause
                                            {
                                                FieldName = "EndDate",
                                                Operator = WhereClauseOperator.GreaterThanEqual,
                                                TargetValue = StartDate
                                            });
                                            whereClauses.Add(new WhereClause
                                            {
                                                FieldName = "WageType",
                                                Operator = WhereClauseOperator.Equal,
                                                TargetValue = vWageType
                                            });

                                            var data1 = db.GetData("PHRPA0004", whereClauses);

                                            // Components that are missing for the employee on
                                            // StartDate, or that have no valuation rule, add
                                            // nothing.
                                            if (data1.Count() == 0)
                                            {
                                                continue;
                                            }
                                            else
                                            {
                                                Dictionary<string, object> tempData = data1.FirstOrDefault();
                                                string vAmount = tempData["Amount"].ToString();
                                                decimal vNumberTemp = (decimal)tempData["Number"];

                                                whereClauses.Clear();
                                                whereClauses.Add(new WhereClause
                                                {
                                                    FieldName = "StartDate",
                                                    Operator = WhereClauseOperator.LessThanEqual,
                                                    TargetValue = StartDate
                                                });
                                                whereClauses.Add(new WhereClause
                                                {
                                                    FieldName = "EndDate",
                                                    Operator = WhereClauseOperator.GreaterThanEqual,
                                                    TargetValue = StartDate
                                                });
                                                whereClauses.Add(new WhereClause
                                                {
                                                    FieldName = "WageTypeDefinition",
                                                    Operator = WhereClauseOperator.Equal,
                                                    TargetValue = vWageType
                                                });

                                                var resultValuation = db.GetData("PHRPYCU0300", whereClauses);

                                                if (resultValuation.Count() == 0)
                                                {
                                                    continue;
                                                }
                                                else
                                                {
                                                    //Get Wagetype Valuation
                                                    Dictionary<string, object> tempData2 = resultValuation.FirstOrDefault();
                                                    string vValuation = tempData2["Valuation"].ToString();

                                                    // Valuation "D" takes the employee's own amount. It
                                                    // is decrypted first when the payroll parameter
                                                    // value is "1", parsed with en-US number format,
                                                    // multiplied by its count and rounded to a whole
                                                    // number.
                                                    if (vValuation == "D")
                                                    {

                                                        //Wagetype Decrypted
                                                        whereClauses.Clear();
                                                        whereClauses.Add(new WhereClause
                                                        {
                                                            FieldName = "PayrollParameter",
                                                            Operator = WhereClauseOperator.Equal,
                                                            TargetValue = "ENCRYPTPAYROLL"
                                                        });

                                                        whereClauses.Add(new WhereClause
                                                        {
                                                            FieldName = "StartDate",
                                                            Operator = WhereClauseOperator.LessThanEqual,
                                                            TargetValue = StartDate
                                                        });
                                                        whereClauses.Add(new WhereClause
                                                        {
                                                            FieldName = "EndDate",
                                                            Operator = WhereClauseOperator.GreaterThanEqual,
                                                            TargetValue = StartDate
                                                        });

                                                        var resualtPayrollParam = db.GetData("PHRPYCU0307", whereClauses);

                                                        //If encrypted Data setting is not found, index not found
                                                        if (resualtPayrollParam.Count() == 0)
                                                        {
                                                            continue;
                                                        }
                                                        else
                                                        {
                                                            //Get Data to get value yes or no for encrypt
                                                            Dictionary<string, object> parItem = resualtPayrollParam.FirstOrDefault();
                                                            string vValue = parItem["Value"].ToString();

                                                            decimal vTotal = vValue == "1"
                                                                ? Math.Round((vNumberTemp * decimal.Parse(Core.Security.SQLUtil.SDE(vAmount, "<PAYROLL_DECRYPTION_KEY>"), System.Globalization.CultureInfo.CreateSpecificCulture("en-US"))), 0)
                                                                : Math.Round((vNumberTemp * decimal.Parse(vAmount, System.Globalization.CultureInfo.CreateSpecificCulture("en-US"))), 0);

                                                            vPlafondNominal = vPlafondNominal + vTotal;
                                                        }
                                                    }
                                                    else if (vValuation == "I1")
                                                    {

                                                        //Get Data 
                                                        whereClauses.Clear();
                                                        whereClauses.Add(new WhereClause
                                                        {
                                                            FieldName = "WageType",
                                                            Operator = WhereClauseOperator.Equal,
                                                            TargetValue = vWageType
                                                        });
                                                        whereClauses.Add(new WhereClause
                                                        {
                                                            FieldName = "StartDate",
                                                            Operator = WhereClauseOperator.LessThanEqual,
                                                            TargetValue = StartDate
                                                        });
                                                        whereClauses.Add(new WhereClause
                                                        {
                                                            FieldName = "EndDate",
                                                            Operator = WhereClauseOperator.GreaterThanEqual,
                                                            TargetValue = StartDate
                                                        });
                                                        var resulTWTMapMasterClass = db.GetData("PHRPYCU0303", whereClauses);
                                                        //If Data not found continue for mapping not found
                                                        if (resulTWTMapMasterClass.Count() == 0)
                                                        {
                                                            continue;
                                                        }
                                                        else
                                                        {
                                                            Dictionary<string, object> DataMap = resulTWTMapMasterClass.FirstOrDefault();
                                                            decimal vValueWageamountWaget1 = (decimal)DataMap["Amount"];
                                                            decimal resat = vNumberTemp * vValueWageamountWaget1;
                                                            vPlafondNominal = vPlafondNominal + resat;
                                                        }
                                                    }
                                                    else if (vValuation == "I2")
                                                    {
                                                        whereClauses.Clear();
                                                        whereClauses.Add(new WhereClause
                                                        {
                                                            FieldName = "WageType",
                                                            Operator = WhereClauseOperator.Equal,
                                                            TargetValue = vWageType
                                                        });
                                                        whereClauses.Add(new WhereClause
                                                        {
                                                            FieldName = "StartDate",
                                                            Operator = WhereClauseOperator.LessThanEqual,
                                                            TargetValue = StartDate
                                                        });
                                                        whereClauses.Add(new WhereClause
                                                        {
                                                            FieldName = "EndDate",
                                                            Operator = WhereClauseOperator.GreaterThanEqual,
                                                            TargetValue = StartDate
                                                        });
                                                        var resulTWTMapMasterRepeat = db.GetData("PHRPYCU0304", whereClauses);
                                                        //if mapping table is not found continue for mapping not found
                                                        if (resulTWTMapMasterRepeat.Count() == 0)
                                                        {
                                                            continue;
                                                        }


                                                        var temp = resulTWTMapMasterRepeat.Where(a =>
                                                            a["PayrollType"].ToString() == vPayrollType ||
                                                            a["PayrollType"].ToString() == "*")
                                                            .Where(a => a["PayrollArea"].ToString() == vPayrollArea ||
                                                            a["PayrollArea"].ToString() == "*")
                                                            .Where(a => a["PayrollClass"].ToString() == vPayrollClass ||
                                                            a["PayrollClass"].ToString() == "*")
                                                            .Where(a => a["PayrollGrade"].ToString() == vPayrollGrade ||
                                                            a["PayrollGrade"].ToString() == "*");

                                                        if (temp.Count() == 0)
                                                        {
                                                            continue;
                                                        }

                                                        Dictionary<string, object> DataMapRepeat = temp.FirstOrDefault();
                                                        decimal vValueWageamountWaget = (decimal)DataMapRepeat["Amount"];


                                                        decimal resat = vNumberTemp * vValueWageamountWaget;
                                                        vPlafondNominal = vPlafondNominal + resat;
                                                    }
                                                }

                                            }
                                        }

                                        decimal vNumber = (decimal)item["Number"];
                                        // Example: components totalling 8,000,000 and Number 1.5
                                        // give Plafond and PlafondRemain of 12,000,000.
                                        decimal resultPlafond = vPlafondNominal * vNumber;
                                        itemPlafond.Add("Plafond", resultPlafond);
                                        itemPlafond.Add("PlafondRemain", resultPlafond);
                                        DataPlafond.Add(itemPlafond);
                                    }

                                }
                            }

                        } //end loop tempData010

                    } //end if rows tempData010

                    whereClauses.Clear();
                    whereClauses.Add(new WhereClause
                    {
                        FieldName = "EmployeeID",
                        Operator = WhereClauseOperator.Equal,
                        TargetValue = EmployeeID
                    });
                    whereClauses.Add(new WhereClause
                    {
                        FieldName = "StartDate",
                        Operator = WhereClauseOperator.LessThanEqual,
                        TargetValue = StartDate
                    });
                    whereClauses.Add(new WhereClause
                    {
                        FieldName = "EndDate",
                        Operator = WhereClauseOperator.GreaterThanEqual,
                        TargetValue = StartDate
                    });
                    IEnumerable<Dictionary<string, object>> data9 = db.GetData("PHRPA0007", whereClauses);

                    if (data9.Count() > 0)
                    {

                        // Family members without a medical family code get no allowance rows.
                        data9 = data9.Where(a => a["MedicalFamilyCode"].ToString() != "");

                        foreach (var item9 in data9)
                        {

                            #region "Calculate Plafond of Child"

                            string FamMedCode = item9["MedicalFamilyCode"].ToString();



                            var tempData = data0.Where(a => a["MedicalFamily"].ToString() == FamMedCode);

                            if (tempData.Count() > 0)
                            {
                                foreach (var item in tempData)
                                {
                                    #region declaration

                                    string vTreatmentType = item["TreatmentType"].ToString();
                                    bool isFixValue = item["PlafondCalculationType"].ToString() == "1" ? true : false;

                                    //Check Insert to plafond Data
                                    Dictionary<string, object> itemPlafond = new Dictionary<string, object>();

                                    #endregion

                                    itemPlafond.Clear();
                                    itemPlafond.Add("EmployeeID", EmployeeID);
                                    itemPlafond.Add("HeaderSequence", HeaderSequence);
                                    itemPlafond.Add("TreatmentType", vTreatmentType);
                                    itemPlafond.Add("MedicalFamily", item["MedicalFamily"].ToString());
                                    itemPlafond.Add("PlafondUsed", 0);
                                    itemPlafond.Add("Sequence", "");
                                    //Calculation 
                                    if (isFixValue)
                                    {
                                        string iFixValue = item["FixedValue"].ToString();
                                        decimal vFixValue = 0;
                                        decimal.TryParse(iFixValue, out vFixValue);
                                        decimal vNumber = (decimal)item["Number"];
                                        decimal resultPlafond = vFixValue * vNumber;
                                        itemPlafond.Add("Plafond", resultPlafond);
                                        itemPlafond.Add("PlafondRemain", resultPlafond);
                                        DataPlafond.Add(itemPlafond);

                                    }
                                    else
                                    {
                                        decimal vNumber = (decimal)item["Number"];
                                        string vWagetypeBase = item["WagetypeBase"].ToString();

                                        //Resetting Variable
                                        decimal vPlafondNominal = 0;

                                        if (string.IsNullOrWhiteSpace(vWagetypeBase))
                                        {
                                            itemPlafond.Add("Plafond", vPlafondNominal);
                                            itemPlafond.Add("PlafondRemain", vPlafondNominal);
                                            DataPlafond.Add(itemPlafond);
                                            continue;
                                        }
                                        else
                                        {
                                            whereClauses.Clear();
                                            whereClauses.Add(new WhereClause
                                            {
                                                FieldName = "WageTypeCum",
                                                Operator = WhereClauseOperator.Equal,
                                                TargetValue = vWagetypeBase
                                            });

                                            var iData = db.GetData("PHRPYCU0305", whereClauses);

                                            if (iData.Count() == 0)
                                            {
                                                itemPlafond.Add("Plafond", vPlafondNominal);
                                                itemPlafond.Add("PlafondRemain", vPlafondNominal);
                                                DataPlafond.Add(itemPlafond);
                                            }
                                            else
                                            {
                                                foreach (var i in iData)
                                                {
                                                    string vWageType = i["WageType"].ToString();

                                                    //Check wagetype history
                                                    whereClauses.Clear();
                                                    whereClauses.Add(new WhereClause
                                                    {
                                                        FieldName = "EmployeeID",
                                                        Operator = WhereClauseOperator.Equal,
                                                        TargetValue = EmployeeID
                                                    });
                                                    whereClauses.Add(new WhereClause
                                                    {
                                                        FieldName = "StartDate",
                                                        Operator = WhereClauseOperator.LessThanEqual,
                                                        TargetValue = StartDate
                                                    });
                                                    whereClauses.Add(new WhereClause
                                                    {
                                                        FieldName = "EndDate",
                                                        Operator = WhereClauseOperator.GreaterThanEqual,
                                                        TargetValue = StartDate
                                                    });
                                                    whereClauses.Add(new WhereClause
                                                    {
                                                        FieldName = "WageType",
                                                        Operator = WhereClauseOperator.Equal,
                                                        TargetValue = vWageType
                                                    });

                                                    var data1 = db.GetData("PHRPA0004", whereClauses);

                                                    if (data1.Count() == 0)
                                                    {
                                                        continue;
                                                    }
                                                    else
                                                    {
                                                        Dictionary<string, object> tempData1 = data1.FirstOrDefault();
                                                        string vAmount = tempData1["Amount"].ToString();
                                                        decimal vNumberTemp = (decimal)tempData1["Number"];

                                                        whereClauses.Clear();
                                                        whereClauses.Add(new WhereClause
                                                        {
                                                            FieldName = "StartDate",
                                                            Operator = WhereClauseOperator.LessThanEqual,
                                                            TargetValue = StartDate
                                                        });
                                                        whereClauses.Add(new WhereClause
                                                        {
                                                            FieldName = "EndDate",
                                                            Operator = WhereClauseOperator.GreaterThanEqual,
                                                            TargetValue = StartDate
                                                        });
                                                        whereClauses.Add(new WhereClause
                                                        {
                                                            FieldName = "WageTypeDefinition",
                                                            Operator = WhereClauseOperator.Equal,
                                                            TargetValue = vWageType
                                                        });

                                                        var resultValuation = db.GetData("PHRPYCU0300", whereClauses);

                                                        if (resultValuation.Count() == 0)
                                                        {
                                                            continue;
                                                        }
                                                        else
                                                        {

                                                            Dictionary<string, object> tempData2 = resultValuation.FirstOrDefault();
                                                            string vValuation = tempData2["Valuation"].ToString();

                                                            if (vValuation == "D")
                                                            {
                                                                whereClauses.Clear();
                                                                whereClauses.Add(new WhereClause
                                                                {
                                                                    FieldName = "PayrollParameter",
                                                                    Operator = WhereClauseOperator.Equal,
                                                                    TargetValue = "ENCRYPTPAYROLL"
                                                                });

                                                                whereClauses.Add(new WhereClause
                                                                {
                                                                    FieldName = "StartDate",
                                                                    Operator = WhereClauseOperator.LessThanEqual,
                                                                    TargetValue = StartDate
                                                                });
                                                                whereClauses.Add(new WhereClause
                                                                {
                                                                    FieldName = "EndDate",
                                                                    Operator = WhereClauseOperator.GreaterThanEqual,
                                                                    TargetValue = StartDate
                                                                });

                                                                var resualtPayrollParam = db.GetData("PHRPYCU0307", whereClauses);

                                                                if (resualtPayrollParam.Count() == 0)
                                                                {
                                                                    continue;
                                                                }
                                                                else
                                                                {
                                                                    Dictionary<string, object> parItem = resualtPayrollParam.FirstOrDefault();
                                                                    string vValue = parItem["Value"].ToString();

                                                                    decimal vTotal = vValue == "1"
                                                                        ? Math.Round((vNumberTemp * decimal.Parse(Core.Security.SQLUtil.SDE(vAmount, "<PAYROLL_DECRYPTION_KEY>"), System.Globalization.CultureInfo.CreateSpecificCulture("en-US"))), 0)
                                                                        : Math.Round((vNumberTemp * decimal.Parse(vAmount, System.Globalization.CultureInfo.CreateSpecificCulture("en-US"))), 0);

                                                                    vPlafondNominal = vPlafondNominal + vTotal;
                                                                }
                                                            }
                                                            else if (vValuation == "I1")
                                                            {

                                                                //Get Data 
                                                                whereClauses.Clear();
                                                                whereClauses.Add(new WhereClause
                                                                {
                                                                    FieldName = "WageType",
                                                                    Operator = WhereClauseOperator.Equal,
                                                                    TargetValue = vWageType
                                                                });
                                                                whereClauses.Add(new WhereClause
                                                                {
                                                                    FieldName = "StartDate",
                                                                    Operator = WhereClauseOperator.LessThanEqual,
                                                                    TargetValue = StartDate
                                                                });
                                                                whereClauses.Add(new WhereClause
                                                                {
                                                                    FieldName = "EndDate",
                                                                    Operator = WhereClauseOperator.GreaterThanEqual,
                                                                    TargetValue = StartDate
                                                                });
                                                                var resulTWTMapMasterClass = db.GetData("PHRPYCU0303", whereClauses);
                                                                //If Data not found continue for mapping not found
                                                                if (resulTWTMapMasterClass.Count() == 0)
                                                                {
                                                                    continue;
                                                                }
                                                                else
                                                                {
                                                                    Dictionary<string, object> DataMap = resulTWTMapMasterClass.FirstOrDefault();
                                                                    decimal vValueWageamountWaget1 = (decimal)DataMap["Amount"];
                                                                    decimal resat = vNumberTemp * vValueWageamountWaget1;
                                                                    vPlafondNominal = vPlafondNominal + resat;
                                                                }

                                                            }
                                                            else if (vValuation == "I2")
                                                            {
                                                                whereClauses.Clear();
                                                                whereClauses.Add(new WhereClause
                                                                {
                                                                    FieldName = "WageType",
                                                                    Operator = WhereClauseOperator.Equal,
                                                                    TargetValue = vWageType
                                                                });
                                                                whereClauses.Add(new WhereClause
                                                                {
                                                                    FieldName = "StartDate",
                                                                    Operator = WhereClauseOperator.LessThanEqual,
                                                                    TargetValue = StartDate
                                                                });
                                                                whereClauses.Add(new WhereClause
                                                                {
                                                                    FieldName = "EndDate",
                                                                    Operator = WhereClauseOperator.GreaterThanEqual,
                                                                    TargetValue = StartDate
                                                                });
                                                                var resulTWTMapMasterRepeat = db.GetData("PHRPYCU0304", whereClauses);
                                                                //if mapping table is not found continue for mapping not found
                                                                if (resulTWTMapMasterRepeat.Count() == 0)
                                                                {
                                                                    continue;
                                                                }

                                                                var temp = resulTWTMapMasterRepeat.Where(a => a["PayrollType"].ToString() == vPayrollType ||
                                                                a["PayrollType"].ToString() == "*")
                                                                .Where(a => a["PayrollArea"].ToString() == vPayrollArea ||
                                                                a["PayrollArea"].ToString() == "*")
                                                                .Where(a => a["PayrollClass"].ToString() == vPayrollClass ||
                                                                a["PayrollClass"].ToString() == "*")
                                                                .Where(a => a["PayrollGrade"].ToString() == vPayrollGrade ||
                                                                a["PayrollGrade"].ToString() == "*");

                                                                if (temp.Count() == 0)
                                                                {
                                                                    continue;
                                                                }

                                                                Dictionary<string, object> DataMapRepeat = temp.FirstOrDefault();
                                                                decimal vValueWageamountWaget = (decimal)DataMapRepeat["Amount"];


                                                                decimal resat = vNumberTemp * vValueWageamountWaget;
                                                                vPlafondNominal = vPlafondNominal + resat;
                                                            }
                                                        }

                                                    }
                                                }
                                                decimal resultPlafond = vPlafondNominal * vNumber;
                                                itemPlafond.Add("Plafond", resultPlafond);
                                                itemPlafond.Add("PlafondRemain", resultPlafond);
                                                DataPlafond.Add(itemPlafond);
                                            }

                                        }
                                    }

                                }
                            }

                            #endregion
                        }
                    }

                    //Insert plafond check Plafond 0
                    List<Dictionary<string, object>> dataNew = new List<Dictionary<string, object>>();
                    // Rows are kept only for treatment types flagged Plafond "1". A row can be
                    // added once for every flagged entry of its treatment type.
                    if (DataPlafond.Count() > 0)
                    {
                        //PlafondCheck
                        whereClauses.Clear();
                        whereClauses.Add(new WhereClause
                        {
                            FieldName = "Plafond",
                            Operator = WhereClauseOperator.Equal,
                            TargetValue = "1"
                        });
                        //PlafondCheck
                        IEnumerable<Dictionary<string, object>> plafondCheck = db.GetData("PHRBNMEDTREATTYP", whereClauses);
                        foreach (var i in plafondCheck)
                        {

                            var tempCheckPlafond = DataPlafond.Where(a =>
                                                a["TreatmentType"].ToString() == i["TreatmentType"].ToString()
                                                );

                            dataNew.AddRange(tempCheckPlafond);

                        }

                    }


                    result.data = dataNew.Distinct().ToList();
                    DataPlafond = dataNew;

                } //end check 

            }


            return DataPlafond;

        } //CalculatePlafond()


        /// <summary>
        /// This fills CoverageByCompany on each Claim line in place. It works from the coverage
        /// rule for the cost type, the optional frequency limit and the employee's remaining
        /// allowance for the treatment type. Nothing is saved to the database.
        /// </summary>
        public void CalculateClaim(
            string EmployeeID,
            string TreatmentType,
            string FamilyCategory,
            string StartDate,
            string EndDate,
            List<Dictionary<string, object>> Claim
            )
        {

            #region Declaration
            List<WhereClause> whereClauses = new List<WhereClause>();
            IDatabase db = DatabaseFactory.Create();
            int z = 0;
            // This holds the running allowance balance shared across all lines of one call. It is
            // zero until z marks it as loaded.
            decimal balancePlafond = 0;

            #endregion Declaration


            try
            {

                whereClauses.Clear();
                whereClauses.Add(new WhereClause
                {
                    FieldName = "EmployeeID",
                    Operator = WhereClauseOperator.Equal,
                    TargetValue = EmployeeID
                });
                whereClauses.Add(new WhereClause
                {
                    FieldName = "TreatmentType",
                    Operator = WhereClauseOperator.Equal,
                    TargetValue = TreatmentType
                });
                // These are the allowance rows for the employee and treatment type across all
                // periods. The first one supplies the starting balance.
                IEnumerable<Dictionary<string, object>> data1 = db.GetData("PHRPA0041", whereClauses);

                whereClauses.Clear();
                whereClauses.Add(new WhereClause
                {
                    FieldName = "EmployeeID",
                    Operator = WhereClauseOperator.Equal,
                    TargetValue = EmployeeID
                });
                whereClauses.Add(new WhereClause
                {
                    FieldName = "StartDate",
                    Operator = WhereClauseOperator.LessThanEqual,
                    TargetValue = StartDate
                });
                whereClauses.Add(new WhereClause
                {
                    FieldName = "EndDate",
                    Operator = WhereClauseOperator.GreaterThanEqual,
                    TargetValue = StartDate
                });

                IEnumerable<Dictionary<string, object>> data3 = db.GetData("PHRPA0003", whereClauses);

                // With no payroll assignment on StartDate, nothing is calculated and every line
                // keeps its incoming CoverageByCompany.
                if (data3.Count() == 0)
                {
                    return;

                }

                Dictionary<string, object> t = data3.FirstOrDefault();

                string vPayrollType = t["PayrollType"].ToString();
                string vPayrollArea = t["PayrollArea"].ToString();
                string vPayrollClass = t["PayrollClass"].ToString();
                string vPayrollGrade = t["PayrollGrade"].ToString();

                foreach (var item2 in Claim)
                {

                    string vCostType = item2["CostType"].ToString();
                    // TotalAmount must parse as a decimal. A blank or non-numeric value throws,
                    // and the catch passes the error on to the caller.
                    decimal vCostBySelf = decimal.Parse(item2["TotalAmount"].ToString());

                    whereClauses.Clear();
                    whereClauses.Add(new WhereClause
                    {
                        FieldName = "TreatmentType",
                        Operator = WhereClauseOperator.Equal,
                        TargetValue = TreatmentType
                    });
                    whereClauses.Add(new WhereClause
                    {
                        FieldName = "CostType",
                        Operator = WhereClauseOperator.Equal,
                        TargetValue = vCostType
                    });
                    whereClauses.Add(new WhereClause
                    {
                        FieldName = "MedicalFamily",
                        Operator = WhereClauseOperator.Equal,
                        TargetValue = FamilyCategory
                    });
                    whereClauses.Add(new WhereClause
                    {
                        FieldName = "StartDate",
                        Operator = WhereClauseOperator.LessThanEqual,
                        TargetValue = StartDate
                    });
                    whereClauses.Add(new WhereClause
                    {
                        FieldName = "EndDate",
                        Operator = WhereClauseOperator.GreaterThanEqual,
                        TargetValue = StartDate
                    });

                    IEnumerable<Dictionary<string, object>> data0 = db.GetData("PHRBNMEDTREATCOVER", whereClauses);

                    // When no coverage rule exists for this cost type, family and date, the
                    // company pays nothing for the line.
                    if (data0.Count() == 0)
                    {

                        item2["CoverageByCompany"] = 0;
                        continue;
                    }

                    data0 = data0
                       .Where(a => a["PayType"].ToString() ==
                                       vPayrollType ||
                                       a["PayType"].ToString() == "*")
                       .Where(a => a["PayArea"].ToString() ==
                           vPayrollArea ||
                           a["PayArea"].ToString() == "*")
                       .Where(a => a["PayClass"].ToString() ==
                           vPayrollClass ||
                           a["PayClass"].ToString() == "*")
                       .Where(a => a["PayGrade"].ToString() ==
                           vPayrollGrade ||
                           a["PayGrade"].ToString() == "*");

                    // The payroll filters can remove every row here. The line then has no rule
                    // either, and the company pays nothing for it.
                    Dictionary<string, object> item1 = data0.FirstOrDefault();
                    if (item1 == null)
                    {
                        item2["CoverageByCompany"] = 0;
                        continue;
                    }

                    decimal vCostBySelfCalculate = decimal.Parse(item1["CovCompanyInLimit"].ToString());
                    decimal vCostByCompanyCalculate = decimal.Parse(item1["CovCompanyOverLimit"].ToString());
                    decimal vTransactionLimit = decimal.Parse(item1["TransactionLimit"].ToString());
                    decimal vTransactionFrequency = decimal.Parse(item1["TransactionFrequency"].ToString());
                    // TransactionPeriod is read as a number of days. When it is nonzero, the claim
                    // count covers only a window reaching back from StartDate. When it is zero,
                    // the count covers every claim of this treatment type.
                    decimal vTransactionPeriod = decimal.Parse(item1["TransactionPeriod"].ToString());


                    // A frequency of zero means unlimited, so the counting queries are skipped.
                    if (vTransactionFrequency != 0)
                    {
                        int vf = 0;
                        if (vTransactionPeriod != 0)
                        {
                            double vPeriod = 0;
                            double.TryParse(vTransactionPeriod.ToString(), out vPeriod);
                            DateTime tempStartDate = DateConverter.Instance.DateStrDB8ToDatetime(StartDate);
                            // Example: a StartDate of 20240209 with a period of 30 gives a window
                            // edge of 20240110. Headers starting on or after that date and ending
                            // by EndDate are counted.
                            DateTime tempEndDate = tempStartDate.AddDays(-vPeriod);
                            string tempDateEnd = DateConverter.Instance.DatetimeToDateStrDB8(tempEndDate);

                            whereClauses.Clear();

                            whereClauses.Add(new WhereClause
                            {
                                FieldName = "EmployeeID",
                                Operator = WhereClauseOperator.Equal,
                                TargetValue = EmployeeID
                            });
                            whereClauses.Add(new WhereClause
                            {
                                FieldName = "TreatmentType",
                                Operator = WhereClauseOperator.Equal,
                                TargetValue = TreatmentType
                            });
                            whereClauses.Add(new WhereClause
                            {
                                FieldName = "StartDate",
                                Operator = WhereClauseOperator.GreaterThanEqual,
                                TargetValue = tempDateEnd
                            });
                            whereClauses.Add(new WhereClause
                            {
                                FieldName = "EndDate",
                                Operator = WhereClauseOperator.LessThanEqual,
                                TargetValue = EndDate
                            });
                            IEnumerable<Dictionary<string, object>> data00 = db.GetData("PHRPA0042", whereClauses);

                            foreach (var items in data00)
                            {
                                whereClauses.Clear();
                                whereClauses.Add(new WhereClause
                                {
                                    FieldName = "EmployeeID",
                                    Operator = WhereClauseOperator.Equal,
                                    TargetValue = EmployeeID
                                });
                                whereClauses.Add(new WhereClause
                                {
                                    FieldName = "HeaderSequence",
                                    Operator = WhereClauseOperator.Equal,
                                    TargetValue = (int)items["HeaderSequence"]
                                });
                                whereClauses.Add(new WhereClause
                                {
                                    FieldName = "CostType",
                                    Operator = WhereClauseOperator.Equal,
                                    TargetValue = vCostType
                                });
                                whereClauses.Add(new WhereClause
                                {
                                    FieldName = "StartDate",
                                    Operator = WhereClauseOperator.GreaterThanEqual,
                                    TargetValue = tempDateEnd
                                });
                                whereClauses.Add(new WhereClause
                                {
                                    FieldName = "EndDate",
                                    Operator = WhereClauseOperator.LessThanEqual,
                                    TargetValue = EndDate
                                });
                                IEnumerable<Dictionary<string, object>> data00Dtl = db.GetData("PHRPA0043", whereClauses);
                                vf = vf + data00Dtl.Count();
                            }
                        }
                        else
                        {
                            whereClauses.Clear();
                            whereClauses.Add(new WhereClause
                            {
                                FieldName = "EmployeeID",
                                Operator = WhereClauseOperator.Equal,
                                TargetValue = EmployeeID
                            });
                            whereClauses.Add(new WhereClause
                            {
                                FieldName = "TreatmentType",
                                Operator = WhereClauseOperator.Equal,
                                TargetValue = TreatmentType
                            });
                            IEnumerable<Dictionary<string, object>> data00 = db.GetData("PHRPA0042", whereClauses);

                            foreach (var items in data00)
                            {
                                whereClauses.Clear();
                                whereClauses.Add(new WhereClause
                                {
                                    FieldName = "EmployeeID",
                                    Operator = WhereClauseOperator.Equal,
                                    TargetValue = EmployeeID
                                });
                                whereClauses.Add(new WhereClause
                                {
                                    FieldName = "HeaderSequence",
                                    Operator = WhereClauseOperator.Equal,
                                    TargetValue = (int)items["HeaderSequence"]
                                });
                                whereClauses.Add(new WhereClause
                                {
                                    FieldName = "CostType",
                                    Operator = WhereClauseOperator.Equal,
                                    TargetValue = vCostType
                                });

                                IEnumerable<Dictionary<string, object>> data00Dtl = db.GetData("PHRPA0043", whereClauses);
                                vf = vf + data00Dtl.Count();
                            }
                        }

                        // Lines whose counted uses already exceed TransactionFrequency are
                        // skipped. They keep whatever CoverageByCompany they arrived with, because
                        // nothing is written to them here.
                        if (vf > vTransactionFrequency)
                        {
                            continue;
                        }

                    }

                    // CovCompanyInLimit is applied below the limit, or always when the limit is 0
                    // (no limit), and CovCompanyOverLimit at or above it. Example: TotalAmount
                    // 400, limit 1000 and 80% gives 320. TotalAmount 1500, limit 1000 and 50%
                    // gives 500, always based on the limit, not on the amount.
                    if (vCostBySelf < vTransactionLimit || vTransactionLimit == 0)
                    {
                        decimal resultPrice = vCostBySelf * (vCostBySelfCalculate / 100);


                        if (data1.Count() == 0)
                        {
                            item2["CoverageByCompany"] = resultPrice;
                            continue;
                        }
                        else
                        {
                            Dictionary<string, object> tempPlafond = data1.FirstOrDefault();

                            // The remaining balance is read from the first allowance row only
                            // once, on the first line that reaches here. Later lines draw down the
                            // running balancePlafond, so line order in Claim decides which lines
                            // get paid in full.
                            if (z == 0)
                            {
                                balancePlafond = (decimal)tempPlafond["PlafondRemain"];
                                z = z + 1;
                            }


                            // When the balance cannot cover the line, the line receives what is
                            // left and the balance drops to zero. Example: balance 100 and price
                            // 320 gives coverage 100.
                            if (balancePlafond < resultPrice)
                            {
                                item2["CoverageByCompany"] = balancePlafond;

                                // A balance already at zero is left at zero, so every later line
                                // in the batch gets zero coverage.
                                if (balancePlafond != 0)
                                    balancePlafond = balancePlafond - resultPrice;

                                if (balancePlafond < 0)
                                    balancePlafond = 0;

                            }
                            else
                            {

                                balancePlafond = balancePlafond - resultPrice;
                                item2["CoverageByCompany"] = resultPrice;

                            }


                        }

                    }
                    else
                    {

                        decimal resultPrice = vTransactionLimit * (vCostByCompanyCalculate / 100);

                        if (data1.Count() == 0)
                        {
                            item2["CoverageByCompany"] = resultPrice;
                            continue;
                        }
                        else
                        {
                            Dictionary<string, object> tempPlafond = data1.FirstOrDefault();

                            if (z == 0)
                            {
                                balancePlafond = (decimal)tempPlafond["PlafondRemain"];
                                z = z + 1;
                            }


                            // This follows the same balance rule as the within-limit branch,
                            // applied to the over-limit price.
                            if (balancePlafond < resultPrice)
                            {
                                item2["CoverageByCompany"] = balancePlafond;

                                if (balancePlafond != 0)
                                    balancePlafond = balancePlafond - resultPrice;

                                if (balancePlafond < 0)
                                    balancePlafond = 0;

                            }
                            else
                            {

                                balancePlafond = balancePlafond - resultPrice;


                                item2["CoverageByCompany"] = resultPrice;

                            }



                        }
                    }


                }

            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }

        } //CalculateClaim(string EmployeeID, string TreatmentType, string FamilyCategory, string StartDate, string EndDate, List<Dictionary<string, object>> Claim) 

        /// <summary>
        /// This syncs the claim lines like SaveDetailClaim, then deducts the change in
        /// CoverageByCompany (new lines in full, stored lines by their change, less deleted lines)
        /// from the remaining allowance in one step.
        /// </summary>
        public void SaveDetailClaim2(IDatabase db, String HeaderSeq,
            Dictionary<string, object> headerEntity, IEnumerable<Dictionary<string, object>> detail,
            UserData user, ref SolreraMessage errorMessage)
        {

            #region Declaration

            string tableName = "PHRPA0043";

            List<Dictionary<string, object>> delDetail = new List<Dictionary<string, object>>();
            List<Dictionary<string, object>> addDetail = new List<Dictionary<string, object>>();

            string vEmployeeID = headerEntity["EmployeeID"].ToString();
            string vInvoiceDate = headerEntity["InvoiceDate"].ToString();
            string vTreatmentType = headerEntity["TreatmentType"].ToString();
            string vMedicalFamily = headerEntity["MedicalFamily"].ToString();
            string vSolreraScheduleDate = headerEntity["StartDate"].ToString();

            decimal newCostBySelf = 0;

            List<WhereClause> whereClauses = new List<WhereClause>();

            #endregion Declaration

            #region data1

            whereClauses.Clear();

            whereClauses.Add(new WhereClause
            {
                FieldName = "EmployeeID",
                Operator = WhereClauseOperator.Equal,
                TargetValue = vEmployeeID
            });

            whereClauses.Add(new WhereClause
            {
                FieldName = "StartDate",
                Operator = WhereClauseOperator.LessThanEqual,
                TargetValue = vSolreraScheduleDate
            });
            whereClauses.Add(new WhereClause
            {
                FieldName = "EndDate",
                Operator = WhereClauseOperator.GreaterThanEqual,
                TargetValue = vSolreraScheduleDate
            });

            IEnumerable<Dictionary<string, object>> data2 = db.GetData("PHRPA0003", whereClauses);

            if (data2.Count() == 0)
            {
                return;
            }

            #endregion data1


            if (detail.Count() > 0)
            {

                #region existingData

                whereClauses.Clear();
                IEnumerable<Dictionary<string, object>> existingData = new List<Dictionary<string, object>>();

                whereClauses.Add(new WhereClause
                {
                    FieldName = "EmployeeID",
                    Operator = WhereClauseOperator.Equal,
                    TargetValue = vEmployeeID
                });

                whereClauses.Add(new WhereClause
                {
                    FieldName = "HeaderSequence",
                    Operator = WhereClauseOperator.Equal,
                    TargetValue = HeaderSeq.ToString()
                });

                existingData = db.GetData(tableName, whereClauses);

                #endregion existingData


                #region sync data

                SolreraDataTable DataTable = new SolreraDataTable(db, tableName);
                DataTable.FieldStructure = db.GetTableStructure(tableName).ToList();

                foreach (var item in detail)
                {
                    item["EmployeeID"] = vEmployeeID;
                    // A new line counts in full, a line already stored only by its change.
                    newCostBySelf = newCostBySelf + decimal.Parse(item["CoverageByCompany"].ToString())
                        - existingData.Where(r => r["Sequence"].ToString() == item["Sequence"].ToString()).Sum(r => decimal.Parse(r["CoverageByCompany"].ToString()));
                }

                foreach (var item in detail)
                {
                    int chckDt = (from r in existingData
                                  where r["Sequence"].ToString() == item["Sequence"].ToString()
                                  select r).Count();
                    if (chckDt == 0)
                    {
                        addDetail.Add(item);
                    }
                }

                if (existingData.Count() > detail.Count() - addDetail.Count())
                {
                    foreach (var i in existingData)
                    {
                        int chkDt = (from r in detail
                                     where r["Sequence"].ToString() == i["Sequence"].ToString()
                                     select r).Count();
                        if (chkDt == 0)
                        {
                            delDetail.Add(i);
                            newCostBySelf = newCostBySelf - decimal.Parse(i["CoverageByCompany"].ToString());
                        }
                    }
                }

                #endregion sync data


                #region delete

                if (delDetail.Count() > 0)
                {
                    if (DataTable.DeleteDataRows != null)
                        DataTable.DeleteDataRows.Clear();
                    if (DataTable.UpdateDataRows != null)
                        DataTable.UpdateDataRows.Clear();
                    if (DataTable.NewDataRows != null)
                        DataTable.NewDataRows.Clear();

                    DataTable.DeleteDataRows = delDetail.ToList();
                    DataTable.SaveNonCommit();

                }

                #endregion delete


                #region update

                var updateData = detail.Where(x => x["HeaderSequence"].ToString() != "" || !string.IsNullOrWhiteSpace(x["HeaderSequence"].ToString()));

                if (updateData.Count() > 0)
                {
                    if (DataTable.DeleteDataRows != null)
                        DataTable.DeleteDataRows.Clear();
                    if (DataTable.UpdateDataRows != null)
                        DataTable.UpdateDataRows.Clear();
                    if (DataTable.NewDataRows != null)
                        DataTable.NewDataRows.Clear();

                    foreach (var item1 in updateData)
                    {
                        Func<Dictionary<string, object>, bool> query1 = null;

                        #region update

                        if (item1.ContainsKey("ChangeBy"))
                        {
                            item1["ChangeBy"] = user.UserName;
                        }

                        if (item1.ContainsKey("ChangeDate"))
                        {
                            item1["ChangeDate"] = DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now);
                        }

                        #endregion update

                        #region delete status true

                        decimal vCostBySelf =
                            item1.Where(a => a.Key == "CoverageByCompany").Count() > 0
                                    ? decimal.Parse(item1["CoverageByCompany"].ToString())
                                    : 0;

                        query1 =
                           x => x["Sequence"].ToString() == item1["Sequence"].ToString();

                        decimal vCostBeforeDel = Convert.ToDecimal(existingData.First(query1)["CoverageByCompany"].ToString());
                        decimal resetCostBySelf = vCostBeforeDel - vCostBySelf;

                        #endregion delete status true
                    }

                    DataTable.UpdateDataRows = updateData.ToList();
                    DataTable.SaveNonCommit();
                }

                #endregion update


                #region insert

                if (addDetail.Count() > 0)
                {
                    if (DataTable.DeleteDataRows != null)
                        DataTable.DeleteDataRows.Clear();
                    if (DataTable.UpdateDataRows != null)
                        DataTable.UpdateDataRows.Clear();
                    if (DataTable.NewDataRows != null)
                        DataTable.NewDataRows.Clear();

                    #region addData
                    foreach (var _data in addDetail)
                    {
                        if (_data.ContainsKey("EmployeeID"))
                        {
                            _data["EmployeeID"] = headerEntity["EmployeeID"].ToString();
                        }

                        if (_data.ContainsKey("HeaderSequence"))
                        {
                            _data["HeaderSequence"] = HeaderSeq;
                        }

                        if (_data.ContainsKey("CreateBy"))
                        {
                            _data["CreateBy"] = user.UserName;
                        }

                        if (_data.ContainsKey("CreateDate"))
                        {
                            _data["CreateDate"] = DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now);
                        }

                        if (_data.ContainsKey("ChangeBy"))
                        {
                            _data["ChangeBy"] = user.UserName;
                        }

                        if (_data.ContainsKey("ChangeDate"))
                        {
                            _data["ChangeDate"] = DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now);
                        }
                    }
                    #endregion addData

                    DataTable.NewDataRows = addDetail.ToList();
                    DataTable.SaveNonCommit();
                }

                #endregion insert

                #region Plafond

                Dictionary<string, object> tempRemainPlafond1 = GetPlafondMedical(db,
                   vEmployeeID,
                   vInvoiceDate,
                   vTreatmentType,
                   vMedicalFamily).FirstOrDefault();

                if (tempRemainPlafond1 != null)
                {

                    List<Dictionary<string, object>> updatePlf = new List<Dictionary<string, object>>();

                    decimal vBalancePlafond = decimal.Parse(tempRemainPlafond1["PlafondRemain"].ToString());


                    decimal vPlafondUsed = 0;

                    decimal newBalPlafond = vBalancePlafond - newCostBySelf;
                    vPlafondUsed = decimal.Parse(tempRemainPlafond1["Plafond"].ToString()) - newBalPlafond;

                    // The remaining balance never goes below zero. When it would, used is set to
                    // the full Plafond.
                    if (newBalPlafond < 0)
                    {
                        newBalPlafond = 0;
                        vPlafondUsed = decimal.Parse(tempRemainPlafond1["Plafond"].ToString());
                    }

                    tempRemainPlafond1["PlafondRemain"] = newBalPlafond;
                    tempRemainPlafond1["PlafondUsed"] = vPlafondUsed;


                    updatePlf.Add(tempRemainPlafond1);

                    SolreraDataTable dt4 = new SolreraDataTable(db, "PHRPA0041");
                    dt4.FieldStructure = db.GetTableStructure("PHRPA0041").ToList();

                    if (dt4.DeleteDataRows != null)
                        dt4.DeleteDataRows.Clear();
                    if (dt4.UpdateDataRows != null)
                        dt4.UpdateDataRows.Clear();
                    if (dt4.NewDataRows != null)
                        dt4.NewDataRows.Clear();
                    dt4.UpdateDataRows = updatePlf.ToList();
                    dt4.SaveNonCommit();

                }

                #endregion Plafond
            }

        }

        /// <summary>
        /// This splits DataCostType per cost type into lines still allowed under
        /// TransactionFrequency and lines over it. Allowed lines go to result.data. Descriptions of
        /// refused lines are listed in a MEDOVER message, and success is false.
        /// </summary>
        public void CekCostTypeFrequency(
            string EmployeeID,
            string StartDate,
            string MedicalFamily,
            string TreatmentType,
            List<Dictionary<string, object>> DataCostType,
            string LangID,
            string Action,
            ref Core.Application.Message.SolreraResult result)
        {


            IDatabase db = DatabaseFactory.Create();
            List<WhereClause> whereClauses = new List<WhereClause>();
            List<Dictionary<string, object>> result2 = new List<Dictionary<string, object>>();
            try
            {
                string message1 = "";
                string message = "";

                #region Get Payroll Data

                string queryMedBenType = @" SELECT DISTINCT
                  md2.CompanyID,
                  md3.PayrollType,
                  md3.PayrollArea,
                  md3.PayrollClass,
                  md3.PayrollGrade
          FROM    dbo.PHRPA0002 AS md2 WITH ( NOLOCK )
                  LEFT JOIN dbo.PHRPA0003 AS md3 WITH ( NOLOCK ) ON md2.EmployeeID = md3.EmployeeID
          WHERE   md2.EmployeeID = '" + EscapeSqlValue(EmployeeID) + @"'
                  AND md2.EmployeeStatus = '01'
                  AND md2.StartDate <= '" + EscapeSqlValue(StartDate) + @"'
                  AND md2.EndDate >= '" + EscapeSqlValue(StartDate) + @"'";

                var dtg = db.GetDataDictionaryByQuery(queryMedBenType, ref message);

                #endregion Get Payroll Data 
                if (dtg.Count() > 0)
                {

                    Dictionary<string, object> dtg1 = dtg.FirstOrDefault();


                    string tempQuery = @"SELECT  *
        FROM    dbo.PHRBNMEDTREATCOVER AS p WITH ( NOLOCK )
        WHERE   ( p.CompanyID = '*'
                  OR p.CompanyID = '" + EscapeSqlValue(dtg1["CompanyID"]) + @"'
                )
                AND (p.PayArea='*' OR p.PayArea='" + EscapeSqlValue(dtg1["PayrollArea"]) + @"')
                AND (p.PayType ='*' OR p.PayType ='" + EscapeSqlValue(dtg1["PayrollType"]) + @"')
                AND (p.PayClass='*' OR p.PayClass='" + EscapeSqlValue(dtg1["PayrollClass"]) + @"')
                AND (p.PayGrade='*' OR p.PayGrade='" + EscapeSqlValue(dtg1["PayrollGrade"]) + @"')
                AND (p.TreatmentType IN ('" + EscapeSqlValue(TreatmentType) + @"'))
               AND (p.MedicalFamily IN ('"
               + EscapeSqlValue(MedicalFamily) + "'))";

                    var data = db.GetDataDictionaryByQuery(tempQuery, ref message);
                    if (data.Count() > 0)
                    {
                        foreach (var itemData in data)
                        {
                            int vTransactionFrequency = 0;
                            if (itemData["TransactionFrequency"].ToString() != "")
                                vTransactionFrequency = int.Parse(itemData["TransactionFrequency"].ToString());

                            if (vTransactionFrequency != 0)
                            {
                                double vTransactionPeriod = 0;
                                double.TryParse(itemData["TransactionPeriod"].ToString(), out vTransactionPeriod);

                                // The look-back window is TransactionPeriod + 1 days before
                                // StartDate. Example: a period of 30 from 20240131 gives 20231231.
                                DateTime pastDate = DateConverter.Instance.DateStrDB8ToDatetime(StartDate).AddDays(-vTransactionPeriod - 1);

                                var tempDate = DateConverter.Instance.DatetimeToDateStrDB8(pastDate);

                                #region GetMedical Value
                                whereClauses.Clear();
                                whereClauses.Add(new WhereClause
                                {
                                    FieldName = "Parameter",
                                    Operator = WhereClauseOperator.Equal,
                                    TargetValue = "PHRBNMED_CLAIM_REJECT"
                                });
                                var PCMEPGENPARAM = db.GetData("PCMEPGENPARAM", whereClauses);

                                string value1 = PCMEPGENPARAM.FirstOrDefault()["Value1"].ToString();

                                #endregion GetMedical Value

                                whereClauses.Clear();
                                whereClauses.Add(new WhereClause
                                {
                                    FieldName = "EmployeeID",
                                    Operator = WhereClauseOperator.Equal,
                                    TargetValue = EmployeeID
                                });

                                whereClauses.Add(new WhereClause
                                {
                                    FieldName = "StartDate",
                                    Operator = WhereClauseOperator.GreaterThanEqual,
                                    TargetValue = tempDate
                                });

                                whereClauses.Add(new WhereClause
                                {
                                    FieldName = "EndDate",
                                    Operator = WhereClauseOperator.LessThanEqual,
                                    TargetValue = StartDate
                                });

                                // Every status of the comma-separated reject list is excluded.
                                foreach (string rejectStatus in value1.Split(','))
                                    whereClauses.Add(new WhereClause
                                    {
                                        FieldName = "ClaimStatus",
                                        Operator = WhereClauseOperator.NotEqual,
                                        TargetValue = rejectStatus
                                    });

                                var Header = db.GetData("phrpa0042", whereClauses);

                                IEnumerable<Dictionary<string, object>> q1 = new List<Dictionary<string, object>>();
                                IEnumerable<Dictionary<string, object>> Detail = new List<Dictionary<string, object>>();

                                bool isActive = true;
                                // When no claims fall in the window, the claims covering StartDate
                                // are counted instead.
                                if (Header.Count() == 0)
                                {
                                    whereClauses.Clear();
                                    whereClauses.Add(new WhereClause
                                    {
                                        FieldName = "EmployeeID",
                                        Operator = WhereClauseOperator.Equal,
                                        TargetValue = EmployeeID
                                    });

                                    whereClauses.Add(new WhereClause
                                    {
                                        FieldName = "StartDate",
                                        Operator = WhereClauseOperator.LessThanEqual,
                                        TargetValue = StartDate
                                    });

                                    whereClauses.Add(new WhereClause
                                    {
                                        FieldName = "EndDate",
                                        Operator = WhereClauseOperator.GreaterThanEqual,
                                        TargetValue = StartDate
                                    });

                                    foreach (string rejectStatus in value1.Split(','))
                                        whereClauses.Add(new WhereClause
                                        {
                                            FieldName = "ClaimStatus",
                                            Operator = WhereClauseOperator.NotEqual,
                                            TargetValue = rejectStatus
                                        });

                                    Detail = db.GetData("phrpa0042", whereClauses);
                                }
                                else
                                {
                                    isActive = false;
                                }

                                if (isActive == true)
                                {
                                    string newDat = "";
                                    int HeadCount = 0;
                                    foreach (var _data2 in Detail)
                                    {
                                        if (HeadCount == 0)
                                        {

                                            newDat = "'" + EscapeSqlValue(_data2["HeaderSequence"]) + "'";

                                        }
                                        else
                                        {

                                            newDat = newDat + ",'" + EscapeSqlValue(_data2["HeaderSequence"]) + "'";

                                        }

                                        HeadCount++;
                                    }

                                    if (newDat != "")
                                    {
                                        string Detail1 = " SELECT * FROM phrpa0043 where HeaderSequence IN (" + newDat + ")  AND EmployeeID=" + "'" + EscapeSqlValue(EmployeeID) + "'";
                                        q1 = db.GetDataDictionaryByQuery(Detail1, ref message);
                                    }
                                }
                                else
                                {
                                    string newDat = "";
                                    int HeadCount = 0;
                                    foreach (var _data2 in Header)
                                    {
                                        if (HeadCount == 0)
                                        {

                                            newDat = "'" + EscapeSqlValue(_data2["HeaderSequence"]) + "'";

                                        }
                                        else
                                        {

                                            newDat = newDat + ",'" + EscapeSqlValue(_data2["HeaderSequence"]) + "'";

                                        }

                                        HeadCount++;
                                    }

                                    string Detail1 = " SELECT * FROM phrpa0043 where HeaderSequence IN (" + newDat + ")  AND EmployeeID=" + "'" + EscapeSqlValue(EmployeeID) + "'";
                                    q1 = db.GetDataDictionaryByQuery(Detail1, ref message);
                                }

                                var needle = DataCostType.AsParallel().Where(x => x["CostType"].ToString() == itemData["CostType"].ToString()).Select(x => x);

                                var DTlCount = q1.Where(x => x["CostType"].ToString() == itemData["CostType"].ToString()).Select(x => x).Count();

                                // Action "0" checks every line against the limit. Otherwise, lines
                                // that already have a HeaderSequence are always kept and counted,
                                // so editing a saved claim does not refuse its own lines.
                                if (Action == "0")
                                {
                                    foreach (var item1 in needle)
                                    {
                                        // Example: a frequency of 2 with one prior use allows the
                                        // first matching line and refuses the second.
                                        if (DTlCount < vTransactionFrequency)
                                        {
                                            DTlCount = DTlCount + 1;
                                            result2.Add(item1);
                                        }
                                        else
                                        {
                                            string CostTypeQuery = "SELECT * FROM dbo.PHRBNMEDCOSTYP WHERE CostType='" + EscapeSqlValue(item1["CostType"].ToString()) + "'";

                                            var a = db.GetDataDictionaryByQuery(CostTypeQuery, ref message).FirstOrDefault();

                                            message1 = message1 + "," + a["CostTypeDesc"];

                                        }

                                    }


                                }
                                else
                                {

                                    foreach (var item1 in needle)
                                    {
                                        var cekdata = item1["HeaderSequence"].ToString();

                                        if (cekdata == "")
                                        {
                                            if (DTlCount < vTransactionFrequency)
                                            {
                                                DTlCount = DTlCount + 1;
                                                result2.Add(item1);
                                            }
                                            else
                                            {

                                                string CostTypeQuery = "SELECT * FROM dbo.PHRBNMEDCOSTYP WHERE CostType='" + EscapeSqlValue(item1["CostType"].ToString()) + "'";

                                                var a = db.GetDataDictionaryByQuery(CostTypeQuery, ref message).FirstOrDefault();

                                                message1 = message1 + "," + a["CostTypeDesc"];
                                            }

                                        }
                                        else
                                        {
                                            result2.Add(item1);
                                            DTlCount = DTlCount + 1;

                                        }
                                    }

                                }

                            }

                            else
                            {
                                var needle2 = DataCostType.AsParallel().Where(x => x["CostType"].ToString() == itemData["CostType"].ToString()).Select(x => x);

                                foreach (var item1 in needle2)
                                {
                                    result2.Add(item1);
                                }


                            }



                        }


                    }

                }

                result.success = true;
                if (message1 != "")
                {
                    result.message = Core.Application.Message.GetMessage.GetMessageWithParam("MEDOVER", LangID, message1);
                    result.success = false;
                }


                if (result2.Count() > 0)
                {
                    result.data = result2;
                }



            }

            catch (Exception ex)
            {
                result.success = false;
                result.message = new SolreraMessage { type = MessageType.Error, text = ex.Message };
            }

        }

        #region MassUpdateClaimStatus

        /// <summary>
        /// Method for updating multiple claim's status. This modify also change plafond caused by new claim status
        /// </summary>
        /// <param name="ClaimStatus"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public SolreraResult MassUpdateClaimStatus(String ClaimStatus, IEnumerable<Dictionary<string, object>> data, string Token)
        {
            SolreraResult result = new SolreraResult();
            SolreraMessage errorMessage = new SolreraMessage();

            List<WhereClause> whereClauses = new List<WhereClause>();
            IDatabase db = DatabaseFactory.Create();

            try
            {
                foreach (var item in data)
                {
                    whereClauses.Clear();
                    errorMessage = new SolreraMessage();

                    // The status and change fields are removed and added again so that Add does
                    // not throw on existing keys. ClaimStatus then carries the new value into
                    // SaveClaim.
                    item.Remove("ClaimStatus");
                    item.Remove("ChangeDate");
                    item.Remove("ChangeBy");

                    IEnumerable<Dictionary<string, object>> temp0 = new List<Dictionary<string, object>>();
                    IEnumerable<Dictionary<string, object>> data1 = new List<Dictionary<string, object>>();

                    item.Add("ClaimStatus", ClaimStatus);
                    item.Add("ChangeDate", "");
                    item.Add("ChangeBy", "");
                    temp0 = temp0.Concat(new[] { item });

                    whereClauses.Add(new WhereClause
                    {
                        FieldName = "EmployeeID",
                        Operator = WhereClauseOperator.Equal,
                        TargetValue = item["EmployeeID"].ToString()
                    });
                    whereClauses.Add(new WhereClause
                    {
                        FieldName = "HeaderSequence",
                        Operator = WhereClauseOperator.Equal,
                        TargetValue = item["HeaderSequence"].ToString()
                    });
                    data1 = db.GetData("PHRPA0043", whereClauses);

                    // Claims with no stored lines are skipped without message.
                    if (data1.Count() > 0)
                    {
                        // Each claim is saved in its own SaveClaim transaction, so earlier claims
                        // stay committed when a later one fails. Each claim gets an errorMessage
                        // of its own.
                        SaveClaim(db, temp0, data1, ActionSave.Edit, false, false, Token, ref errorMessage);

                        if (!string.IsNullOrEmpty(errorMessage.text))
                        {
                            result.message = errorMessage;
                            result.success = false;
                            continue;
                        }
                    }
                }
                result.success = result.message == null;
            }
            catch (Exception ex)
            {
                errorMessage.type = Core.Application.Message.MessageType.Error;
                errorMessage.text = ex.Message;
                result.message = errorMessage;
            }

            return result;
        }

        #endregion MassUpdateClaimStatus

        /// <summary>
        /// Check if Employee has Related MD
        /// </summary>
        /// <param name="db"></param>
        /// <param name="EmployeeID"></param>
        /// <param name="user"></param>
        /// <returns></returns>
        public SolreraResult CheckRelatedMD(IDatabase db,
            string EmployeeID,
            UserData user,
            string StartDate)
        {


            SolreraResult result = new SolreraResult();

            result.success = true;

            #region checkMD


            List<WhereClause> whereClauses = new List<WhereClause>();
            whereClauses.Add(new WhereClause
            {
                FieldName = "StartDate",
                Operator = WhereClauseOperator.LessThanEqual,
                TargetValue = StartDate
            });
            whereClauses.Add(new WhereClause
            {
                FieldName = "EndDate",
                Operator = WhereClauseOperator.GreaterThanEqual,
                TargetValue = StartDate
            });
            whereClauses.Add(new WhereClause
            {
                FieldName = "EmployeeID",
                Operator = WhereClauseOperator.Equal,
                TargetValue = EmployeeID
            });

            var ph = db.GetData("PHRPA0040", whereClauses);

            if (ph.Count() == 0)
            {
                result.success = false;

                SolreraMessage warningMessage = Core.Application.Message.GetMessage.Get("MEDMD", user.LangId);

                result.message = warningMessage;

            }

            #endregion checkMD

            return result;

        } //CheckRelatedMD()

    }
}
