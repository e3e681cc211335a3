// Stand-in for the platform's data access (VALRELIO.Runtime.DataService) on MariaDB through
// MySqlConnector. A data source name is a connection string name of the application's
// configuration. SQL in the platform's dialect is translated to MariaDB before it runs.
using System.Collections.Generic;
using System.Linq;
using System.Configuration;
using System.Data;
using System.Text.RegularExpressions;
using MySqlConnector;

namespace VALRELIO.Runtime.DataService
{
    public static class GSqlDataAccessFactory
    {
        public static GSqlDataAccess GetDataAccess(string dataSourceName)
        {
            return new GSqlDataAccess(ConfigurationManager.ConnectionStrings[dataSourceName].ConnectionString);
        }
    }

    public class GSqlDataAccess
    {
        private readonly MySqlConnection connection;

        internal GSqlDataAccess(string connectionString)
        {
            connection = new MySqlConnection(connectionString);
        }

        public ConnectionState ConnState
        {
            get { return connection.State; }
        }

        public void OpenDatabase()
        {
            connection.Open();
        }

        public void CloseDatabase()
        {
            connection.Close();
        }

        /// <summary>
        /// Runs a script of the platform's dialect; the result sets of its selects are read in turn.
        /// </summary>
        public IDataReader SelectReader(string gsql)
        {
            return new MySqlCommand(ToMariaDb(gsql), connection).ExecuteReader();
        }

        /// <summary>
        /// Runs plain SQL whose values are given as parameters (@name).
        /// </summary>
        public IDataReader SelectReader(string sql, IDictionary<string, object> parameters)
        {
            MySqlCommand command = new MySqlCommand(sql, connection);
            foreach (KeyValuePair<string, object> parameter in parameters)
                command.Parameters.AddWithValue(parameter.Key, parameter.Value);
            return command.ExecuteReader();
        }

        /// <summary>
        /// Turns the dialect's script into one MariaDB compound statement: declared variables
        /// start as NULL user variables, SELECT @v = x becomes SELECT x INTO @v, IF ... END; becomes
        /// IF ... END IF;, and the dialect's functions become MariaDB's.
        /// </summary>
        internal static string ToMariaDb(string gsql)
        {
            string sql = Regex.Replace(gsql, @"--[^\r\n]*", "");
            sql = Regex.Replace(sql, @"\bDECLARE\s+([^;]*);", m =>
                "SET " + string.Join(", ", Regex.Matches(m.Groups[1].Value, @"@\w+").Cast<Match>().Select(v => v.Value + "=NULL")) + ";",
                RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\bSELECT\s+(@\w+)\s*=\s*(.*?)\s+FROM\b", "SELECT $2 INTO $1 FROM", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            sql = Regex.Replace(sql, @"\bISNULL\s*\(", "IFNULL(", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\bCHARINDEX\s*\(", "LOCATE(", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\bTO_CHAR\s*\(([^()]*)\)", "CAST($1 AS CHAR)", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\bDELETE\s+(?!FROM\b)", "DELETE FROM ", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\bdbo\.", "", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\bEND\s*;", "END IF;", RegexOptions.IgnoreCase);
            sql = sql.TrimEnd();
            return "BEGIN NOT ATOMIC\n" + sql + (sql.Length == 0 || sql.EndsWith(";") ? "" : ";") + "\nEND";
        }
    }
}
