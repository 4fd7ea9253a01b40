/*
 * Fetches every language row of a message code from PCMMESSAGE, picks the asked language or else
 * EN, and turns that row into a SolreraMessage. The two Get overloads only supply defaults to
 * GetMessageWithParam.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SoldeVex.PriveBex.Data.Access;

namespace SoldeVex.PriveBex.Core.Application.Message
{
    /// <summary>
    /// Reads message texts from the PCMMESSAGE table. A blank or unknown language falls back to
    /// EN, and {0} in the text takes the parameter.
    /// </summary>
    public static class GetMessage
    {
        public static SolreraMessage Get(string code)
        {
            return GetMessageWithParam(code, "EN", null);
        }

        public static SolreraMessage Get(string code, string lang)
        {
            return GetMessageWithParam(code, lang, null);
        }

        public static SolreraMessage GetMessageWithParam(string code, string lang, string param)
        {
            List<WhereClause> wheres = new List<WhereClause>();
            wheres.Add(new WhereClause { FieldName = "MessageCode", Operator = WhereClauseOperator.Equal, TargetValue = code });
            // ToList runs the query once, so both language lookups below search the same rows.
            IEnumerable<Dictionary<string, object>> rows = DatabaseFactory.Create().GetData("PCMMESSAGE", wheres).ToList();
            // First throws InvalidOperationException if the asked language has no row and no EN
            // row exists either, which includes an unknown code.
            Dictionary<string, object> row = rows.FirstOrDefault(r => r["LangID"].ToString() == lang)
                ?? rows.First(r => r["LangID"].ToString() == "EN");

            // Enum.Parse matches case, so the stored type must be info or one of the three
            // spellings of error.
            return new SolreraMessage
            {
                type = (MessageType)Enum.Parse(typeof(MessageType), row["MessageType"].ToString()),
                text = string.Format(row["MessageText"].ToString(), param)
            };
        }
    }
}
