/*
 * Handles medical claims that are charged against a per-employee allowance (plafond), kept as
 * master headers in PHRPA0040 and balance rows in PHRPA0041. SaveClaim opens a transaction, checks
 * that a master covers the claim date and that the balance can take the header's
 * CoverageByCompany, then runs SaveHeaderClaim (the PHRPA0042 header plus an optional PHRPA0005
 * posting) and SaveDetailClaim (PHRPA0043 line sync and balance moves). DeleteClaim reverses a
 * claim, and the plafond methods maintain the allowance tables. CalculatePlafond, CalculateClaim
 * and CekCostTypeFrequency compute values without saving. Rows travel as string-keyed
 * dictionaries, and helper writes use SaveNonCommit inside the caller's transaction.
 */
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
    /// <summary>
    /// The class holds no fields, so every method works only through the IDatabase it is given or
    /// creates with DatabaseFactory.Create, and through the dictionaries passed in. Those
    /// dictionaries are changed in place. SaveHeaderClaim writes HeaderSequence into the header
    /// rows, SaveDetailClaim and CRUDDetail stamp the line rows, and CalculateClaim sets
    /// CoverageByCompany on each line, so callers see those edits after the call returns.
    /// </summary>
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

            // The cast with as yields null when db is not a DatabaseBase. The property access just
            // below then throws NullReferenceException outside the try, so no errorMessage is set
            // and no transaction exists to close. The result declared here only carries the
            // outcome of CheckRelatedMD.
            SolreraResult result = new SolreraResult();
            (db as DatabaseBase).EnableTransaction = true;
            // Stays empty until the header save begins. Failures in the checks before it therefore
            // produce an exception message with no prefix at all.
            string stage = "";

            #endregion Declaration

            // Everything from BeginTransaction onward runs inside this try, and the finally below
            // chooses between commit and close. Each branch that rejects the claim only sets
            // errorMessage. That alone is what keeps the commit from running, since no branch
            // returns early.
            try
            {

                // The balance expected after this claim's company share is taken. It is declared
                // here only so the allowance check further down can test it against zero.
                decimal newPlafond = 0;

                (db as DatabaseBase).Database.BeginTransaction();

                // The user is passed on to the save helpers, which write user.UserName into
                // CreateBy and ChangeBy. Its LangId selects the language of the MEDMD message when
                // the master check fails.
                UserData user = UserData.GetByToken(Token);


                // Only the first header row is read for the checks. An empty Header makes _data
                // null, the indexer on the next line then throws NullReferenceException, and the
                // catch reports it with an empty stage.
                Dictionary<string, object> _data = Header.FirstOrDefault();


                // The claim needs an allowance master in PHRPA0040 whose StartDate to EndDate
                // period contains the claim's StartDate. Without one, the else branch at the end
                // returns MEDMD and nothing is written, because the transaction is closed without
                // a commit.
                result = CheckRelatedMD(db, _data["EmployeeID"].ToString(), user, _data["StartDate"].ToString());


                if (result.success)
                {
                    #region Define param

                    // Each read needs the key to exist, or KeyNotFoundException is thrown. It also
                    // needs a non-null value, because ToString is called on it. Both failures land
                    // in the catch before any write.
                    string vEmployeeID = _data["EmployeeID"].ToString();
                    string vInvoiceDate = _data["InvoiceDate"].ToString();
                    string vTreatmentType = _data["TreatmentType"].ToString();
                    string vMedicalFamily = _data["MedicalFamily"].ToString();
                    string vCoverageByCompany = _data["CoverageByCompany"].ToString();
                    string vSolreraScheduleDate = _data["StartDate"].ToString();
                    bool vplafondStatus = true;


                    // A blank CoverageByCompany counts as zero. Any other text that decimal.Parse
                    // rejects throws FormatException and ends in the catch with an empty stage.
                    if (string.IsNullOrWhiteSpace(vCoverageByCompany))
                        vCoverageByCompany = "0";

                    decimal decCoverageByCompany = decimal.Parse(vCoverageByCompany);

                    #endregion Define param

                    #region "Plafond Validation"



                    // The balance row is looked up by InvoiceDate, while the master check above
                    // and the treatment rule below use StartDate. GetPlafondMedical matches
                    // masters whose period contains the date it is given. Only the first returned
                    // row is used, and null means the employee has no balance row for this
                    // treatment type and medical family.
                    Dictionary<string, object> masterPlafondData = GetPlafondMedical(db,
                        vEmployeeID,
                        vInvoiceDate,
                        vTreatmentType,
                        vMedicalFamily).FirstOrDefault();

                    // The treatment type rule must be valid on StartDate. Its StartDate must be on
                    // or before the claim's StartDate, and its EndDate on or after it. The first
                    // condition matches the treatment type exactly.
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

                    // Rules come back as dictionaries, and the rule's Plafond field is compared as
                    // text in the decision below.
                    IEnumerable<Dictionary<string, object>> paramPlafond = db.GetData("PHRBNMEDTREATTYP", whereClauses);
                    Dictionary<string, object> paramPlafondItem;

                    // Decides whether the claim may go on. No rule valid on StartDate gives false
                    // and the BNNOPLAF message. A rule whose Plafond is "0" gives true, with or
                    // without a balance row. Any other Plafond value gives true only when a
                    // balance row was found.
                    if (paramPlafond.Count() > 0)
                    {
                        paramPlafondItem = paramPlafond.FirstOrDefault();
                        // The test is a plain string comparison, so only the exact text "0" marks
                        // a treatment type without an allowance limit. A value written as "0.00"
                        // takes the else path and then needs a balance row.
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

                        // Defaults to "0" when no balance row exists. That can only reach this
                        // point for a rule whose Plafond is "0", and that case is overridden a few
                        // lines below anyway.
                        string tempRemainPlafond = "0";
                        if (masterPlafondData != null)
                        {
                            tempRemainPlafond = masterPlafondData["PlafondRemain"].ToString();
                        }

                        if (string.IsNullOrWhiteSpace(tempRemainPlafond))
                            tempRemainPlafond = "0";

                        decimal decRemainPlafond = decimal.Parse(tempRemainPlafond);
                        // Example: PlafondRemain 1000 and CoverageByCompany 300 give 700, and the
                        // save goes ahead. CoverageByCompany 1200 gives -200, and BNMINUS is
                        // returned without any write. Only the header's coverage is tested here;
                        // the line amounts are handled by SaveDetailClaim.
                        newPlafond = decRemainPlafond - decCoverageByCompany;


                        // This is the same rule row as paramPlafondItem. For a treatment type
                        // without a limit, the computed balance is replaced by a very large
                        // constant, so the test below passes whatever the coverage.
                        Dictionary<string, object> treatmentRule = paramPlafond.FirstOrDefault();
                        if (treatmentRule["Plafond"].ToString() == "0")
                        {
                            newPlafond = 99999999999999;
                        }

                        // Zero passes the test, so a claim that uses the balance up exactly is
                        // accepted.
                        if (newPlafond >=0)
                        {

                            // stage records the step reached, so an exception message starts with
                            // "Header" or "Detail" to show where it failed.
                            stage = "Header";

                            // Returns the header's sequence: a fresh one on Add, or the one sent
                            // in the header rows otherwise. On Add it also writes the new number
                            // into each header dictionary that has a HeaderSequence key, which
                            // _data can then carry to the line save.
                            string HeaderSeq = SaveHeaderClaim(db,
                                Header,
                                action,
                                user,
                                Token,
                                ref errorMessage);

                            stage = "Detail";

                            // SaveHeaderClaim reports a failed save through errorMessage rather
                            // than by an exception. The lines are saved only when that message is
                            // still empty after the header step.
                            if (errorMessage.text == "" || errorMessage.text == null)
                            {
                                // _data is passed as the header, so its InvoiceDate,
                                // TreatmentType, MedicalFamily, ClaimStatus and StartDate drive
                                // the line sync, the cover rules and every balance move in
                                // SaveDetailClaim.
                                SaveDetailClaim(db, HeaderSeq, _data, Detail, user, ref errorMessage);
                                stage = "Done";
                                // Any message from the line step cancels the whole claim, header
                                // and posting included, because all these writes sit in the same
                                // transaction.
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

                            // The rejections use different message keys. BNMINUS marks a balance
                            // that would fall below zero. BNNOPLAF, with the treatment type as
                            // parameter, marks a missing usable rule or balance row. MEDMD marks a
                            // missing allowance master for the date.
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
                    // The MEDMD message is fetched again in the user's language, rather than taken
                    // from the result of CheckRelatedMD.
                    SolreraMessage solreraMessage = Core.Application.Message.GetMessage.Get("MEDMD", user.LangId);
                    errorMessage = solreraMessage;
                }

            }
            catch (Exception ex)
            {

                // The stage text is joined to the message with no separator, so a parse failure
                // during the line save reads "Detail" followed directly by the exception text. The
                // rollback here runs before the finally, which then skips the commit because the
                // text is now set.
                errorMessage.type = Core.Application.Message.MessageType.Error;
                errorMessage.text = stage + ex.Message;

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
        /// Saves the claim header and, when the treatment type has a coverage wage type, a one-day
        /// PHRPA0005 posting of the company share. It returns the header sequence. The result is an
        /// empty string when nothing was saved because errorMessage already had text or the posting
        /// failed. Exceptions are recorded in errorMessage and then thrown again for SaveClaim's
        /// catch.
        /// </summary>
        public string SaveHeaderClaim(IDatabase db,
         IEnumerable<Dictionary<string, object>> data,
         ActionSave action,
         UserData user,
         String Token,
         ref SolreraMessage errorMessage)
        {
            #region Declaration

            // Remains empty unless the header save step below is reached.
            string HeaderSequence = "";
            string tableNameMR = "PHRPA0042";

            #endregion Declaration

            try
            {

                #region get header data

                // The field and key structures are read from the database and handed to
                // SetDataEntityTimeConstraint. That call saves the header rows with StartDate and
                // EndDate as their validity fields.
                SolreraDataTable DataTableMR = new SolreraDataTable(db, tableNameMR);

                List<TableStructure> FieldStructureMR = DataTableMR.FieldStructure = db.GetTableStructure(tableNameMR).ToList();
                List<TableKey> KeyStructureMR = db.GetTableKey(tableNameMR).ToList();

                #endregion get header data

                // Only the first dictionary supplies the values used for the posting and for the
                // new sequence, but every dictionary in data is saved as a header row.
                Dictionary<string, object> _data = data.FirstOrDefault();

                // A message already present on entry makes the method save nothing and return the
                // empty sequence.
                if (errorMessage.text == "" || errorMessage.text == null)
                {

                    #region Declaration

                    List<WhereClause> whereClauses = new List<WhereClause>();

                    string vEmployeeID = _data["EmployeeID"].ToString();
                    string vTreatmentType = _data["TreatmentType"].ToString();
                    // Coverage, treatment type and status read here decide whether a posting is
                    // made. Each key must be present.
                    string vCoverageByCompany = _data["CoverageByCompany"].ToString();
                    string vClaimStatus = _data["ClaimStatus"].ToString();


                    // As in SaveClaim, a blank coverage counts as zero, which also means no
                    // posting is made below.
                    if (string.IsNullOrWhiteSpace(vCoverageByCompany))
                        vCoverageByCompany = "0";

                    decimal decCoverageByCompany = decimal.Parse(vCoverageByCompany);

                    #endregion Declaration

                    whereClauses.Clear();
                    whereClauses.Add(new WhereClause
                    {
                        FieldName = "TreatmentType",
                        Operator = WhereClauseOperator.Equal,
                        TargetValue = vTreatmentType
                    });

                    // Unlike the check in SaveClaim, this rule lookup has no date filter. The
                    // first row for the treatment type is used, whatever its validity period.
                    IEnumerable<Dictionary<string, object>> paramPlafond = db.GetData("PHRBNMEDTREATTYP", whereClauses);

                    // A posting needs both a treatment rule and a company share above zero. A
                    // claim the company pays nothing for never creates one.
                    if (paramPlafond.Count() > 0 && decCoverageByCompany > 0)
                    {

                        string vWageTypeCoverage = paramPlafond.FirstOrDefault()["WageTypeCoverage"].ToString();

                        // An empty WageTypeCoverage on the rule turns the posting off for that
                        // treatment type.
                        if (vWageTypeCoverage != "")
                        {

                            // Only ClaimStatus "03" or "04" creates or changes a posting. Any
                            // other status goes straight to the header save.
                            if (vClaimStatus == "03" || vClaimStatus == "04")
                            {


                                #region Saving ECM

                                string tableName = "PHRPA0005";

                                // The posting has its own data table and structures, separate from
                                // those of the header table.
                                SolreraDataTable DataTableECM = new SolreraDataTable(db, tableName);
                                List<TableStructure> FieldStructureECM = DataTableECM.FieldStructure = db.GetTableStructure(tableName).ToList();
                                List<TableKey> KeyStructureECM = db.GetTableKey(tableName).ToList();

                                List<Dictionary<string, object>> ecmRows = new List<Dictionary<string, object>>();
                                Dictionary<string, object> ecmRow = new Dictionary<string, object>();

                                // The posting is dated on PaidDate as both start and end, so _data
                                // must carry PaidDate whenever a posting is made. DeleteClaimData
                                // finds the posting again by this same date.
                                string vStartDate = _data["PaidDate"].ToString();

                                ecmRow.Add("StartDate", vStartDate);
                                ecmRow.Add("EndDate", vStartDate);
                                ecmRow.Add("EmployeeID", vEmployeeID);
                                ecmRow.Add("WageType", vWageTypeCoverage);
                                // Sequence, Number, Flag and Currency are the same for every
                                // posting. Amount is the header's full CoverageByCompany, not a
                                // sum of line amounts.
                                ecmRow.Add("Sequence", "1");
                                ecmRow.Add("Number", 1);
                                ecmRow.Add("Flag", "D");
                                ecmRow.Add("Amount", decCoverageByCompany);
                                ecmRow.Add("Currency", "IDR");
                                ecmRow.Add("CreateBy", user.UserName);
                                ecmRow.Add("CreateDate", DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now));
                                ecmRow.Add("ChangeBy", user.UserName);
                                ecmRow.Add("ChangeDate", DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now));

                                // For status "04" the action parameter itself becomes Update. That
                                // same variable drives the sequence step and the header save
                                // further down, so such a header never gets a new sequence and
                                // keeps the one sent in data.
                                if (vClaimStatus == "04")
                                {
                                    action = ActionSave.Update;
                                }

                                ecmRows.Add(ecmRow);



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

                                // Looks for an earlier posting that matches on employee, wage type
                                // and the exact one-day period.
                                IEnumerable<Dictionary<string, object>> existingECM = db.GetData(tableName, whereClauses);

                                // An existing entry of this employee for the same wage type and the
                                // same single-day period is edited rather than added. This way a
                                // repeated save does not post the amount twice.
                                ActionSave ecmAction = ActionSave.Add;
                                // Any match switches the posting to an edit, whatever the header's
                                // own action is.
                                if (existingECM.Count() > 0)
                                {
                                    ecmAction = ActionSave.Edit;
                                }


                                #endregion checkData

                                // The posting is saved with its own action, independent of the
                                // header's. Any problem it reports in errorMessage stops the
                                // header save below and leaves the returned sequence empty.
                                Data.Element.InsertData.SetDataEntityTimeConstraint(db,
                                DataTableECM,
                                tableName,
                                "StartDate",
                                "EndDate",
                                KeyStructureECM,
                                FieldStructureECM,
                                ecmRows,
                                ecmAction,
                                user,
                                Token,
                                false,
                                false,
                                ref errorMessage);

                                #endregion Saving ECM


                            }


                        }

                    }


                    // The header is saved only when the posting step, if any, left no message.
                    if (errorMessage.text == "" || errorMessage.text == null)
                    {
                        #region Create Header Sequence

                        if (action == ActionSave.Add)
                        {


                            // Example: a largest stored sequence of "7" gives "8", and an employee
                            // with no headers gets "0" from GetMaxHeaderSequence and so "1".
                            // int.Parse throws if the stored value is not an integer.
                            string tempMaxSequence = GetMaxHeaderSequence(db, tableNameMR, _data["EmployeeID"].ToString());
                            HeaderSequence = (int.Parse(tempMaxSequence) + 1).ToString();

                            // Writing the number into every header dictionary lets SaveClaim's
                            // _data and the header save below carry the same sequence.
                            foreach (var mod in data)
                            {
                                if (mod.ContainsKey("HeaderSequence"))
                                    mod["HeaderSequence"] = HeaderSequence;
                            }


                        }
                        else
                        {

                            // For any action other than Add, the sequence comes from the rows. If
                            // several carry one, the last wins. If none has the key, the method
                            // returns an empty string.
                            foreach (var mod in data)
                            {
                                if (mod.ContainsKey("HeaderSequence"))
                                    HeaderSequence = mod["HeaderSequence"].ToString();

                            }

                        }

                        #endregion Create Header Sequence


                        #region Plafond Validation

                            // The header rows go through the same time-constrained save as the
                            // posting. StartDate and EndDate are the validity fields, and errors
                            // come back in errorMessage.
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

                // The rethrown exception carries the innermost message up to two levels deep. An
                // exception wrapping one that wraps a third reports the third's message; one
                // wrapping a single inner exception reports the inner one's. The original
                // exception is not attached, so its stack trace is dropped.
                errorMessage.type = Core.Application.Message.MessageType.Error;
                errorMessage.text = ex.Message;

                throw new Exception(ex.InnerException == null ? ex.Message : ex.InnerException.InnerException == null ? ex.InnerException.Message : ex.InnerException.InnerException.Message);
            }

            return HeaderSequence;

        }

        #endregion SaveHeaderClaim

        #region SaveDetailClaim

        /// <summary>
        /// Syncs the request's lines with the stored PHRPA0043 lines of one header and moves the
        /// balance row by each change. Deleted lines return their company share, changed lines
        /// return the difference, and new lines take their share. A claim whose status is in the
        /// reject list gets the header's stored coverage back. Problems surface as exceptions;
        /// errorMessage is never set here.
        /// </summary>
        public void SaveDetailClaim(IDatabase db,
            String HeaderSeq,
            Dictionary<string, object> headerEntity,
            IEnumerable<Dictionary<string, object>> detail,
            UserData user,
            ref SolreraMessage errorMessage)
        {

            #region Declaration

            // Lines are read, deleted, updated and inserted in this table, keyed by EmployeeID,
            // HeaderSequence and Sequence.
            string tableName = "PHRPA0043";

            List<Dictionary<string, object>> delDetail = new List<Dictionary<string, object>>();
            List<Dictionary<string, object>> addDetail = new List<Dictionary<string, object>>();

            // These header fields must all be present in headerEntity. A missing key throws before
            // anything is written.
            string vEmployeeID = headerEntity["EmployeeID"].ToString();
            string vInvoiceDate = headerEntity["InvoiceDate"].ToString();
            string vTreatmentType = headerEntity["TreatmentType"].ToString();
            string vClaimStatus = headerEntity["ClaimStatus"].ToString();
            string vMedicalFamily = headerEntity["MedicalFamily"].ToString();
            string vSolreraScheduleDate = headerEntity["StartDate"].ToString();

            List<WhereClause> whereClauses = new List<WhereClause>();

            #endregion Declaration

            #region storedHeader

            // The stored header is read first, so that the reject step at the end can refund the
            // CoverageByCompany stored for it.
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

            Dictionary<string, object> storedHeader = db.GetData("PHRPA0042", whereClauses).FirstOrDefault();

            #endregion storedHeader

            #region payrollData

            whereClauses.Clear();

            whereClauses.Clear();
            // The payroll assignment valid on the claim's StartDate supplies PayrollType,
            // PayrollArea, PayrollClass and PayrollGrade. These select which cover rules apply.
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

            IEnumerable<Dictionary<string, object>> payrollData = db.GetData("PHRPA0003", whereClauses);

            #endregion payrollData

            // Without a payroll assignment the method returns at once with no message. SaveClaim
            // then commits the header, while the lines and the balance stay as they were.
            if (payrollData.Count() == 0)
            {
                return;

            }
            else
            {
                #region Define param

                // Only the first assignment is used when several cover the date.
                Dictionary<string, object> payroll = payrollData.FirstOrDefault();

                string vPayrollType = payroll["PayrollType"].ToString();
                string vPayrollArea = payroll["PayrollArea"].ToString();
                string vPayrollClass = payroll["PayrollClass"].ToString();
                string vPayrollGrade = payroll["PayrollGrade"].ToString();

                #endregion Define param

                #region detail

                whereClauses.Clear();
                IEnumerable<Dictionary<string, object>> coverRules = new List<Dictionary<string, object>>();

                // Cover rules are selected by treatment type, medical family and validity on
                // StartDate, then narrowed by payroll attributes below.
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

                coverRules = db.GetData("PHRBNMEDTREATCOVER", whereClauses);

                // Each payroll attribute must match exactly, or the rule must hold "*" for it.
                // Example: a rule with PayType "*" and PayArea "A1" applies to an employee in area
                // "A1" of any payroll type, but not to one in area "A2". The chained Where is lazy
                // and is evaluated again each time coverRules is enumerated.
                coverRules = coverRules.Where(a => a["PayType"].ToString() == vPayrollType || a["PayType"].ToString() == "*")
                            .Where(a => a["PayArea"].ToString() == vPayrollArea || a["PayArea"].ToString() == "*")
                            .Where(a => a["PayClass"].ToString() == vPayrollClass || a["PayClass"].ToString() == "*")
                            .Where(a => a["PayGrade"].ToString() == vPayrollGrade || a["PayGrade"].ToString() == "*");

                #endregion detail


                // With no lines in the request the method does nothing more. Stored lines are
                // kept, and the reject refund at the end is skipped too.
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

                    // All stored lines of this header. The sync below pairs them with request
                    // lines by Sequence, compared as text.
                    existingData = db.GetData(tableName, whereClauses);

                    #endregion existingData


                    #region sync data

                    // One data table object serves the delete, update and insert steps. Its row
                    // lists are cleared before each step, so rows from a previous step are not
                    // saved again.
                    SolreraDataTable DataTable = new SolreraDataTable(db, tableName);
                    DataTable.FieldStructure = db.GetTableStructure(tableName).ToList();


                    foreach (var item in detail)
                    {
                        int matchCount = (from r in existingData
                                      where r["Sequence"].ToString() == item["Sequence"].ToString()
                                      select r).Count();
                        if (matchCount == 0)
                        {
                            addDetail.Add(item);
                        }
                    }

                    // Stored lines missing from the request are treated as removed: there are some
                    // when more lines are stored than sent lines match them. A swap of one line
                    // for another removes the old one, and the allowance is refunded below.
                    if (existingData.Count() > detail.Count() - addDetail.Count())
                    {
                        foreach (var stored in existingData)
                        {
                            int matchCount = (from r in detail
                                         where r["Sequence"].ToString() == stored["Sequence"].ToString()
                                         select r).Count();
                            if (matchCount == 0)
                            {
                                delDetail.Add(stored);
                            }
                        }
                    }

                    #endregion sync data

                    #region delete

                    // Deleted lines are removed first, and their refunds follow in the same block.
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
                            // A line without a CoverageByCompany key counts as zero. A key with
                            // blank or non-numeric text throws FormatException.
                            decimal vCoverageByCompany = dtl.Where(a => a.Key == "CoverageByCompany").Count() > 0 ? decimal.Parse(dtl["CoverageByCompany"].ToString()) : 0;

                            // The refund needs a cover rule for the line's cost type. A deleted
                            // line whose cost type has none returns nothing to the balance.
                            IEnumerable<Dictionary<string, object>> paramPlafond =
                                coverRules.Where(a => a["CostType"].ToString() == dtl["CostType"].ToString());

                            if (paramPlafond.Count() > 0)
                            {

                                // The balance row is read again for each deleted line. A line for
                                // which none is found returns nothing.
                                Dictionary<string, object> masterPlafondData = GetPlafondMedical(db,
                                    vEmployeeID,
                                    vInvoiceDate,
                                    vTreatmentType,
                                    vMedicalFamily).FirstOrDefault();

                                if (masterPlafondData != null)
                                {

                                    // Only the first matching rule is used, and each of these
                                    // three fields must parse as a decimal.
                                    decimal TransactionLimit = decimal.Parse(paramPlafond.FirstOrDefault()["TransactionLimit"].ToString());
                                    decimal CovCompanyInLimit = decimal.Parse(paramPlafond.FirstOrDefault()["CovCompanyInLimit"].ToString());
                                    decimal CovCompanyOverLimit = decimal.Parse(paramPlafond.FirstOrDefault()["CovCompanyOverLimit"].ToString());


                                    // The returned amount is the company share that the cover rule
                                    // gives for the stored value. Example: CoverageByCompany 400,
                                    // TransactionLimit 1000 and CovCompanyInLimit 80 return 320.
                                    // CoverageByCompany 1500 with CovCompanyOverLimit 50 returns
                                    // 500, computed on the limit.
                                    if (vCoverageByCompany < TransactionLimit || TransactionLimit == 0)
                                    {
                                        vCoverageByCompany = vCoverageByCompany * (CovCompanyInLimit / 100);
                                    }
                                    else
                                    {
                                        vCoverageByCompany = TransactionLimit * (CovCompanyOverLimit / 100);
                                    }

                                    string tempRemainPlafond = masterPlafondData["PlafondRemain"].ToString();

                                    if (string.IsNullOrWhiteSpace(tempRemainPlafond))
                                        tempRemainPlafond = "0";


                                    // Example: PlafondRemain 1000 plus a refund of 320 gives 1320,
                                    // which is stored back as text.
                                    tempRemainPlafond =
                                        (decimal.Parse(tempRemainPlafond) + vCoverageByCompany)
                                        .ToString();

                                    if (masterPlafondData.ContainsKey("PlafondRemain"))
                                    {

                                        List<Dictionary<string, object>> updatePlf = new List<Dictionary<string, object>>();
                                        string vPlafond = masterPlafondData["Plafond"].ToString();

                                        masterPlafondData["PlafondRemain"] = tempRemainPlafond;
                                        // PlafondUsed is recomputed from the total rather than
                                        // adjusted. Example: Plafond 2000 and the new remain of
                                        // 1320 give 680 used.
                                        masterPlafondData["PlafondUsed"] = (decimal.Parse(vPlafond) - decimal.Parse(tempRemainPlafond)).ToString();

                                        updatePlf.Add(masterPlafondData);

                                        // Each balance change is written as an update of the row
                                        // read from GetPlafondMedical, through a fresh data table
                                        // for PHRPA0041.
                                        SolreraDataTable dtPlafond = new SolreraDataTable(db, "PHRPA0041");
                                        dtPlafond.FieldStructure = db.GetTableStructure("PHRPA0041").ToList();

                                        if (dtPlafond.DeleteDataRows != null)
                                            dtPlafond.DeleteDataRows.Clear();
                                        if (dtPlafond.UpdateDataRows != null)
                                            dtPlafond.UpdateDataRows.Clear();
                                        if (dtPlafond.NewDataRows != null)
                                            dtPlafond.NewDataRows.Clear();
                                        dtPlafond.UpdateDataRows = updatePlf.ToList();
                                        dtPlafond.SaveNonCommit();

                                    }
                                }
                            }
                        }

                        #endregion Reset Plafond

                    }

                    #endregion delete


                    #region update

                    // Lines sent with a nonblank HeaderSequence are treated as stored lines to
                    // update, and lines sent without one are left to the insert step. The filter
                    // is lazy and is enumerated again by the Count, the loop and ToList below.
                    var updateData = detail.Where(x => x["HeaderSequence"].ToString() != "" || !string.IsNullOrWhiteSpace(x["HeaderSequence"].ToString()));

                    if (updateData.Count() > 0)
                    {

                        if (DataTable.DeleteDataRows != null)
                            DataTable.DeleteDataRows.Clear();
                        if (DataTable.UpdateDataRows != null)
                            DataTable.UpdateDataRows.Clear();
                        if (DataTable.NewDataRows != null)
                            DataTable.NewDataRows.Clear();

                        // ChangeBy and ChangeDate are stamped only on rows that already have those
                        // keys.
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

                            decimal vCoverageBefore = 0;

                            // The same rule as for deleted lines applies: no key counts as zero,
                            // and blank text throws.
                            decimal vCoverageByCompany = row.Where(a => a.Key == "CoverageByCompany").Count() > 0 ? decimal.Parse(row["CoverageByCompany"].ToString()) : 0;

                            IEnumerable<Dictionary<string, object>> paramPlafond = coverRules.Where(a => a["CostType"].ToString() == row["CostType"].ToString());

                            // A line whose cost type has no cover rule is still updated, but its
                            // change never reaches the balance.
                            if (paramPlafond.Count() > 0)
                            {
                                decimal TransactionLimit = decimal.Parse(paramPlafond.FirstOrDefault()["TransactionLimit"].ToString());
                                decimal CovCompanyInLimit = decimal.Parse(paramPlafond.FirstOrDefault()["CovCompanyInLimit"].ToString());
                                decimal CovCompanyOverLimit = decimal.Parse(paramPlafond.FirstOrDefault()["CovCompanyOverLimit"].ToString());


                                if (vCoverageByCompany < TransactionLimit || TransactionLimit == 0)
                                {
                                    vCoverageByCompany = vCoverageByCompany * (CovCompanyInLimit / 100);
                                }
                                else
                                {
                                    vCoverageByCompany = TransactionLimit * (CovCompanyOverLimit / 100);
                                }

                                // The stored version of the line is found by Sequence. First
                                // throws InvalidOperationException if the table holds no line with
                                // that Sequence.
                                Dictionary<string, object> existingRow = existingData.Where(a => a["Sequence"].ToString() == row["Sequence"].ToString()).First();
                                vCoverageBefore = decimal.Parse(existingRow["CoverageByCompany"].ToString());
                                // The stored CoverageByCompany goes through the same coverage rule,
                                // and the difference of the two company shares is returned to the
                                // balance. Example: stored share 500 and new share 400 gives 100
                                // back; a line saved again unchanged gives 0.
                                vCoverageBefore = vCoverageBefore < TransactionLimit || TransactionLimit == 0
                                    ? vCoverageBefore * (CovCompanyInLimit / 100)
                                    : TransactionLimit * (CovCompanyOverLimit / 100);
                                decimal resetCoverage = vCoverageBefore - vCoverageByCompany;

                                // The balance row is read again for every updated line that has a
                                // rule. A missing row leaves the balance alone.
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


                                    // Example: PlafondRemain 700 with a resetCoverage of 100 gives
                                    // 800. A share that grows gives a negative resetCoverage and
                                    // lowers the balance.
                                    tempRemainPlafond =
                                        (decimal.Parse(tempRemainPlafond) + resetCoverage)
                                        .ToString();

                                    if (masterPlafondData.ContainsKey("PlafondRemain"))
                                    {

                                        List<Dictionary<string, object>> updatePlf = new List<Dictionary<string, object>>();
                                        string vPlafond = masterPlafondData["Plafond"].ToString();

                                        masterPlafondData["PlafondRemain"] = tempRemainPlafond;
                                        masterPlafondData["PlafondUsed"] = (decimal.Parse(vPlafond) - decimal.Parse(tempRemainPlafond)).ToString();

                                        updatePlf.Add(masterPlafondData);

                                        SolreraDataTable dtPlafond = new SolreraDataTable(db, "PHRPA0041");
                                        dtPlafond.FieldStructure = db.GetTableStructure("PHRPA0041").ToList();

                                        if (dtPlafond.DeleteDataRows != null)
                                            dtPlafond.DeleteDataRows.Clear();
                                        if (dtPlafond.UpdateDataRows != null)
                                            dtPlafond.UpdateDataRows.Clear();
                                        if (dtPlafond.NewDataRows != null)
                                            dtPlafond.NewDataRows.Clear();
                                        dtPlafond.UpdateDataRows = updatePlf.ToList();
                                        dtPlafond.SaveNonCommit();

                                    }

                                }

                            }

                            #endregion check existing

                        }

                        // The updated rows are saved only after all balance moves for them,
                        // carrying their new ChangeBy and ChangeDate stamps.
                        DataTable.UpdateDataRows = updateData.ToList();
                        DataTable.SaveNonCommit();

                    }

                    #endregion update


                    #region insert

                    // New lines are completed with header values and stamps, take their share from
                    // the balance, and are then saved together.
                    if (addDetail.Count() > 0)
                    {

                        if (DataTable.DeleteDataRows != null)
                            DataTable.DeleteDataRows.Clear();
                        if (DataTable.UpdateDataRows != null)
                            DataTable.UpdateDataRows.Clear();
                        if (DataTable.NewDataRows != null)
                            DataTable.NewDataRows.Clear();

                        foreach (var row in addDetail)
                        {

                            #region addData

                            if (row.ContainsKey("EmployeeID"))
                            {
                                // A new line's EmployeeID and HeaderSequence are set to the
                                // header's, so it belongs to the header just saved. Only keys
                                // already present in the row are set.
                                row["EmployeeID"] = headerEntity["EmployeeID"].ToString();
                            }

                            if (row.ContainsKey("HeaderSequence"))
                            {
                                row["HeaderSequence"] = HeaderSeq;
                            }

                            if (row.ContainsKey("CreateBy"))
                            {
                                row["CreateBy"] = user.UserName;
                            }

                            if (row.ContainsKey("CreateDate"))
                            {
                                row["CreateDate"] = DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now);
                            }

                            if (row.ContainsKey("ChangeBy"))
                            {
                                row["ChangeBy"] = user.UserName;
                            }

                            if (row.ContainsKey("ChangeDate"))
                            {
                                row["ChangeDate"] = DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now);
                            }

                            #endregion addData

                            //plafond calculation

                            #region existing data

                            decimal vCoverageByCompany = 0;

                            // The same rule as above applies: no key counts as zero, and blank
                            // text throws.
                            vCoverageByCompany = row.Where(a => a.Key == "CoverageByCompany").Count() > 0 ? decimal.Parse(row["CoverageByCompany"].ToString()) : 0;


                            IEnumerable<Dictionary<string, object>> paramPlafond =
                                coverRules.Where(a => a["CostType"].ToString() == row["CostType"].ToString());

                            // A new line whose cost type has no cover rule, or for which no
                            // balance row exists, is saved without touching the balance.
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


                                    // The share is computed with the same rule as the refunds
                                    // above. Example: 400 under a limit of 1000 at 80 percent
                                    // takes 320.
                                    if (vCoverageByCompany < TransactionLimit || TransactionLimit == 0)
                                    {
                                        vCoverageByCompany = vCoverageByCompany * (CovCompanyInLimit / 100);
                                    }
                                    else
                                    {
                                        vCoverageByCompany = TransactionLimit * (CovCompanyOverLimit / 100);
                                    }

                                    string tempRemainPlafond = masterPlafondData["PlafondRemain"].ToString();

                                    if (string.IsNullOrWhiteSpace(tempRemainPlafond))
                                        tempRemainPlafond = "0";

                                    // The share is subtracted with no lower bound applied at this
                                    // step. Example: PlafondRemain 1000 less a share of 320 gives
                                    // 680, and PlafondUsed becomes Plafond minus 680.
                                    tempRemainPlafond =
                                        (decimal.Parse(tempRemainPlafond) - vCoverageByCompany)
                                        .ToString();

                                    if (masterPlafondData.ContainsKey("PlafondRemain"))
                                    {

                                        List<Dictionary<string, object>> updatePlf = new List<Dictionary<string, object>>();
                                        string vPlafond = masterPlafondData["Plafond"].ToString();

                                        masterPlafondData["PlafondRemain"] = tempRemainPlafond;
                                        masterPlafondData["PlafondUsed"] = (decimal.Parse(vPlafond) - decimal.Parse(tempRemainPlafond)).ToString();

                                        updatePlf.Add(masterPlafondData);

                                        SolreraDataTable dtPlafond = new SolreraDataTable(db, "PHRPA0041");
                                        dtPlafond.FieldStructure = db.GetTableStructure("PHRPA0041").ToList();

                                        if (dtPlafond.DeleteDataRows != null)
                                            dtPlafond.DeleteDataRows.Clear();
                                        if (dtPlafond.UpdateDataRows != null)
                                            dtPlafond.UpdateDataRows.Clear();
                                        if (dtPlafond.NewDataRows != null)
                                            dtPlafond.NewDataRows.Clear();
                                        dtPlafond.UpdateDataRows = updatePlf.ToList();
                                        dtPlafond.SaveNonCommit();

                                    }



                                }


                            }


                            #endregion existing data



                        }

                        // Rows are saved with NewDataRows after their balance moves, all in one
                        // SaveNonCommit.
                        DataTable.NewDataRows = addDetail.ToList();
                        DataTable.SaveNonCommit();

                    }

                    #endregion insert

                    #region Rejected claim

                    // The general parameter PHRBNMED_CLAIM_REJECT lists, in Value1, the claim
                    // statuses whose coverage goes back to the balance.
                    whereClauses.Clear();
                    whereClauses.Add(new WhereClause
                    {
                        FieldName = "Parameter",
                        Operator = WhereClauseOperator.Equal,
                        TargetValue = "PHRBNMED_CLAIM_REJECT"
                    });
                    IEnumerable<Dictionary<string, object>> genParam = db.GetData("PCMEPGENPARAM", whereClauses);

                    if (genParam.Count() > 0)
                    {
                        string value1 = genParam.FirstOrDefault()["Value1"].ToString();
                        // Value1 is split on commas without trimming. A list written as "05, 06"
                        // yields " 06", which does not equal "06".
                        string[] rejectStatus = value1.Split(new char[] { ',' }).ToArray();
                        IEnumerable<string> matchStatus = rejectStatus.Where(a => a == vClaimStatus);

                        // When the claim's status is in the list, the header's stored coverage is
                        // added back to the balance.
                        if (matchStatus.Count() > 0)
                        {
                            Dictionary<string, object> plafondData = GetPlafondMedical(db,
                                vEmployeeID,
                                vInvoiceDate,
                                vTreatmentType,
                                vMedicalFamily).FirstOrDefault();

                            // storedHeader is the header as read before this call's header save became
                            // visible to the query, depending on the data layer. When no header is
                            // found, nothing is refunded.
                            if (plafondData != null && storedHeader != null)
                            {
                                List<Dictionary<string, object>> updatePlf = new List<Dictionary<string, object>>();
                                string vPlafondRemain = plafondData["PlafondRemain"].ToString();
                                string vPlafondUsed = plafondData["PlafondUsed"].ToString();
                                string vCoverage = storedHeader["CoverageByCompany"].ToString();

                                // Example: PlafondRemain 500, PlafondUsed 1500 and a stored
                                // coverage of 300 give 800 remaining and 1200 used.
                                plafondData["PlafondRemain"] = (decimal.Parse(vCoverage) + decimal.Parse(vPlafondRemain)).ToString();
                                plafondData["PlafondUsed"] = (decimal.Parse(vPlafondUsed) - decimal.Parse(vCoverage)).ToString();

                                updatePlf.Add(plafondData);

                                // The refund is written as an update of the balance row, like the
                                // other balance moves.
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

            // SavePlafond saves the master header, and CRUDDetail syncs its balance rows, both in
            // one transaction. The outcome depends only on simulate and on exceptions: a message
            // that SavePlafond leaves in errorMessage without throwing does not stop the commit.
            try
            {
                (db as DatabaseBase).Database.BeginTransaction();

                UserData user = UserData.GetByToken(Token);
                // Only the first header row supplies the EmployeeID for the detail sync.
                Dictionary<string, object> _data = Header.FirstOrDefault();

                // For Add this returns the new sequence and writes it into the header
                // dictionaries. CRUDDetail below stamps the same value onto new detail rows.
                string HeaderSeq = SavePlafond(db,
                        Header,
                        action,
                        user,
                        Token,
                        ref errorMessage);

                // An empty Header leaves _data null, so this call throws NullReferenceException if
                // SavePlafond has not thrown already.
                CRUDDetail(db, _data["EmployeeID"].ToString(), HeaderSeq, "PHRPA0041", Detail, user, ref errorMessage);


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

                // Any exception rolls back both the header and the balance rows. Only its message
                // is kept.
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

            // Deletes the master header, and the balance rows under it, identified by the first
            // header row's EmployeeID and HeaderSequence. It then commits unless simulate is set.
            try
            {

                (db as DatabaseBase).Database.BeginTransaction();
                // The user is read, but DeletePlafond takes only the key values.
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
        /// Saves allowance master headers to PHRPA0040 and returns the header sequence. On Add it
        /// assigns a new one exactly as SaveHeaderClaim does for claims.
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

                // Structures are read the same way as for the claim header and handed to the
                // time-constrained save.
                SolreraDataTable DataTable = new SolreraDataTable(db, tableName);

                List<TableStructure> FieldStructure = DataTable.FieldStructure = db.GetTableStructure(tableName).ToList();
                List<TableKey> KeyStructure = db.GetTableKey(tableName).ToList();

                #endregion get header data

                Dictionary<string, object> _data = data.FirstOrDefault();

                if (action == ActionSave.Add)
                {
                    // Example: a largest stored sequence of "3" gives "4", and an employee with no
                    // masters gets "1".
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
                    // For other actions, the last row that has a HeaderSequence key supplies the
                    // value, and none gives an empty string.
                    foreach (var mod in data)
                    {
                        if (mod.ContainsKey("HeaderSequence"))
                            HeaderSequence = mod["HeaderSequence"].ToString();

                    }
                }


                // Save failures that do not throw come back in errorMessage. Exceptions are
                // recorded there too and rethrown by the catch below.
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
        /// Syncs the rows of one child table, selected by EmployeeID and HeaderSeq, with the
        /// request rows. Blank Sequences are filled in, request rows without a stored match are
        /// inserted, stored rows without a request match are deleted, and rows with a
        /// HeaderSequence are updated. It writes no balance and sets no errorMessage; failures are
        /// thrown.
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
                // An empty detail list leaves every stored row in place, so this method cannot
                // remove all rows of a header.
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

                    // The stored rows for the header, compared with the request rows by Sequence
                    // as text.
                    IEnumerable<Dictionary<string, object>> data = db.GetData(tableName, whereClauses);

                    SolreraDataTable DataTable = new SolreraDataTable(db, tableName);
                    DataTable.FieldStructure = db.GetTableStructure(tableName).ToList();

                    //Check Insert for new One
                    int seqnya = detail.Count();
                    // A blank Sequence gets a number counted up from the request size, and the
                    // counter advances for every row. Example: three rows with the second one
                    // blank give that row 4, since the counter starts at 3 and the first row moves
                    // it to 4.
                    foreach (var dtl in detail)
                    {
                        if (string.IsNullOrEmpty(Convert.ToString(dtl["Sequence"])))
                        {
                            dtl["Sequence"] = seqnya;
                        }

                        seqnya++;
                    }

                    foreach (var dtl in detail)
                    {


                        string tsequence = dtl["Sequence"].ToString();

                        // A row is new when no stored row has its Sequence, and that includes a
                        // row whose Sequence was just filled in above.
                        int matchCount = (from t in data
                                      where t["Sequence"].ToString() == tsequence
                                      select t)
                                        .Count();

                        if (matchCount == 0)
                        {
                            addDetail.Add(dtl);
                        }
                    }

                    //Check delete data
                    if (data.Count() > detail.Count() - addDetail.Count())
                    {
                        // Stored rows are checked for removal only when they outnumber the request
                        // rows that matched them. Each stored row whose Sequence no request row
                        // carries is then deleted.
                        foreach (var i in data)
                        {
                            string isequence = i["Sequence"].ToString();
                            int matchCount = (from t in detail
                                          where t["Sequence"].ToString() == isequence
                                          select t).Count();

                            if (matchCount == 0)
                            {
                                delDetail.Add(i);
                            }
                        }
                    }

                    //Delete
                    if (delDetail.Count() > 0)
                    {
                        // Deletes are saved first, then updates, then inserts, each from freshly
                        // cleared lists.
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
                    // Rows with a nonblank HeaderSequence are updated, stamped with ChangeBy and
                    // ChangeDate where those keys exist. The filter is lazy and runs again at
                    // ToList.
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
                                // HeaderSequence is stored as a long here. Convert.ToInt64 throws
                                // FormatException for a non-numeric sequence, such as the empty
                                // string SavePlafond returns when no row carries one.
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


                        // All new rows are saved together after their keys and stamps are set.
                        DataTable.NewDataRows = addDetail.ToList();
                        DataTable.SaveNonCommit();
                    }
                }
            }
            catch (Exception ex)
            {


                // Rethrows with the innermost message, up to two levels deep, the same way as
                // SaveHeaderClaim.
                throw new Exception(ex.InnerException == null ? ex.Message : ex.InnerException.InnerException == null ? ex.InnerException.Message : ex.InnerException.InnerException.Message);
            }
        }

        #endregion Delete Detail Claim Plafond Master

        #region Delete Claim Plafond Master

        /// <summary>
        /// Deletes the master header in PHRPA0040 and all balance rows in PHRPA0041 that share its
        /// EmployeeID and HeaderSequence. Either part is skipped when it finds no rows.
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

                // The master is read first, so the delete is given the stored rows themselves.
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


                // The same two conditions select the balance rows, so every treatment type and
                // medical family of that master is removed.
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

        /// <summary>
        /// Deletes a claim unless its stored status blocks it, in one transaction that is committed
        /// unless simulate is set. The first header row must carry StartDate, EndDate, EmployeeID
        /// and HeaderSequence, plus the other fields DeleteClaimData reads.
        /// </summary>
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

                // The stored header must match on all four fields, including both dates.
                var claimHeaders = db.GetData("PHRPA0042", whereClauses);
                bool isAllow = true;

                // No matching header makes FirstOrDefault return null. The indexer then throws
                // NullReferenceException, which is reported through the catch.
                string claimStatus = claimHeaders.FirstOrDefault()["ClaimStatus"].ToString();
                // Status "04" or "05" blocks deletion. The method then sets an error message and
                // neither commits nor rolls back, leaving the closing to the finally.
                if (claimStatus == "04" || claimStatus == "05")
                {
                    isAllow = false;

                }



                #endregion check Claim

                if (isAllow)
                {
                    // Receives the request's header row, not the stored one. The dates and
                    // PaidDate used to find payroll, rules and the posting therefore come from the
                    // request.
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

                // Any exception from the lookup or from DeleteClaimData rolls everything back and
                // keeps only its message.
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
        /// Removes a claim's lines with a refund of each line's company share, then its header,
        /// then the PHRPA0005 posting of the coverage wage type dated on PaidDate. headerEntity
        /// must hold EmployeeID, HeaderSequence, InvoiceDate, TreatmentType, MedicalFamily and
        /// StartDate, and PaidDate whenever the treatment type has a rule.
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

                // The stored lines are read before anything is deleted, and the refund loop below
                // works from this list.
                IEnumerable<Dictionary<string, object>> claimLines = db.GetData("PHRPA0043", whereClauses);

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

                IEnumerable<Dictionary<string, object>> payrollData = db.GetData("PHRPA0003", whereClauses);

                // Without a payroll assignment on StartDate, the method returns before any delete.
                // The lines, the header and the posting all stay, and DeleteClaim commits no
                // change.
                if (payrollData.Count() == 0)
                {
                    return;

                }

                #endregion Check if SOLRERA Data exists

                #region proceed

                // Only the first payroll assignment covering the date is used.
                Dictionary<string, object> payroll = payrollData.FirstOrDefault();

                vPayrollType = payroll["PayrollType"].ToString();
                vPayrollArea = payroll["PayrollArea"].ToString();
                vPayrollClass = payroll["PayrollClass"].ToString();
                vPayrollGrade = payroll["PayrollGrade"].ToString();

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

                IEnumerable<Dictionary<string, object>> coverRules = db.GetData("PHRBNMEDTREATCOVER", whereClauses);

                // Payroll attributes narrow the rules, with "*" as a wildcard, as in
                // SaveDetailClaim.
                coverRules = coverRules.Where(a => a["PayType"].ToString() ==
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

                if (claimLines.Count() > 0)
                {

                    #region "Proceed"

                    // Proceed Detail Item
                    SolreraDataTable dtLines = new SolreraDataTable(db, "PHRPA0043");
                    dtLines.FieldStructure =
                    db.GetTableStructure("PHRPA0043").ToList();

                    if (dtLines.DeleteDataRows != null)
                        dtLines.DeleteDataRows.Clear();
                    if (dtLines.UpdateDataRows != null)
                        dtLines.UpdateDataRows.Clear();
                    if (dtLines.NewDataRows != null)
                        dtLines.NewDataRows.Clear();

                    // All stored lines are deleted in one save before any refund is computed.
                    dtLines.DeleteDataRows = claimLines.ToList();
                    dtLines.SaveNonCommit();

                    foreach (var line in claimLines)
                    {

                        #region Reset Plafond

                        String costType = line["CostType"].ToString();
                        // Unlike the save path, the stored CoverageByCompany is parsed without a
                        // key check, so a missing or blank value throws.
                        decimal vCoverageByCompany = decimal.Parse(line["CoverageByCompany"].ToString());
                        IEnumerable<Dictionary<string, object>> paramPlafond =
                              coverRules
                                   .Where(a => a["CostType"].ToString() ==
                                        costType);

                        // A line refunds only when its cost type has a cover rule and a balance
                        // row exists.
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


                                // The refund is the company share the rule gives for the stored
                                // value. Example: stored 400 with limit 0 and CovCompanyInLimit 80
                                // gives 320, since a zero limit always uses the in-limit rate.
                                if (vCoverageByCompany < TransactionLimit || TransactionLimit == 0)
                                {
                                    vCoverageByCompany = vCoverageByCompany * (CovCompanyInLimit / 100);
                                }
                                else
                                {
                                    vCoverageByCompany = TransactionLimit * (CovCompanyOverLimit / 100);
                                }


                                // A balance row whose Plafond is the text "0" or blank is left
                                // unchanged.
                                if (masterPlafondData["Plafond"].ToString() != "0" && !string.IsNullOrWhiteSpace(masterPlafondData["Plafond"].ToString()))
                                {

                                    string tempRemainPlafond = masterPlafondData["PlafondRemain"].ToString();

                                    if (string.IsNullOrWhiteSpace(tempRemainPlafond))
                                        tempRemainPlafond = "0";

                                    tempRemainPlafond =
                                        (decimal.Parse(tempRemainPlafond) + vCoverageByCompany)
                                        .ToString();

                                    if (masterPlafondData.ContainsKey("PlafondRemain"))
                                    {

                                        List<Dictionary<string, object>> updatePlf = new List<Dictionary<string, object>>();
                                        string vPlafond = masterPlafondData["Plafond"].ToString();

                                        masterPlafondData["PlafondRemain"] = tempRemainPlafond;
                                        masterPlafondData["PlafondUsed"] = (decimal.Parse(vPlafond) - decimal.Parse(tempRemainPlafond)).ToString();

                                        updatePlf.Add(masterPlafondData);

                                        SolreraDataTable dtPlafond = new SolreraDataTable(db, "PHRPA0041");
                                        dtPlafond.FieldStructure = db.GetTableStructure("PHRPA0041").ToList();

                                        if (dtPlafond.DeleteDataRows != null)
                                            dtPlafond.DeleteDataRows.Clear();
                                        if (dtPlafond.UpdateDataRows != null)
                                            dtPlafond.UpdateDataRows.Clear();
                                        if (dtPlafond.NewDataRows != null)
                                            dtPlafond.NewDataRows.Clear();
                                        dtPlafond.UpdateDataRows = updatePlf.ToList();
                                        dtPlafond.SaveNonCommit();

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

                // The header rows are selected for deletion by this query.
                IEnumerable<Dictionary<string, object>> header = db.GetData("PHRPA0042", whereClauses);

                SolreraDataTable dtHeader = new SolreraDataTable(db, "PHRPA0042");
                dtHeader.FieldStructure = db.GetTableStructure("PHRPA0042").ToList();

                if (dtHeader.DeleteDataRows != null)
                    dtHeader.DeleteDataRows.Clear();
                if (dtHeader.UpdateDataRows != null)
                    dtHeader.UpdateDataRows.Clear();
                if (dtHeader.NewDataRows != null)
                    dtHeader.NewDataRows.Clear();

                // The header rows are deleted after the lines and their refunds.
                dtHeader.DeleteDataRows = header.ToList();
                dtHeader.SaveNonCommit();



                #endregion Proceed Header Item

                #region Check Saving ECM
                whereClauses.Clear();
                whereClauses.Add(new WhereClause
                {
                    FieldName = "TreatmentType",
                    Operator = WhereClauseOperator.Equal,
                    TargetValue = vTreatmentType
                });

                // The coverage wage type comes from the first rule for the treatment type, with no
                // date filter, the same lookup SaveHeaderClaim uses.
                var treatmentRule = db.GetData("PHRBNMEDTREATTYP", whereClauses);

                if (treatmentRule.Count() > 0)
                {
                    string vWageTypeCoverage = treatmentRule.FirstOrDefault()["WageTypeCoverage"].ToString();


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

                    // The posting is found by employee, wage type and the one-day PaidDate period.
                    var ecmRows = db.GetData("PHRPA0005", whereClauses);

                    // The posting is deleted only if one is found. A claim without a posting is
                    // not an error.
                    if (ecmRows.Count() > 0)
                    {
                        SolreraDataTable dtECM = new SolreraDataTable(db, "PHRPA0005");
                        dtECM.FieldStructure = db.GetTableStructure("PHRPA0005").ToList();

                        if (dtECM.DeleteDataRows != null)
                            dtECM.DeleteDataRows.Clear();
                        if (dtECM.UpdateDataRows != null)
                            dtECM.UpdateDataRows.Clear();
                        if (dtECM.NewDataRows != null)
                            dtECM.NewDataRows.Clear();

                        dtECM.DeleteDataRows = ecmRows.ToList();
                        dtECM.SaveNonCommit();
                    }

                    #endregion Delete ECM

                }



                #endregion Check Saving ECM

            }
            catch (Exception ex)
            {

                // Failures are rethrown with the innermost message, up to two levels deep, and
                // DeleteClaim then rolls back.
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
            // Builds and runs a text query that joins each allowance master with its balance rows.
            // The result is empty when no master of the employee covers date, or when the master
            // has no row for the treatment type and medical family.
            IEnumerable<Dictionary<string, object>> data = new List<Dictionary<string, object>>();

            // The database type from the SolreraDataAccess configuration section decides the table
            // hint. A missing section gives null here and a NullReferenceException before the try.
            DataConfigSection section = System.Configuration.ConfigurationManager.GetSection("SolreraDataAccess") as DataConfigSection;
            string _databaseType = section.DatabaseType.ToString();
            string nolock = string.Empty;
            if (_databaseType == "SQLServer")
            {
                // Only for SQL Server are both tables read with the nolock hint. Other database
                // types get the query without it.
                nolock = " WITH (nolock) ";
            }
            string message = string.Empty;

            #endregion Declaration
            try
            {

                    // In the template, {0} is the date, compared with the master's StartDate and
                    // EndDate, and {1} is the employee. {2} and {3} are the treatment type and
                    // medical family, matched on the balance rows in the join condition. Each row
                    // returned holds the master's dates and keys together with the Sequence,
                    // Plafond, PlafondRemain and PlafondUsed of one balance row.
                    string queryTemplate = " SELECT  a.StartDate ,    a.EndDate ,    a.EmployeeID ,    a.HeaderSequence ,    b.Sequence ,    b.TreatmentType,    b.Plafond,    b.PlafondRemain,    b.PlafondUsed,    b.MedicalFamily  FROM    PHRPA0040 a " + nolock + "   INNER JOIN PHRPA0041 b " + nolock + " ON a.EmployeeID = b.EmployeeID    AND a.HeaderSequence = b.HeaderSequence    AND b.TreatmentType = '{2}'    AND b.MedicalFamily = '{3}'  WHERE a.StartDate <= '{0}'  AND  a.EndDate >= '{0}'  AND  a.EmployeeID = '{1}' ";
                    // Every value is escaped before it is placed between the single quotes of the
                    // template.
                    string queryPlafond = string.Format(queryTemplate, EscapeSqlValue(date), EscapeSqlValue(EmployeeID), EscapeSqlValue(MedBenefitType),
                 EscapeSqlValue(MedicalFamily));
                    // The data layer reports query failures in message rather than by an
                    // exception.
                    data = db.GetDataDictionaryByQuery(queryPlafond, ref message);

                // A nonblank message is turned into an exception here, so callers never receive a
                // partial result with an error.
                if (!string.IsNullOrWhiteSpace(message))
                {
                    throw new Exception(message);
                }


            }
            catch (Exception ex)
            {

                // Rethrows a new exception with the same message and no inner exception.
                throw new Exception(ex.Message);
            }

            return data;
        }

        /// <summary>
        /// Escapes a value for use inside a quoted SQL literal
        /// </summary>
        private static string EscapeSqlValue(object value)
        {
            // Doubles each single quote, so the value stays inside its literal. Example: a'b
            // becomes a''b. A null value gives an empty string, since Convert.ToString returns an
            // empty string for null.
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
            // Returns the employee's largest HeaderSequence in the given table as text, or "0"
            // when no value comes back, so callers adding one start at 1.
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


            // The aggregate is requested as a field expression, and its alias Seq is the key read
            // below.
            IEnumerable<Dictionary<string, object>> getMaxID = db.GetData(tableName, maxField, conditions);

            if (getMaxID.Count() > 0)
            {
                Dictionary<string, object> maxID = getMaxID.ElementAt(0);
                // A blank Seq keeps the "0" default.
                if (!string.IsNullOrWhiteSpace(maxID["Seq"].ToString()))
                {
                    result = maxID["Seq"].ToString();
                }
            }


            return result;

        }


        #endregion

        /// <summary>
        /// Builds allowance rows for an employee as of StartDate. It makes one row per matching
        /// plafond rule for the family code "0001" and per rule for each family member's
        /// MedicalFamilyCode. Each row has Plafond and PlafondRemain set to the computed amount,
        /// PlafondUsed 0 and a blank Sequence. Rows whose treatment type is not marked with Plafond
        /// "1" are dropped at the end.
        /// </summary>
        public List<Dictionary<string, object>> CalculatePlafond(string EmployeeID, string StartDate, string EndDate, string HeaderSequence)
        {

            #region Declaration

            // result and _errorMessage stay local, so a failed lookup and a run with no rules both
            // reach the caller as an empty list.
            SolreraResult result = new SolreraResult();
            SolreraMessage _errorMessage = new SolreraMessage();
            // The method creates its own database object from the factory instead of taking one.
            IDatabase db = DatabaseFactory.Create();
            List<WhereClause> whereClauses = new List<WhereClause>();
            List<Dictionary<string, object>> DataPlafond = new List<Dictionary<string, object>>();

            result.success = true;

            #endregion Declaration

            //Calculate Plafond
            whereClauses.Clear();
            // The payroll assignment must be valid on StartDate, using the usual start on or
            // before and end on or after test.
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

            IEnumerable<Dictionary<string, object>> payrollData = db.GetData("PHRPA0003", whereClauses);

            // No payroll assignment on StartDate returns the empty list.
            if (payrollData.Count() == 0)
            {
                _errorMessage = Core.Application.Message.GetMessage.Get("PY0001", "");
                result.success = false;
                result.message = _errorMessage;
                return DataPlafond;

            }
            else
            {
                #region Define param

                Dictionary<string, object> payroll = payrollData.FirstOrDefault();

                string vPayrollType = payroll["PayrollType"].ToString();
                string vPayrollArea = payroll["PayrollArea"].ToString();
                string vPayrollClass = payroll["PayrollClass"].ToString();
                string vPayrollGrade = payroll["PayrollGrade"].ToString();

                #endregion Define param
                // The employee query reuses the EmployeeID and date conditions and adds
                // EmployeeStatus "01". Only an employee row with that status on StartDate lets the
                // calculation go on.
                whereClauses.Add(new WhereClause
                {
                    FieldName = "EmployeeStatus",
                    Operator = WhereClauseOperator.Equal,
                    TargetValue = "01"
                });
                // The first matching employee row supplies the CompanyID used to select rules.
                IEnumerable<Dictionary<string, object>> employeeData = db.GetData("PHRPA0002", whereClauses);
                if (employeeData.Count() == 0)
                {
                    _errorMessage = Core.Application.Message.GetMessage.Get("WZEMPNOFOUND", "");
                    result.success = false;
                    result.message = _errorMessage;
                    return DataPlafond;
                }
                else
                {
                    Dictionary<string, object> employee = employeeData.FirstOrDefault();
                    string vCompanyID = employee["CompanyID"].ToString();

                    #region "get Family Data"
                    whereClauses.Clear();
                    // All plafond rules are read with no conditions and then filtered in memory by
                    // company and payroll attributes, each matching exactly or by "*".
                    IEnumerable<Dictionary<string, object>> plafondRules = db.GetData("PHRBNMEDTREATPLAF", whereClauses);
                    plafondRules = plafondRules.Where(a => a["CompanyID"].ToString() ==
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

                    // Rules for the family code "0001" are applied once, without reading family
                    // members. Rules for other codes are applied per family member further down.
                    var employeeRules = plafondRules.Where(a => a["MedicalFamily"].ToString() == "0001");
                    if (employeeRules.Count() > 0)
                    {
                        foreach (var item in employeeRules)
                        {
                            #region Data

                            string vTreatmentType = item["TreatmentType"].ToString();
                            // PlafondCalculationType "1" takes a fixed amount from the rule. Any
                            // other value derives the amount from the employee's wage types.
                            bool isFixValue = item["PlafondCalculationType"].ToString() == "1";

                            //Check Insert to plafond Data
                            Dictionary<string, object> itemPlafond = new Dictionary<string, object>();
                            itemPlafond.Add("EmployeeID", EmployeeID);
                            itemPlafond.Add("HeaderSequence", HeaderSequence);
                            itemPlafond.Add("TreatmentType", vTreatmentType);
                            itemPlafond.Add("MedicalFamily", "0001");
                            itemPlafond.Add("PlafondUsed", 0);
                            // Every row starts with PlafondUsed 0 and a blank Sequence, and
                            // Plafond and PlafondRemain are added by whichever path computes the
                            // amount.
                            itemPlafond.Add("Sequence", "");

                            #endregion


                            //Calculation 
                            if (isFixValue)
                            {
                                // Example: FixedValue "1500000" and Number 2 give Plafond and
                                // PlafondRemain of 3000000. A FixedValue that does not parse
                                // leaves 0 through TryParse.
                                string iFixValue = item["FixedValue"].ToString();
                                decimal vFixValue = 0;
                                decimal.TryParse(iFixValue, out vFixValue);
                                // The explicit cast unboxes, so Number must be stored as a
                                // decimal. Any other boxed type throws InvalidCastException.
                                decimal vNumber = (decimal)item["Number"];

                                decimal resultPlafond = vFixValue * vNumber;
                                itemPlafond.Add("Plafond", resultPlafond);
                                itemPlafond.Add("PlafondRemain", resultPlafond);
                                DataPlafond.Add(itemPlafond);
                                continue;
                            }
                            else
                            {
                                // The base group names the wage types whose values are summed into
                                // the nominal amount.
                                string vWagetypeBase = item["WagetypeBase"].ToString();



                                //Resetting Variable
                                decimal vPlafondNominal = 0;

                                // A rule without a base wage type gives an allowance of 0, and the
                                // row is still returned.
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
                                    var cumulation = db.GetData("PHRPYCU0305", whereClauses);
                                    //If Cumulative not found set plafond with value 0
                                    if (cumulation.Count() == 0)
                                    {
                                        itemPlafond.Add("Plafond", vPlafondNominal);
                                        itemPlafond.Add("PlafondRemain", vPlafondNominal);
                                        DataPlafond.Add(itemPlafond);
                                        continue;
                                    }
                                    else
                                    {
                                        // Each wage type of the base group adds to the nominal
                                        // amount. A wage type is skipped when the employee has no
                                        // value for it on StartDate, when it has no valuation, or
                                        // when its valuation source is missing.
                                        foreach (var wageTypeRow in cumulation)
                                        {
                                            string vWageType = wageTypeRow["WageType"].ToString();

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

                                            // Only the first employee wage row valid on StartDate
                                            // is used.
                                            var wageData = db.GetData("PHRPA0004", whereClauses);

                                            if (wageData.Count() == 0)
                                            {
                                                continue;
                                            }
                                            else
                                            {
                                                Dictionary<string, object> wage = wageData.FirstOrDefault();
                                                string vAmount = wage["Amount"].ToString();
                                                // As with the rule's Number, the wage row's Number
                                                // must be stored as a decimal for this unboxing
                                                // cast.
                                                decimal vNumberTemp = (decimal)wage["Number"];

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

                                                // The valuation for the wage type valid on StartDate
                                                // decides where its amount comes from.
                                                var resultValuation = db.GetData("PHRPYCU0300", whereClauses);

                                                if (resultValuation.Count() == 0)
                                                {
                                                    continue;
                                                }
                                                else
                                                {
                                                    //Get Wagetype Valuation
                                                    Dictionary<string, object> valuationRow = resultValuation.FirstOrDefault();
                                                    string vValuation = valuationRow["Valuation"].ToString();

                                                    // Valuation "D" takes the amount stored on the
                                                    // employee's wage row. "I1" and "I2" take the amount
                                                    // from a mapping table instead. Any other valuation
                                                    // adds nothing.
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

                                                        // The payroll parameter valid on StartDate decides
                                                        // how the stored amount is read. Without it the wage
                                                        // type is skipped.
                                                        var resultPayrollParam = db.GetData("PHRPYCU0307", whereClauses);

                                                        //If encrypted Data setting is not found, index not found
                                                        if (resultPayrollParam.Count() == 0)
                                                        {
                                                            continue;
                                                        }
                                                        else
                                                        {
                                                            //Get Data to get value yes or no for encrypt
                                                            Dictionary<string, object> parItem = resultPayrollParam.FirstOrDefault();
                                                            string vValue = parItem["Value"].ToString();

                                                            // When the payroll parameter value is "1", the
                                                            // stored amount goes through SQLUtil.SDE before
                                                            // parsing; otherwise it is parsed as stored. Parsing
                                                            // uses en-US, so the decimal separator must be a
                                                            // dot, and the product is rounded to whole units.
                                                            // Example: Number 1 and amount "1234567.6" add
                                                            // 1234568.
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
                                                        // For "I1", the first mapping row for the wage type
                                                        // valid on StartDate supplies the amount, which is
                                                        // multiplied by the employee's Number.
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
                                                        var resultWTMapMasterClass = db.GetData("PHRPYCU0303", whereClauses);
                                                        //If Data not found continue for mapping not found
                                                        if (resultWTMapMasterClass.Count() == 0)
                                                        {
                                                            continue;
                                                        }
                                                        else
                                                        {
                                                            Dictionary<string, object> DataMap = resultWTMapMasterClass.FirstOrDefault();
                                                            // Amount must be stored as a decimal for this
                                                            // unboxing cast. The product is not rounded, unlike
                                                            // the "D" path.
                                                            decimal vWageAmount = (decimal)DataMap["Amount"];
                                                            decimal vTotal = vNumberTemp * vWageAmount;
                                                            vPlafondNominal = vPlafondNominal + vTotal;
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
                                                        var resultWTMapMasterRepeat = db.GetData("PHRPYCU0304", whereClauses);
                                                        //if mapping table is not found continue for mapping not found
                                                        if (resultWTMapMasterRepeat.Count() == 0)
                                                        {
                                                            continue;
                                                        }


                                                        // For "I2", the mapping rows are narrowed by payroll
                                                        // attributes, each matching exactly or by "*", and
                                                        // the first remaining row supplies the amount.
                                                        var matchingMap = resultWTMapMasterRepeat.Where(a =>
                                                            a["PayrollType"].ToString() == vPayrollType ||
                                                            a["PayrollType"].ToString() == "*")
                                                            .Where(a => a["PayrollArea"].ToString() == vPayrollArea ||
                                                            a["PayrollArea"].ToString() == "*")
                                                            .Where(a => a["PayrollClass"].ToString() == vPayrollClass ||
                                                            a["PayrollClass"].ToString() == "*")
                                                            .Where(a => a["PayrollGrade"].ToString() == vPayrollGrade ||
                                                            a["PayrollGrade"].ToString() == "*");

                                                        if (matchingMap.Count() == 0)
                                                        {
                                                            continue;
                                                        }

                                                        Dictionary<string, object> DataMapRepeat = matchingMap.FirstOrDefault();
                                                        decimal vWageAmount = (decimal)DataMapRepeat["Amount"];


                                                        decimal vTotal = vNumberTemp * vWageAmount;
                                                        vPlafondNominal = vPlafondNominal + vTotal;
                                                    }
                                                }

                                            }
                                        }

                                        // Example: wage types adding 4000000 and 1000000 give a
                                        // nominal 5000000, and a rule Number of 1.5 gives 7500000
                                        // as both Plafond and PlafondRemain.
                                        decimal vNumber = (decimal)item["Number"];
                                        decimal resultPlafond = vPlafondNominal * vNumber;
                                        itemPlafond.Add("Plafond", resultPlafond);
                                        itemPlafond.Add("PlafondRemain", resultPlafond);
                                        DataPlafond.Add(itemPlafond);
                                    }

                                }
                            }

                        } //end loop employeeRules

                    } //end if rows employeeRules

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
                    // The family members valid on StartDate. Each member with a MedicalFamilyCode
                    // gets rows from the rules for that code.
                    IEnumerable<Dictionary<string, object>> familyData = db.GetData("PHRPA0007", whereClauses);

                    if (familyData.Count() > 0)
                    {

                        // Members with an empty code are skipped.
                        familyData = familyData.Where(a => a["MedicalFamilyCode"].ToString() != "");

                        foreach (var familyMember in familyData)
                        {

                            #region "Calculate Plafond of Child"

                            string FamMedCode = familyMember["MedicalFamilyCode"].ToString();



                            // Rules are matched on the member's code, so two members with the same
                            // code each produce their own rows from the same rules.
                            var familyRules = plafondRules.Where(a => a["MedicalFamily"].ToString() == FamMedCode);

                            if (familyRules.Count() > 0)
                            {
                                foreach (var item in familyRules)
                                {
                                    #region declaration

                                    string vTreatmentType = item["TreatmentType"].ToString();
                                    bool isFixValue = item["PlafondCalculationType"].ToString() == "1";

                                    //Check Insert to plafond Data
                                    Dictionary<string, object> itemPlafond = new Dictionary<string, object>();

                                    #endregion

                                    itemPlafond.Clear();
                                    itemPlafond.Add("EmployeeID", EmployeeID);
                                    itemPlafond.Add("HeaderSequence", HeaderSequence);
                                    itemPlafond.Add("TreatmentType", vTreatmentType);
                                    // The fields mirror those of the "0001" rows, with
                                    // MedicalFamily copied from the rule.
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
                                        // The wage-based path for family members repeats the one
                                        // above for code "0001" step by step.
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

                                            var cumulation = db.GetData("PHRPYCU0305", whereClauses);

                                            if (cumulation.Count() == 0)
                                            {
                                                // An unknown base group gives an allowance of 0, and
                                                // the row is still returned.
                                                itemPlafond.Add("Plafond", vPlafondNominal);
                                                itemPlafond.Add("PlafondRemain", vPlafondNominal);
                                                DataPlafond.Add(itemPlafond);
                                            }
                                            else
                                            {
                                                foreach (var wageTypeRow in cumulation)
                                                {
                                                    string vWageType = wageTypeRow["WageType"].ToString();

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

                                                    var wageData = db.GetData("PHRPA0004", whereClauses);

                                                    if (wageData.Count() == 0)
                                                    {
                                                        continue;
                                                    }
                                                    else
                                                    {
                                                        Dictionary<string, object> wage = wageData.FirstOrDefault();
                                                        string vAmount = wage["Amount"].ToString();
                                                        decimal vNumberTemp = (decimal)wage["Number"];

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

                                                            Dictionary<string, object> valuationRow = resultValuation.FirstOrDefault();
                                                            string vValuation = valuationRow["Valuation"].ToString();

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

                                                                var resultPayrollParam = db.GetData("PHRPYCU0307", whereClauses);

                                                                if (resultPayrollParam.Count() == 0)
                                                                {
                                                                    continue;
                                                                }
                                                                else
                                                                {
                                                                    Dictionary<string, object> parItem = resultPayrollParam.FirstOrDefault();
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
                                                                var resultWTMapMasterClass = db.GetData("PHRPYCU0303", whereClauses);
                                                                //If Data not found continue for mapping not found
                                                                if (resultWTMapMasterClass.Count() == 0)
                                                                {
                                                                    continue;
                                                                }
                                                                else
                                                                {
                                                                    Dictionary<string, object> DataMap = resultWTMapMasterClass.FirstOrDefault();
                                                                    decimal vWageAmount = (decimal)DataMap["Amount"];
                                                                    decimal vTotal = vNumberTemp * vWageAmount;
                                                                    vPlafondNominal = vPlafondNominal + vTotal;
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
                                                                var resultWTMapMasterRepeat = db.GetData("PHRPYCU0304", whereClauses);
                                                                //if mapping table is not found continue for mapping not found
                                                                if (resultWTMapMasterRepeat.Count() == 0)
                                                                {
                                                                    continue;
                                                                }

                                                                var matchingMap = resultWTMapMasterRepeat.Where(a => a["PayrollType"].ToString() == vPayrollType ||
                                                                a["PayrollType"].ToString() == "*")
                                                                .Where(a => a["PayrollArea"].ToString() == vPayrollArea ||
                                                                a["PayrollArea"].ToString() == "*")
                                                                .Where(a => a["PayrollClass"].ToString() == vPayrollClass ||
                                                                a["PayrollClass"].ToString() == "*")
                                                                .Where(a => a["PayrollGrade"].ToString() == vPayrollGrade ||
                                                                a["PayrollGrade"].ToString() == "*");

                                                                if (matchingMap.Count() == 0)
                                                                {
                                                                    continue;
                                                                }

                                                                Dictionary<string, object> DataMapRepeat = matchingMap.FirstOrDefault();
                                                                decimal vWageAmount = (decimal)DataMapRepeat["Amount"];


                                                                decimal vTotal = vNumberTemp * vWageAmount;
                                                                vPlafondNominal = vPlafondNominal + vTotal;
                                                            }
                                                        }

                                                    }
                                                }
                                                // The nominal total from the wage types is scaled by
                                                // the rule's Number, as for code "0001".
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
                    // Only treatment types whose PHRBNMEDTREATTYP row has Plafond "1" keep their
                    // rows. Rows of all other treatment types are dropped.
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
                        // Rows are appended in the order of the treatment type rows, so the
                        // returned list is grouped by treatment type.
                        foreach (var treatmentType in plafondCheck)
                        {

                            var tempCheckPlafond = DataPlafond.Where(a =>
                                                a["TreatmentType"].ToString() == treatmentType["TreatmentType"].ToString()
                                                );

                            dataNew.AddRange(tempCheckPlafond);

                        }

                    }


                    result.data = dataNew.Distinct().ToList();
                    DataPlafond = dataNew;

                } //end check 

            }


            // When no rule, family member or marked treatment type is left, this is an empty list.
            return DataPlafond;

        } //CalculatePlafond()


        /// <summary>
        /// Sets CoverageByCompany on each claim line. A cover rule for the line's cost type gives
        /// the rate, and a frequency limit can exclude the line. When the employee has a balance
        /// row, the lines of this call share its PlafondRemain in order. Nothing is written to the
        /// database; only the line dictionaries change.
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
            // balanceReads goes from 0 to 1 when the balance is first loaded, so PlafondRemain is
            // read once per call.
            int balanceReads = 0;
            // This holds the running allowance balance shared across all lines of one call. It is
            // zero until balanceReads marks it as loaded.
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
                // Balance rows are selected only by employee and treatment type, with no medical
                // family or date condition, and only the first is used.
                IEnumerable<Dictionary<string, object>> plafondRows = db.GetData("PHRPA0041", whereClauses);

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

                IEnumerable<Dictionary<string, object>> payrollData = db.GetData("PHRPA0003", whereClauses);

                // No payroll assignment on StartDate returns with every line unchanged.
                if (payrollData.Count() == 0)
                {
                    return;

                }

                // Only the first assignment covering StartDate supplies the payroll attributes.
                Dictionary<string, object> payroll = payrollData.FirstOrDefault();

                string vPayrollType = payroll["PayrollType"].ToString();
                string vPayrollArea = payroll["PayrollArea"].ToString();
                string vPayrollClass = payroll["PayrollClass"].ToString();
                string vPayrollGrade = payroll["PayrollGrade"].ToString();

                // Lines are handled in list order, which decides how the shared balance is split
                // between them.
                foreach (var line in Claim)
                {

                    string vCostType = line["CostType"].ToString();
                    // TotalAmount must parse as a decimal. A blank or non-numeric value throws,
                    // and the catch passes the error on to the caller.
                    decimal vTotalAmount = decimal.Parse(line["TotalAmount"].ToString());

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

                    // Rules must match the treatment type, the line's cost type, the family
                    // category and validity on StartDate.
                    IEnumerable<Dictionary<string, object>> coverRules = db.GetData("PHRBNMEDTREATCOVER", whereClauses);

                    // A cost type without a rule gets 0.
                    if (coverRules.Count() == 0)
                    {

                        line["CoverageByCompany"] = 0;
                        continue;
                    }

                    coverRules = coverRules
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
                    Dictionary<string, object> coverRule = coverRules.FirstOrDefault();
                    if (coverRule == null)
                    {
                        line["CoverageByCompany"] = 0;
                        continue;
                    }

                    // Each field must parse as a decimal. A blank value throws, and the catch
                    // passes it on.
                    decimal vCovCompanyInLimit = decimal.Parse(coverRule["CovCompanyInLimit"].ToString());
                    decimal vCovCompanyOverLimit = decimal.Parse(coverRule["CovCompanyOverLimit"].ToString());
                    decimal vTransactionLimit = decimal.Parse(coverRule["TransactionLimit"].ToString());
                    decimal vTransactionFrequency = decimal.Parse(coverRule["TransactionFrequency"].ToString());
                    // TransactionPeriod is read as a number of days. When it is nonzero, the claim
                    // count covers only a window reaching back from StartDate. When it is zero,
                    // the count covers every claim of this treatment type.
                    decimal vTransactionPeriod = decimal.Parse(coverRule["TransactionPeriod"].ToString());


                    // A TransactionFrequency of 0 means no count is made.
                    if (vTransactionFrequency != 0)
                    {
                        int vUsed = 0;
                        if (vTransactionPeriod != 0)
                        {
                            double vPeriod = 0;
                            double.TryParse(vTransactionPeriod.ToString(), out vPeriod);
                            // StartDate must be in the format DateStrDB8ToDatetime reads. The
                            // window edge is written back in the same format for the query.
                            DateTime startDate = DateConverter.Instance.DateStrDB8ToDatetime(StartDate);
                            // Example: a StartDate of 20240209 with a period of 30 gives a window
                            // edge of 20240110. Headers starting on or after that date and ending
                            // by EndDate are counted.
                            DateTime windowStart = startDate.AddDays(-vPeriod);
                            string vWindowStart = DateConverter.Instance.DatetimeToDateStrDB8(windowStart);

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
                                TargetValue = vWindowStart
                            });
                            whereClauses.Add(new WhereClause
                            {
                                FieldName = "EndDate",
                                Operator = WhereClauseOperator.LessThanEqual,
                                TargetValue = EndDate
                            });
                            // Headers of this treatment type inside the window. For each one, the
                            // lines of this cost type in the window are counted.
                            IEnumerable<Dictionary<string, object>> claimHeaders = db.GetData("PHRPA0042", whereClauses);

                            foreach (var claimHeader in claimHeaders)
                            {
                                whereClauses.Clear();
                                whereClauses.Add(new WhereClause
                                {
                                    FieldName = "EmployeeID",
                                    Operator = WhereClauseOperator.Equal,
                                    TargetValue = EmployeeID
                                });
                                // The cast unboxes, so HeaderSequence must be read back as an int.
                                whereClauses.Add(new WhereClause
                                {
                                    FieldName = "HeaderSequence",
                                    Operator = WhereClauseOperator.Equal,
                                    TargetValue = (int)claimHeader["HeaderSequence"]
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
                                    TargetValue = vWindowStart
                                });
                                whereClauses.Add(new WhereClause
                                {
                                    FieldName = "EndDate",
                                    Operator = WhereClauseOperator.LessThanEqual,
                                    TargetValue = EndDate
                                });
                                // Each matching line counts once toward vUsed.
                                IEnumerable<Dictionary<string, object>> claimLines = db.GetData("PHRPA0043", whereClauses);
                                vUsed = vUsed + claimLines.Count();
                            }
                        }
                        else
                        {
                            // With no period, every header of this treatment type is counted,
                            // regardless of date.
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
                            // Header dates and statuses play no part in this count.
                            IEnumerable<Dictionary<string, object>> claimHeaders = db.GetData("PHRPA0042", whereClauses);

                            foreach (var claimHeader in claimHeaders)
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
                                    TargetValue = (int)claimHeader["HeaderSequence"]
                                });
                                whereClauses.Add(new WhereClause
                                {
                                    FieldName = "CostType",
                                    Operator = WhereClauseOperator.Equal,
                                    TargetValue = vCostType
                                });

                                IEnumerable<Dictionary<string, object>> claimLines = db.GetData("PHRPA0043", whereClauses);
                                vUsed = vUsed + claimLines.Count();
                            }
                        }

                        // Example: TransactionFrequency 2 with 3 counted lines skips the line,
                        // leaving CoverageByCompany as it came in. With 2 counted lines the line
                        // is still priced.
                        if (vUsed > vTransactionFrequency)
                        {
                            continue;
                        }

                    }

                    // CovCompanyInLimit is applied below the limit, or always when the limit is 0
                    // (no limit), and CovCompanyOverLimit at or above it. Example: TotalAmount
                    // 400, limit 1000 and 80% gives 320. TotalAmount 1500, limit 1000 and 50%
                    // gives 500, always based on the limit, not on the amount.
                    if (vTotalAmount < vTransactionLimit || vTransactionLimit == 0)
                    {
                        decimal resultPrice = vTotalAmount * (vCovCompanyInLimit / 100);


                        // Without a balance row, the full price is used and the shared balance is
                        // not involved.
                        if (plafondRows.Count() == 0)
                        {
                            line["CoverageByCompany"] = resultPrice;
                            continue;
                        }
                        else
                        {
                            Dictionary<string, object> plafondRow = plafondRows.FirstOrDefault();

                            // The balance is loaded on the first line that needs it and then
                            // carried from line to line.
                            if (balanceReads == 0)
                            {
                                // The unboxing cast needs PlafondRemain stored as a decimal.
                                balancePlafond = (decimal)plafondRow["PlafondRemain"];
                                balanceReads = balanceReads + 1;
                            }


                            // When the balance cannot cover the line, the line receives what is
                            // left and the balance drops to zero. Example: balance 100 and price
                            // 320 gives coverage 100.
                            if (balancePlafond < resultPrice)
                            {
                                // Example with a balance of 500 and three lines priced 320 each:
                                // the first gets 320 and leaves 180, the second gets 180 and
                                // leaves 0, and the third gets 0.
                                line["CoverageByCompany"] = balancePlafond;

                                if (balancePlafond != 0)
                                    balancePlafond = balancePlafond - resultPrice;

                                if (balancePlafond < 0)
                                    balancePlafond = 0;

                            }
                            else
                            {

                                // A balance that covers the price keeps the difference for the
                                // next line.
                                balancePlafond = balancePlafond - resultPrice;
                                line["CoverageByCompany"] = resultPrice;

                            }


                        }

                    }
                    else
                    {

                        // Above the limit, the price uses the over-limit rate applied to the limit
                        // itself. The balance handling below is the same as in the in-limit case.
                        decimal resultPrice = vTransactionLimit * (vCovCompanyOverLimit / 100);

                        if (plafondRows.Count() == 0)
                        {
                            line["CoverageByCompany"] = resultPrice;
                            continue;
                        }
                        else
                        {
                            Dictionary<string, object> plafondRow = plafondRows.FirstOrDefault();

                            if (balanceReads == 0)
                            {
                                balancePlafond = (decimal)plafondRow["PlafondRemain"];
                                balanceReads = balanceReads + 1;
                            }


                            if (balancePlafond < resultPrice)
                            {
                                line["CoverageByCompany"] = balancePlafond;

                                if (balancePlafond != 0)
                                    balancePlafond = balancePlafond - resultPrice;

                                if (balancePlafond < 0)
                                    balancePlafond = 0;

                            }
                            else
                            {

                                balancePlafond = balancePlafond - resultPrice;


                                line["CoverageByCompany"] = resultPrice;

                            }



                        }
                    }


                }

            }
            catch (Exception ex)
            {
                // Only the message is passed on; the original exception and its stack trace are
                // not kept.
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

            // Works on the same line table as SaveDetailClaim but reads no cover rules. The
            // amounts used are the CoverageByCompany values exactly as sent and as stored.
            string tableName = "PHRPA0043";

            List<Dictionary<string, object>> delDetail = new List<Dictionary<string, object>>();
            List<Dictionary<string, object>> addDetail = new List<Dictionary<string, object>>();

            string vEmployeeID = headerEntity["EmployeeID"].ToString();
            string vInvoiceDate = headerEntity["InvoiceDate"].ToString();
            string vTreatmentType = headerEntity["TreatmentType"].ToString();
            string vMedicalFamily = headerEntity["MedicalFamily"].ToString();
            string vSolreraScheduleDate = headerEntity["StartDate"].ToString();

            decimal newCoverage = 0;

            List<WhereClause> whereClauses = new List<WhereClause>();

            #endregion Declaration

            #region payrollData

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

            // The payroll assignment is only checked for existence. None on StartDate returns with
            // nothing changed.
            IEnumerable<Dictionary<string, object>> payrollData = db.GetData("PHRPA0003", whereClauses);

            if (payrollData.Count() == 0)
            {
                return;
            }

            #endregion payrollData


            // An empty request leaves the stored lines and the balance as they are.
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

                // Stored lines of the header, used both for the net change and for the add and
                // delete split.
                existingData = db.GetData(tableName, whereClauses);

                #endregion existingData


                #region sync data

                SolreraDataTable DataTable = new SolreraDataTable(db, tableName);
                DataTable.FieldStructure = db.GetTableStructure(tableName).ToList();

                foreach (var item in detail)
                {
                    // EmployeeID is set on every request line, and the key is added where it is
                    // missing. Every line must carry CoverageByCompany as parseable text, and a
                    // blank value throws.
                    item["EmployeeID"] = vEmployeeID;
                    // A new line counts in full, a line already stored only by its change.
                    newCoverage = newCoverage + decimal.Parse(item["CoverageByCompany"].ToString())
                        - existingData.Where(r => r["Sequence"].ToString() == item["Sequence"].ToString()).Sum(r => decimal.Parse(r["CoverageByCompany"].ToString()));
                }

                foreach (var item in detail)
                {
                    int matchCount = (from r in existingData
                                  where r["Sequence"].ToString() == item["Sequence"].ToString()
                                  select r).Count();
                    if (matchCount == 0)
                    {
                        addDetail.Add(item);
                    }
                }

                // Stored lines missing from the request are deleted, and their stored
                // CoverageByCompany comes off the net change.
                if (existingData.Count() > detail.Count() - addDetail.Count())
                {
                    foreach (var stored in existingData)
                    {
                        int matchCount = (from r in detail
                                     where r["Sequence"].ToString() == stored["Sequence"].ToString()
                                     select r).Count();
                        if (matchCount == 0)
                        {
                            delDetail.Add(stored);
                            // Example: a new line of 400, a stored line changed from 200 to 150,
                            // and a deleted line of 100 give a net change of 400 - 50 - 100 = 250.
                            newCoverage = newCoverage - decimal.Parse(stored["CoverageByCompany"].ToString());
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

                    // Deleted lines are saved before the updates and inserts, from cleared lists.
                    DataTable.DeleteDataRows = delDetail.ToList();
                    DataTable.SaveNonCommit();

                }

                #endregion delete


                #region update

                // The same split as in SaveDetailClaim applies: lines with a nonblank
                // HeaderSequence are saved as updates.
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
                        Func<Dictionary<string, object>, bool> query1 = null;

                        #region update

                        if (row.ContainsKey("ChangeBy"))
                        {
                            row["ChangeBy"] = user.UserName;
                        }

                        if (row.ContainsKey("ChangeDate"))
                        {
                            row["ChangeDate"] = DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now);
                        }

                        #endregion update

                        #region delete status true

                        decimal vCoverageByCompany =
                            row.Where(a => a.Key == "CoverageByCompany").Count() > 0
                                    ? decimal.Parse(row["CoverageByCompany"].ToString())
                                    : 0;

                        query1 =
                           x => x["Sequence"].ToString() == row["Sequence"].ToString();

                        decimal vCoverageBefore = Convert.ToDecimal(existingData.First(query1)["CoverageByCompany"].ToString());
                        decimal resetCoverage = vCoverageBefore - vCoverageByCompany;

                        #endregion delete status true
                    }

                    DataTable.UpdateDataRows = updateData.ToList();
                    DataTable.SaveNonCommit();
                }

                #endregion update


                #region insert

                // New lines receive the header's EmployeeID and HeaderSequence and the stamps, for
                // keys they already have.
                if (addDetail.Count() > 0)
                {
                    if (DataTable.DeleteDataRows != null)
                        DataTable.DeleteDataRows.Clear();
                    if (DataTable.UpdateDataRows != null)
                        DataTable.UpdateDataRows.Clear();
                    if (DataTable.NewDataRows != null)
                        DataTable.NewDataRows.Clear();

                    #region addData
                    foreach (var row in addDetail)
                    {
                        if (row.ContainsKey("EmployeeID"))
                        {
                            row["EmployeeID"] = headerEntity["EmployeeID"].ToString();
                        }

                        if (row.ContainsKey("HeaderSequence"))
                        {
                            row["HeaderSequence"] = HeaderSeq;
                        }

                        if (row.ContainsKey("CreateBy"))
                        {
                            row["CreateBy"] = user.UserName;
                        }

                        if (row.ContainsKey("CreateDate"))
                        {
                            row["CreateDate"] = DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now);
                        }

                        if (row.ContainsKey("ChangeBy"))
                        {
                            row["ChangeBy"] = user.UserName;
                        }

                        if (row.ContainsKey("ChangeDate"))
                        {
                            row["ChangeDate"] = DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now);
                        }
                    }
                    #endregion addData

                    // All new lines are saved together before the balance is read.
                    DataTable.NewDataRows = addDetail.ToList();
                    DataTable.SaveNonCommit();
                }

                #endregion insert

                #region Plafond

                // The balance row is read once, after all line writes, and moved by the net
                // change.
                Dictionary<string, object> masterPlafondData = GetPlafondMedical(db,
                   vEmployeeID,
                   vInvoiceDate,
                   vTreatmentType,
                   vMedicalFamily).FirstOrDefault();

                if (masterPlafondData != null)
                {

                    List<Dictionary<string, object>> updatePlf = new List<Dictionary<string, object>>();

                    // PlafondRemain must be numeric text here. A blank value throws rather than
                    // counting as zero.
                    decimal vBalancePlafond = decimal.Parse(masterPlafondData["PlafondRemain"].ToString());


                    decimal vPlafondUsed = 0;

                    // Example: PlafondRemain 1000, Plafond 3000 and a net change of 250 give 750
                    // remaining and 2250 used. A negative net change raises the balance.
                    decimal newBalPlafond = vBalancePlafond - newCoverage;
                    vPlafondUsed = decimal.Parse(masterPlafondData["Plafond"].ToString()) - newBalPlafond;

                    // The balance does not go below zero. Example: a net change of 1200 on 1000
                    // remaining gives 0 remaining and PlafondUsed equal to Plafond, 3000.
                    if (newBalPlafond < 0)
                    {
                        newBalPlafond = 0;
                        vPlafondUsed = decimal.Parse(masterPlafondData["Plafond"].ToString());
                    }

                    masterPlafondData["PlafondRemain"] = newBalPlafond;
                    masterPlafondData["PlafondUsed"] = vPlafondUsed;


                    updatePlf.Add(masterPlafondData);

                    SolreraDataTable dtPlafond = new SolreraDataTable(db, "PHRPA0041");
                    dtPlafond.FieldStructure = db.GetTableStructure("PHRPA0041").ToList();

                    if (dtPlafond.DeleteDataRows != null)
                        dtPlafond.DeleteDataRows.Clear();
                    if (dtPlafond.UpdateDataRows != null)
                        dtPlafond.UpdateDataRows.Clear();
                    if (dtPlafond.NewDataRows != null)
                        dtPlafond.NewDataRows.Clear();
                    dtPlafond.UpdateDataRows = updatePlf.ToList();
                    dtPlafond.SaveNonCommit();

                }

                #endregion Plafond
            }

        }

        /// <summary>
        /// Keeps the lines of DataCostType whose cost type rule still allows a claim, returns them
        /// in result.data, and names refused cost types in a MEDOVER message. Earlier lines are
        /// counted from the employee's headers in the rule's period, or from the headers covering
        /// StartDate when that window holds none. Headers with a status in the reject list are left
        /// out. Action "0" counts every request line; other actions let lines that already have a
        /// HeaderSequence through.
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


            // The queries below are written with dbo and NOLOCK, in SQL Server syntax, with no
            // check of the configured database type.
            IDatabase db = DatabaseFactory.Create();
            List<WhereClause> whereClauses = new List<WhereClause>();
            List<Dictionary<string, object>> allowedLines = new List<Dictionary<string, object>>();
            try
            {
                string overCostTypes = "";
                string message = "";

                #region Get Payroll Data

                // Joins the employee, with EmployeeStatus "01" on StartDate, to that employee's
                // payroll rows, which carry no date condition in this query.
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

                var payrollData = db.GetDataDictionaryByQuery(queryMedBenType, ref message);

                #endregion Get Payroll Data 
                // Without an employee row nothing is checked, success stays true and result.data
                // is not set.
                if (payrollData.Count() > 0)
                {

                    Dictionary<string, object> payroll = payrollData.FirstOrDefault();


                    // Cover rules must match the company and each payroll attribute exactly or by
                    // "*", and the treatment type and medical family exactly.
                    string tempQuery = @"SELECT  *
        FROM    dbo.PHRBNMEDTREATCOVER AS p WITH ( NOLOCK )
        WHERE   ( p.CompanyID = '*'
                  OR p.CompanyID = '" + EscapeSqlValue(payroll["CompanyID"]) + @"'
                )
                AND (p.PayArea='*' OR p.PayArea='" + EscapeSqlValue(payroll["PayrollArea"]) + @"')
                AND (p.PayType ='*' OR p.PayType ='" + EscapeSqlValue(payroll["PayrollType"]) + @"')
                AND (p.PayClass='*' OR p.PayClass='" + EscapeSqlValue(payroll["PayrollClass"]) + @"')
                AND (p.PayGrade='*' OR p.PayGrade='" + EscapeSqlValue(payroll["PayrollGrade"]) + @"')
                AND (p.TreatmentType IN ('" + EscapeSqlValue(TreatmentType) + @"'))
               AND (p.MedicalFamily IN ('"
               + EscapeSqlValue(MedicalFamily) + "'))";

                    var coverRules = db.GetDataDictionaryByQuery(tempQuery, ref message);
                    if (coverRules.Count() > 0)
                    {
                        foreach (var coverRule in coverRules)
                        {
                            // A blank frequency counts as 0, which lets every line of that cost
                            // type through.
                            int vTransactionFrequency = 0;
                            if (coverRule["TransactionFrequency"].ToString() != "")
                                vTransactionFrequency = int.Parse(coverRule["TransactionFrequency"].ToString());

                            if (vTransactionFrequency != 0)
                            {
                                double vTransactionPeriod = 0;
                                double.TryParse(coverRule["TransactionPeriod"].ToString(), out vTransactionPeriod);

                                // The window starts one day before the period. Example: StartDate
                                // 20240131 with TransactionPeriod 9 goes back 10 days to 20240121.
                                // A period that does not parse counts as 0 and goes back one day.
                                DateTime pastDate = DateConverter.Instance.DateStrDB8ToDatetime(StartDate).AddDays(-vTransactionPeriod - 1);

                                var vPastDate = DateConverter.Instance.DatetimeToDateStrDB8(pastDate);

                                #region GetMedical Value
                                whereClauses.Clear();
                                whereClauses.Add(new WhereClause
                                {
                                    FieldName = "Parameter",
                                    Operator = WhereClauseOperator.Equal,
                                    TargetValue = "PHRBNMED_CLAIM_REJECT"
                                });
                                var genParam = db.GetData("PCMEPGENPARAM", whereClauses);

                                // The reject list parameter must exist. Without it FirstOrDefault
                                // returns null, the indexer throws, and the catch sets success to
                                // false.
                                string value1 = genParam.FirstOrDefault()["Value1"].ToString();

                                #endregion GetMedical Value

                                whereClauses.Clear();
                                whereClauses.Add(new WhereClause
                                {
                                    FieldName = "EmployeeID",
                                    Operator = WhereClauseOperator.Equal,
                                    TargetValue = EmployeeID
                                });

                                // Counts headers that begin in the window and end by StartDate.
                                whereClauses.Add(new WhereClause
                                {
                                    FieldName = "StartDate",
                                    Operator = WhereClauseOperator.GreaterThanEqual,
                                    TargetValue = vPastDate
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

                                // These are the window's headers with a status outside the reject
                                // list.
                                var windowHeaders = db.GetData("phrpa0042", whereClauses);

                                IEnumerable<Dictionary<string, object>> countedLines = new List<Dictionary<string, object>>();
                                IEnumerable<Dictionary<string, object>> currentHeaders = new List<Dictionary<string, object>>();

                                bool noneInWindow = true;
                                // If no header falls in the window, the headers covering StartDate
                                // are used instead, with the same status filter.
                                if (windowHeaders.Count() == 0)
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

                                    currentHeaders = db.GetData("phrpa0042", whereClauses);
                                }
                                else
                                {
                                    noneInWindow = false;
                                }

                                if (noneInWindow == true)
                                {
                                    // The sequences are joined as quoted, escaped literals for the
                                    // IN list. Example: sequences 3 and 5 give '3','5'.
                                    string headerList = "";
                                    int HeadCount = 0;
                                    foreach (var header in currentHeaders)
                                    {
                                        if (HeadCount == 0)
                                        {

                                            headerList = "'" + EscapeSqlValue(header["HeaderSequence"]) + "'";

                                        }
                                        else
                                        {

                                            headerList = headerList + ",'" + EscapeSqlValue(header["HeaderSequence"]) + "'";

                                        }

                                        HeadCount++;
                                    }

                                    // No header at all leaves countedLines empty, so every request
                                    // line starts from a count of 0.
                                    if (headerList != "")
                                    {
                                        string lineQuery = " SELECT * FROM phrpa0043 where HeaderSequence IN (" + headerList + ")  AND EmployeeID=" + "'" + EscapeSqlValue(EmployeeID) + "'";
                                        countedLines = db.GetDataDictionaryByQuery(lineQuery, ref message);
                                    }
                                }
                                else
                                {
                                    string headerList = "";
                                    int HeadCount = 0;
                                    foreach (var header in windowHeaders)
                                    {
                                        if (HeadCount == 0)
                                        {

                                            headerList = "'" + EscapeSqlValue(header["HeaderSequence"]) + "'";

                                        }
                                        else
                                        {

                                            headerList = headerList + ",'" + EscapeSqlValue(header["HeaderSequence"]) + "'";

                                        }

                                        HeadCount++;
                                    }

                                    // windowHeaders has at least one row here, so the IN list is
                                    // never empty.
                                    string lineQuery = " SELECT * FROM phrpa0043 where HeaderSequence IN (" + headerList + ")  AND EmployeeID=" + "'" + EscapeSqlValue(EmployeeID) + "'";
                                    countedLines = db.GetDataDictionaryByQuery(lineQuery, ref message);
                                }

                                // Selects the request lines whose cost type is the rule's.
                                var matchingLines = DataCostType.AsParallel().Where(x => x["CostType"].ToString() == coverRule["CostType"].ToString()).Select(x => x);

                                // usedCount counts stored lines of the rule's cost type within the
                                // chosen headers.
                                var usedCount = countedLines.Where(x => x["CostType"].ToString() == coverRule["CostType"].ToString()).Select(x => x).Count();

                                // With Action "0", every matching request line needs a free slot.
                                // Example: frequency 3 and 2 stored lines let one request line
                                // through and refuse the rest.
                                if (Action == "0")
                                {
                                    foreach (var line in matchingLines)
                                    {
                                        if (usedCount < vTransactionFrequency)
                                        {
                                            usedCount = usedCount + 1;
                                            allowedLines.Add(line);
                                        }
                                        else
                                        {
                                            string CostTypeQuery = "SELECT * FROM dbo.PHRBNMEDCOSTYP WHERE CostType='" + EscapeSqlValue(line["CostType"].ToString()) + "'";

                                            var costType = db.GetDataDictionaryByQuery(CostTypeQuery, ref message).FirstOrDefault();

                                            // The cost type description is appended with a leading
                                            // comma, so two refusals give ",A,B". The lookup
                                            // expects a PHRBNMEDCOSTYP row; without one the
                                            // indexer throws.
                                            overCostTypes = overCostTypes + "," + costType["CostTypeDesc"];

                                        }

                                    }


                                }
                                else
                                {

                                    // For other actions, a line with a HeaderSequence is always
                                    // allowed but still takes a slot, which can push later new
                                    // lines over the limit.
                                    foreach (var line in matchingLines)
                                    {
                                        var vHeaderSequence = line["HeaderSequence"].ToString();

                                        if (vHeaderSequence == "")
                                        {
                                            // A new line, one without a HeaderSequence, passes
                                            // only while slots remain.
                                            if (usedCount < vTransactionFrequency)
                                            {
                                                usedCount = usedCount + 1;
                                                allowedLines.Add(line);
                                            }
                                            else
                                            {

                                                string CostTypeQuery = "SELECT * FROM dbo.PHRBNMEDCOSTYP WHERE CostType='" + EscapeSqlValue(line["CostType"].ToString()) + "'";

                                                var costType = db.GetDataDictionaryByQuery(CostTypeQuery, ref message).FirstOrDefault();

                                                overCostTypes = overCostTypes + "," + costType["CostTypeDesc"];
                                            }

                                        }
                                        else
                                        {
                                            allowedLines.Add(line);
                                            usedCount = usedCount + 1;

                                        }
                                    }

                                }

                            }

                            else
                            {
                                // Without a frequency limit, every line with this cost type is
                                // allowed.
                                var matchingLines = DataCostType.AsParallel().Where(x => x["CostType"].ToString() == coverRule["CostType"].ToString()).Select(x => x);

                                foreach (var line in matchingLines)
                                {
                                    allowedLines.Add(line);
                                }


                            }



                        }


                    }

                }

                // success is false when any cost type was refused, but the allowed lines are still
                // returned in result.data.
                result.success = true;
                if (overCostTypes != "")
                {
                    result.message = Core.Application.Message.GetMessage.GetMessageWithParam("MEDOVER", LangID, overCostTypes);
                    result.success = false;
                }


                // An empty allowed list leaves result.data as the caller passed it.
                if (allowedLines.Count() > 0)
                {
                    result.data = allowedLines;
                }



            }

            catch (Exception ex)
            {
                // Any exception sets success to false and replaces the message. result.data is not
                // touched here.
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
            // Applies one claim status to many headers by resaving each through SaveClaim as an
            // Edit with its stored lines. The status change therefore passes through the posting,
            // balance and reject rules of the save path, including the check that PlafondRemain
            // still covers the header's CoverageByCompany. success is true only when no claim
            // reported a message.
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

                    // Removing the keys before adding them avoids the duplicate key
                    // ArgumentException that Add would otherwise throw.
                    item.Remove("ClaimStatus");
                    item.Remove("ChangeDate");
                    item.Remove("ChangeBy");

                    IEnumerable<Dictionary<string, object>> header = new List<Dictionary<string, object>>();
                    IEnumerable<Dictionary<string, object>> lines = new List<Dictionary<string, object>>();

                    // ClaimStatus takes the new value, and ChangeDate and ChangeBy are sent blank
                    // for this resave.
                    item.Add("ClaimStatus", ClaimStatus);
                    item.Add("ChangeDate", "");
                    item.Add("ChangeBy", "");
                    // Each claim is passed to SaveClaim as a one-row header list.
                    header = header.Concat(new[] { item });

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
                    // The stored lines are sent back unchanged as the request lines. The line sync
                    // therefore adds and deletes nothing, and each update changes the balance by
                    // zero.
                    lines = db.GetData("PHRPA0043", whereClauses);

                    // A header with no stored lines is skipped and keeps its old status.
                    if (lines.Count() > 0)
                    {
                        // Each claim is saved in its own SaveClaim transaction, so earlier claims
                        // stay committed when a later one fails. Each claim gets an errorMessage
                        // of its own.
                        SaveClaim(db, header, lines, ActionSave.Edit, false, false, Token, ref errorMessage);

                        if (!string.IsNullOrEmpty(errorMessage.text))
                        {
                            result.message = errorMessage;
                            result.success = false;
                            continue;
                        }
                    }
                }
                // result.message is set only by a failed claim, and it holds the last failure when
                // several fail.
                result.success = result.message == null;
            }
            catch (Exception ex)
            {
                // An exception outside SaveClaim, such as a missing EmployeeID key, stops the loop
                // and is reported through result.message.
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


            // Succeeds only when the employee has an allowance master in PHRPA0040 whose period
            // contains StartDate. Otherwise success is false and the message is MEDMD in the
            // user's language.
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

            // Only the existence of a master is checked, so one match or several give the same
            // result.
            var masterData = db.GetData("PHRPA0040", whereClauses);

            if (masterData.Count() == 0)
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
