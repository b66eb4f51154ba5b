/*
 * Runs a SELECT through a MySqlDataAdapter inside the constructor and exposes the rows as the
 * table "table" in ds, and again as dt. The second overload binds the given parameters to the
 * select command first.
 */
using System.Data;
using MySql.Data.MySqlClient;


namespace eeszt
{

    public class getMyData
    {
        private MySqlDataAdapter da;
        public DataSet ds;
        public DataTable dt;
        public getMyData(string sql,  MySqlConnection c)
        {
            this.da = new MySqlDataAdapter(sql, c);
            this.ds = new DataSet();
            this.da.Fill(ds, "table");
            this.dt = ds.Tables["table"];
        }
        public getMyData(string sql, MySqlConnection c, params MySqlParameter[] parameters)
        {
            this.da = new MySqlDataAdapter(sql, c);
            // Passing null explicitly for the params array skips binding.
            if (parameters != null) this.da.SelectCommand.Parameters.AddRange(parameters);
            this.ds = new DataSet();
            this.da.Fill(ds, "table");
            this.dt = ds.Tables["table"];
        }
    }
}
