#pragma warning disable 1591

namespace SoldeVex.PriveBex.Implementation.Business.BN.Loan
{
    using System;
    using System.Linq;
    using System.Collections.Generic;
	using SoldeVex.PriveBex.Data.Access;
    using System.Configuration;


public class LoadDataSet
{

        public List<Dictionary<string, object>> PDSLOANLASTBALANCEPELUNASAN(string param)
        {
            
           string sParam = param ;
            string[] bb = sParam.Split(',');
string QryGLOBALSEQNO = bb[0].ToString().Replace("'", "''");
string QryLBC = bb[1].ToString().Replace("'", "''");
string QryCB = bb[2].ToString().Replace("'", "''");
string QryROW = bb[3].ToString().Replace("'", "''"); 




            var oValue = new List<Dictionary<string, object>>();
            var oDatabase = DatabaseFactory.Create();
            var oDataConfigSection = ConfigurationManager.GetSection("SolreraDataAccess") as DataConfigSection;
            var oDbAccess = new DbAccess(oDataConfigSection.DatabaseType, oDataConfigSection.Server, oDataConfigSection.Database, oDataConfigSection.User, oDataConfigSection.Password);
            var oWhereClause = new List<WhereClause>();

            var sContextKey = string.Empty;
            var Qry = "EXECUTE PDSLOANLASTBALANCEPELUNASAN '" + QryGLOBALSEQNO + "', '" + QryLBC + "', '" + QryCB + "', '" + QryROW + "' ";
                
            oValue = oDatabase.GetDataDictionaryByQuery(Qry.ToString(), ref sContextKey).ToList();  
             
             
            return oValue;
        }


    }
}
