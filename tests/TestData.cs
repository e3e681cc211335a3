/*
 * Test helpers that run raw SQL against the database named by the "valrelio_org" connection
 * string, empty the authorization and organization tables, and build in-memory FunctionInfo
 * fixtures. Test parallelization is turned off for the whole assembly, so tests that write to and
 * clear these shared tables do not overlap.
 */
using System.Configuration;
using MySqlConnector;
using VALRELIO.Auth.Entity;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VALRELIO.Auth.Service.Tests
{
    /// <summary>
    /// Rows of the tests' own, written straight to the local database.
    /// </summary>
    static class TestData
    {
        /// <summary>
        /// Each call opens its own connection, which is closed when disposed. A missing
        /// "valrelio_org" entry fails with a NullReferenceException on ConnectionString.
        /// </summary>
        internal static void Exec(string sql)
        {
            using (MySqlConnection connection = new MySqlConnection(ConfigurationManager.ConnectionStrings["valrelio_org"].ConnectionString))
            {
                connection.Open();
                new MySqlCommand(sql, connection).ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns the first column of the first row, or null when the query returns no rows.
        /// </summary>
        internal static object Scalar(string sql)
        {
            using (MySqlConnection connection = new MySqlConnection(ConfigurationManager.ConnectionStrings["valrelio_org"].ConnectionString))
            {
                connection.Open();
                return new MySqlCommand(sql, connection).ExecuteScalar();
            }
        }

        /// <summary>
        /// Deletes every row from each table in the listed order. A failing DELETE stops the loop
        /// and leaves the remaining tables untouched.
        /// </summary>
        internal static void Clear()
        {
            foreach (string table in new[] { "T_AUTH_FUNCTIONS", "T_AUTH_RESOURCE", "T_AUTH_FNGROUP", "T_AUTH_RES_MODULE_REL", "T_AUTH_OPT_RULE",
                "T_AUTH_OPT_RULE_DETAIL", "T_AUTH_RESOURCE_RULE", "T_AUTH_LABEL_GROUP", "T_ORG_UNIT", "T_ORG_ROLE_GROUP", "T_ORG_ROLE", "T_ORG_USER_REL" })
                Exec("DELETE FROM " + table);
        }

        /// <summary>
        /// The data item takes the function's module code. For example, "M1.A" gets the display
        /// name "M1.A name". The label id defaults to 1.
        /// </summary>
        internal static FunctionInfo Function(string fullCode, string moduleCode, string dataItemCode, int label = 1)
        {
            return new FunctionInfo
            {
                FullCode = fullCode,
                ModuleCode = moduleCode,
                DisplayName = fullCode + " name",
                Label = new AuthLabel { LabelId = label },
                InstanceSelectAble = true,
                DataItem = new ResourceInfo { FullCode = dataItemCode, ModuleCode = moduleCode, Name = dataItemCode + " data", AdapterName = "EntityAdapter", ColumnSelectAble = true }
            };
        }
    }
}
