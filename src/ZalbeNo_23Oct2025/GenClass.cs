/*
 * Reads single values and recent-report rows from the database over ODBC, and records each report
 * that is run. ODBC failures are logged through Export.WriteToLog instead of being thrown.
 * getLabelName and getPageHeading share the private ExecuteScalar, which opens a connection from
 * the ConnectionString app setting on each call and closes it in its finally block. The other two
 * methods take their connection string from the caller.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.Odbc;

namespace prjZalbeNo
{
    public class GenClass
    {
        Export exp = new Export();

        public String getLabelName(String key)
        {
            // A missing row, a DBNull value or a logged failure all come back as an empty string,
            // because Convert.ToString turns null and DBNull into "".
            return Convert.ToString(ExecuteScalar("select name from settings where id = ?", key));
        }

        public String getPageHeading(String fileName, int level)
        {
            return Convert.ToString(ExecuteScalar("select top 1 Name from CONTROLMASTER where Url = ?", fileName));
        }

        public void InsertRecentReport(String connectionString, String userId, String reportDate, String reportName, String reportType, String procedureName, String parameter, String criteria, String remarks)
        {
            OdbcConnection conn = new OdbcConnection(connectionString);
            try
            {
                conn.Open();
                OdbcCommand cmd = new OdbcCommand("insert into RecentReport (UserId, ReportDate, ReportName, ReportType, ProcedureName, parameter, criteria, Remarks) values (?, ?, ?, ?, ?, ?, ?, ?)", conn);
                // ODBC binds "?" markers by position, not by name, so the order of this array must
                // match the column list in the insert.
                foreach (String value in new String[] { userId, reportDate, reportName, reportType, procedureName, parameter, criteria, remarks })
                {
                    cmd.Parameters.Add(new OdbcParameter("?", OdbcType.VarChar)).Value = value;
                }
                cmd.ExecuteNonQuery();
            }
            catch (OdbcException ex)
            {
                exp.WriteToLog("GenClass.cs :InsertRecentReport()", ex.ToString());
            }
            finally
            {
                conn.Close();
            }
        }

        /// <summary>
        /// The returned reader owns the open connection: CommandBehavior.CloseConnection closes it
        /// only when the caller closes the reader. The id must parse as an integer; otherwise
        /// int.Parse throws a FormatException, which is not caught here.
        /// </summary>
        public OdbcDataReader SearchRecentRecord(String connectionString, String id)
        {
            OdbcConnection conn = new OdbcConnection(connectionString);
            conn.Open();
            OdbcCommand cmd = new OdbcCommand("select criteria, parameter from RecentReport where Id = ?", conn);
            cmd.Parameters.Add(new OdbcParameter("Id", OdbcType.Int)).Value = int.Parse(id);
            return cmd.ExecuteReader(CommandBehavior.CloseConnection);
        }

        private object ExecuteScalar(String sql, String value)
        {
            OdbcConnection conn = new OdbcConnection(ConfigurationManager.AppSettings["ConnectionString"]);
            try
            {
                conn.Open();
                OdbcCommand cmd = new OdbcCommand(sql, conn);
                cmd.Parameters.Add(new OdbcParameter("?", OdbcType.VarChar)).Value = value;
                return cmd.ExecuteScalar();
            }
            catch (OdbcException ex)
            {
                exp.WriteToLog("GenClass.cs :ExecuteScalar()", ex.ToString());
                return null;
            }
            finally
            {
                conn.Close();
            }
        }
    }
}
