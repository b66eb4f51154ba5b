using System;
using System.Data;
using MySql.Data.MySqlClient;


namespace eeszt
{
    public static class myMy
    {
        /// <summary>
        /// Returns valueField from the first row where keyField equals keyValue, or "_" when no row
        /// matches.
        /// </summary>
        public static string getValue(string keyField, string keyValue, string valueField, string connection, string table)
        {
            myConn c = new myConn(connection, true);
            try
            {
                // Only keyValue is sent as a parameter; the field and table names are concatenated
                // into the SQL, and a null keyValue is matched as "".
                getMyData gmd = new getMyData("SELECT " + valueField + " FROM "+table+" WHERE " + keyField + " = @keyValue", c.mc, new MySqlParameter("@keyValue", keyValue ?? ""));
                if (gmd.dt.Rows.Count == 0)
                {
                    // The connection is closed on the empty and found paths, and by the catch when
                    // the query throws.
                    c.Close();
                    return "_";
                }
                DataRow dr = gmd.dt.Rows[0];


                string s = dr[valueField].ToString();
                c.Close();
                c = null;
                return s;
            }
            catch (Exception ex)
            {
                c.Close();
                throw ex;
            }

        }
        /// <summary>
        /// Masolatot keszit  a belemeneti stringbol es minden olyan karakter eltavolitasa,
        /// amit a mysql fieldname nem enged
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static String fieldNameNormalize(String str)
        {
            String pattern = "0123456789abcdefghijklmnopqrstuvwzxyABCDEFGHIJKLMNOPQRSTUVWZXY$";
            String fldname = str;
            fldname = fldname.Replace("#", "");
            fldname = fldname.Replace("-", "_");
            // Replace removes every copy of the rejected character; the index steps back so the
            // character that moved into its place is checked too.
            for (int i = 0; i < fldname.Length; i++)
                if (!(pattern.Contains(fldname.Substring(i, 1)))) { fldname = fldname.Replace(fldname.Substring(i, 1), ""); i--; }
            return fldname;
        }
        /// <summary>
        /// " és ' karakterek Kezelése stringeken belül
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static String strNormalize(String str)
        {
            String s = str;
            s = s.Replace("\"", "\\\"");
            s = s.Replace("'", "\\'");
            return s;
        }
    }
}
