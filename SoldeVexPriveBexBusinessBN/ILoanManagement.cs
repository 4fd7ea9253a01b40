/*
 * Declares a loan contract in which members take an IDatabase handle and pass records as sequences
 * of dictionaries keyed by string. The whole-loan save takes four row groups (header, payment,
 * regular, balance) with an ActionSave, a force flag, a simulate flag and a token. The narrower
 * members work on one header, or on one detail group picked by employee ID and header sequence.
 * Errors come back through a SolreraMessage passed by ref, not through a return value.
 */
using SoldeVex.PriveBex.Core.Application.Message;
using SoldeVex.PriveBex.Data.Access;
using SoldeVex.PriveBex.Data.Core;
using SoldeVex.PriveBex.Data.Element;
using System.Collections.Generic;

namespace SoldeVex.PriveBex.Business.BN
{
    public interface ILoanManagement
    {
        /// <summary>
        /// Returns nothing, so the caller has to inspect errorMessage after the call to learn
        /// whether it failed.
        /// </summary>
        void SaveLoanMaintenance(IDatabase db, IEnumerable<Dictionary<string, object>> Header,
                                               IEnumerable<Dictionary<string, object>> Payment,
                                               IEnumerable<Dictionary<string, object>> Regular,
                                               IEnumerable<Dictionary<string, object>> Balance,
                                               ActionSave action,
                                               bool forceAction, bool simulate, string Token, ref SolreraMessage errorMessage);

        void DeleteLoan(IDatabase db, IEnumerable<Dictionary<string, object>> Header, bool forceAction, bool simulate, string Token, ref SolreraMessage errorMessage);

        void DeleteHeader(IDatabase db, IEnumerable<Dictionary<string, object>> data, UserData user, string Token, ref SolreraMessage errorMessage);
        void DeleteDetail(IDatabase db, string EmployeeID, string HeaderSeq);
        string SubmitLoanHeader(IDatabase db, IEnumerable<Dictionary<string, object>> data, ActionSave action, UserData user, string Token, ref SolreraMessage errorMessage);

        /// <summary>
        /// Unlike the payment, regular and balance members, this one also takes a tableName, so one
        /// signature can serve more than one detail group.
        /// </summary>
        void CRUDLoanDetail(IDatabase db, string EmployeeID, string HeaderSeq, string tableName, IEnumerable<Dictionary<string, object>> detail,
                                                ActionSave action, UserData user, string Token, ref SolreraMessage errorMessage);

        void CRUDLoanPayment(IDatabase db, string EmployeeID, string HeaderSeq, IEnumerable<Dictionary<string, object>> data, ActionSave action, UserData user, string Token, ref SolreraMessage errorMessage);

        void CRUDLoanRegulerPayment(IDatabase db, string EmployeeID, string HeaderSeq, IEnumerable<Dictionary<string, object>> data, ActionSave action, UserData user, string Token, ref SolreraMessage errorMessage);

        void CRUDLoanBalance(IDatabase db, string EmployeeID, string HeaderSeq, IEnumerable<Dictionary<string, object>> data, ActionSave action, UserData user, string Token, ref SolreraMessage errorMessage);

        /// <summary>
        /// The sequence comes back as a string, the same type as the HeaderSeq parameters the
        /// detail members take.
        /// </summary>
        string GetMaxHeaderSequence(IDatabase db, string EmployeeID);
    }
}
