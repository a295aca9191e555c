using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;

namespace RENLETEC.Core.DataObjects
{
    /// <summary>
    /// Runs commands against the database named by a connection string of the .config file.
    /// The connection is opened by the constructor and closed by Dispose.
    /// </summary>
    public class DBProvider : IDisposable
    {
        private SqlConnection _connection;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="connectionStringName">Name of the entry in the connectionStrings section</param>
        public DBProvider(string connectionStringName)
        {
            _connection = new SqlConnection(ConfigurationManager.ConnectionStrings[connectionStringName].ConnectionString);
            _connection.Open();
        }

        public SqlConnection Connection
        {
            get { return _connection; }
        }

        /// <summary>
        /// Runs the command and returns every result set it gives, one table each.
        /// </summary>
        public DataSet GetDataSetWithSP(SqlCommand cmd)
        {
            DataSet ds = new DataSet();
            using (SqlDataAdapter da = new SqlDataAdapter(cmd))
            {
                da.Fill(ds);
            }
            return ds;
        }

        /// <summary>
        /// Runs the command and returns the first column of the first row.
        /// </summary>
        public object GetSingleValue(SqlCommand cmd)
        {
            return cmd.ExecuteScalar();
        }

        /// <summary>
        /// Runs the command and returns the number of rows affected.
        /// </summary>
        public int ExecuteSQL(SqlCommand cmd)
        {
            return cmd.ExecuteNonQuery();
        }

        public void Dispose()
        {
            _connection.Dispose();
        }
    }
}
