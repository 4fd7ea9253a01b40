/*
 * Runs the PDSLOANLASTBALANCEPELUNASAN stored procedure with four values taken from one
 * comma-separated string and returns the result rows as dictionaries.
 */
#pragma warning disable 1591

namespace SoldeVex.PriveBex.Implementation.Business.BN.Loan
{
    using System;
    using System.Linq;
    using System.Collections.Generic;
	using SoldeVex.PriveBex.Data.Access;


public class LoadDataSet
{

        public List<Dictionary<string, object>> PDSLOANLASTBALANCEPELUNASAN(string param)
        {
            
            // Expects four parts in order; fewer throws IndexOutOfRangeException, extras are
            // ignored, and a comma inside a value shifts the rest.
            string[] sParams = param.Split(',');
// Doubling single quotes keeps each value inside its quoted literal.
string QryEmployeeID = sParams[0].Replace("'", "''");
string QryPayoffDate = sParams[1].Replace("'", "''");
string QryHeaderSequence = sParams[2].Replace("'", "''");
string QryLoanType = sParams[3].Replace("'", "''"); 




            var oValue = new List<Dictionary<string, object>>();
            var oDatabase = DatabaseFactory.Create();

            var sMessage = string.Empty;
            var Qry = "EXECUTE PDSLOANLASTBALANCEPELUNASAN '" + QryEmployeeID + "', '" + QryPayoffDate + "', '" + QryHeaderSequence + "', '" + QryLoanType + "' ";
                
            // The message written into sMessage is never read.
            oValue = oDatabase.GetDataDictionaryByQuery(Qry, ref sMessage).ToList();  
             
             
            return oValue;
        }


    }
}
