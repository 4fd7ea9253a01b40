using System;
using System.Collections.Generic;
using System.Linq;
using SoldeVex.PriveBex.Data.Access;

namespace SoldeVex.PriveBex.Data.Core
{
    /// <summary>
    /// The signed-in user behind a token. The sign-in service writes PCMUSERTOKEN; it is not
    /// part of this build.
    /// </summary>
    public class UserData
    {
        public string UserName { get; set; }
        public string LangId { get; set; }

        public static UserData GetByToken(string token)
        {
            List<WhereClause> wheres = new List<WhereClause>();
            wheres.Add(new WhereClause { FieldName = "Token", Operator = WhereClauseOperator.Equal, TargetValue = token });
            Dictionary<string, object> row = DatabaseFactory.Create().GetData("PCMUSERTOKEN", wheres).FirstOrDefault();
            if (row == null)
                throw new UnauthorizedAccessException("Token is not signed in.");
            return new UserData { UserName = row["UserName"].ToString(), LangId = row["LangID"].ToString() };
        }
    }
}
