/*
 * Declares a contract for medical claims, plafond master data, cost-type frequency checks and a
 * mass update of claim status. Claims and plafonds follow the same shape: a combined save taking
 * header and detail rows, a single-part save that returns a string, and a detail member keyed by
 * header sequence. Most members report errors through a ref SolreraMessage. CekCostTypeFrequency
 * instead fills a ref SolreraResult, and MassUpdateClaimStatus returns a SolreraResult; neither of
 * those two takes an IDatabase.
 */
using SoldeVex.PriveBex.Core.Application.Message;
using SoldeVex.PriveBex.Data.Access;
using SoldeVex.PriveBex.Data.Core;
using SoldeVex.PriveBex.Data.Element;
using System;
using System.Collections.Generic;

namespace SoldeVex.PriveBex.Business.BN
{
    public interface IMedical
    {
        void SaveClaim(IDatabase db, IEnumerable<Dictionary<string, object>> Header, IEnumerable<Dictionary<string, object>> Detail,
                                        ActionSave action, bool forceAction, bool simulate, string Token, ref SolreraMessage errorMessage);

        string SaveHeaderClaim(IDatabase db, IEnumerable<Dictionary<string, object>> data, ActionSave action,  UserData user, string Token, ref SolreraMessage errorMessage);

        /// <summary>
        /// Takes one header dictionary rather than a sequence, beside the header sequence string,
        /// and has no token parameter.
        /// </summary>
        void SaveDetailClaim(IDatabase db, string HeaderSeq, Dictionary<string, object> headerEntity, IEnumerable<Dictionary<string, object>> detail,
                                                        UserData user, ref SolreraMessage errorMessage);

        void SavePlafondMasterData(IDatabase db, IEnumerable<Dictionary<string, object>> Header,
                                    IEnumerable<Dictionary<string, object>> Detail,
                                    ActionSave action,
                                    bool forceAction, bool simulate, string Token, ref SolreraMessage errorMessage);

        void DeletePlafondMasterData(IDatabase db, IEnumerable<Dictionary<string, object>> Header, bool forceAction, bool simulate, string Token, ref SolreraMessage errorMessage);

        string SavePlafond(IDatabase db, IEnumerable<Dictionary<string, object>> data, ActionSave action, UserData user, string Token, ref SolreraMessage errorMessage);

        /// <summary>
        /// Takes no ActionSave and no token, unlike CRUDLoanDetail in ILoanManagement.
        /// </summary>
        void CRUDDetail(IDatabase db, string EmployeeID, string HeaderSeq, string tableName,
                                                IEnumerable<Dictionary<string, object>> detail, UserData user, ref SolreraMessage errorMessage);

        void DeletePlafond(IDatabase db, string EmployeeID, string HeaderSeq);

        void DeleteClaim(IDatabase db, IEnumerable<Dictionary<string, object>> Header, bool forceAction, bool simulate, string Token, ref SolreraMessage errorMessage);
        void DeleteClaimData(IDatabase db, Dictionary<string, object> headerEntity);
        /// <summary>
        /// The date is passed as a string, and the result uses the same dictionary row shape that
        /// the save members take.
        /// </summary>
        IEnumerable<Dictionary<string, object>> GetPlafondMedical(IDatabase db, string EmployeeID, string date, string MedBenefitType, string MedicalFamily);
        /// <summary>
        /// Unlike the loan version, this takes a tableName, so the caller names which table the
        /// sequence belongs to.
        /// </summary>
        string GetMaxHeaderSequence(IDatabase db, string tableName, string EmployeeID);

        /// <summary>
        /// DataCostType is a List rather than an IEnumerable, and Action is a plain string here
        /// rather than an ActionSave.
        /// </summary>
        void CekCostTypeFrequency(string EmployeeID, string StartDate, string MedicalFamily, string TreatmentType, List<Dictionary<string, object>> DataCostType
                                                            , string LangID, string Action, ref SolreraResult result);


        #region MASS-UPDATE-MODULE
        /// <summary>
        /// Takes a token but no IDatabase or UserData, and returns its outcome instead of writing
        /// to a ref message.
        /// </summary>
        SolreraResult MassUpdateClaimStatus(string ClaimStatus, IEnumerable<Dictionary<string, object>> data, string Token);

        #endregion
    }
}
