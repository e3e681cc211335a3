/*
 * Checks how data-permission rules stored in T_AUTH_OPT_RULE become AuthorizeInfo results. A user
 * rule and a role rule merge into one result, several functions are grouped by entity type,
 * constant ranges are widened across subjects, a department rule is refused under its parent's
 * rule, and tree conditions read full codes from entity tables. Each test starts from
 * OptPermissionTests.Seed, either directly or through Rules, which replaces the seeded rules with
 * its own. The constructor first fills the demo area and shop tables that the tree conditions look
 * up. Lookups go through AuthOptService on valrelio_org for user 3, or for user 9 in one test.
 */
using System.Collections.Generic;
using System.Linq;
using VALRELIO.Auth.Core.Cache;
using VALRELIO.Auth.Entity;
using VALRELIO.Runtime.Common;
using Xunit;

namespace VALRELIO.Auth.Service.Tests
{
    public class DataPermissionTests
    {
        /// <summary>
        /// Rule XML for Demo.Order with three conditions: a constant comparison on Amount, a
        /// function condition whose value has the expr: prefix, and an isKey in-list on Area.Id
        /// whose items are prefixed with # or $ and may themselves be an expr: value. The first
        /// test expects each kind back in a different collection of AuthorizeInfo.
        /// </summary>
        const string OrderRuleXml = @"<root type=""Demo.Order""><node><node type=""condition"">
  <node><leaf><attr type=""Demo.Order.Amount"" /><op>gt</op><value>100</value></leaf></node>
  <node op=""and""><leaf><attr type=""Demo.Order.Owner"" /><op>function</op><value>expr:CurrentUser.Id</value></leaf></node>
  <node op=""and""><leaf><attr type=""Demo.Order.Area.Id"" isKey=""true"" /><op>in</op><value>#7,$8,#expr:CurrentUser.AreaId</value></leaf></node>
</node></node></root>";

        /// <summary>
        /// A single equality condition on Status. It is given to role 200 in Rules and to
        /// department 110 in the refusal test, so a Status condition in a result shows that this
        /// rule was used.
        /// </summary>
        const string StatusRuleXml = @"<root type=""Demo.Order""><node><node type=""condition"">
  <node><leaf><attr type=""Demo.Order.Status"" /><op>=</op><value>open</value></leaf></node>
</node></node></root>";

        /// <summary>
        /// Builds a one-condition rule keyed on the Id of the named property, always with the value
        /// #3. The tree test uses Shop, which the constructor gives a row with id 3, and Note, for
        /// which the constructor creates no table.
        /// </summary>
        static string TreeRuleXml(string property)
        {
            return @"<root type=""Demo.Order""><node><node type=""condition"">
  <node><leaf><attr type=""Demo.Order." + property + @".Id"" isKey=""true"" /><op>in</op><value>#3</value></leaf></node>
</node></node></root>";
        }

        /// <summary>
        /// xUnit makes a new instance for each test, so the demo tables are emptied and refilled
        /// before every test. Areas 7 and 8 carry the full codes that the first test's tree filters
        /// expect, and the Path of shop 3 is the full code the last test expects.
        /// </summary>
        public DataPermissionTests()
        {
            TestData.Exec(@"CREATE TABLE IF NOT EXISTS T_DEMO_AREA (Id BIGINT PRIMARY KEY, Name VARCHAR(50), FullCode VARCHAR(50));
                CREATE TABLE IF NOT EXISTS T_DEMO_SHOP (Id BIGINT PRIMARY KEY, Path VARCHAR(50));
                DELETE FROM T_DEMO_AREA; DELETE FROM T_DEMO_SHOP;
                INSERT INTO T_DEMO_AREA VALUES (7, 'North', '001.007'), (8, 'South', '001.008');
                INSERT INTO T_DEMO_SHOP VALUES (3, '9.3');");
        }

        /// <summary>
        /// Function ids are read from AuthCache only after Seed has registered the functions,
        /// because the registration assigns them. All seeded rules are then deleted, leaving user 3
        /// with exactly these: his own rule for the order function (not all, inherit 1), the Status
        /// rule of role 200, which Seed gives him, and an all rule for Sales.Area.Edit.
        /// </summary>
        void Rules()
        {
            OptPermissionTests.Seed();
            string order = AuthCache.getFunctionInfo(OptPermissionTests.Function).FunctionID;
            string area = AuthCache.getFunctionInfo("Sales.Area.Edit").FunctionID;
            TestData.Exec("DELETE FROM T_AUTH_OPT_RULE");
            TestData.Exec("INSERT INTO T_AUTH_OPT_RULE (F_OPT_ID, F_OBJECT_ID, F_OBJECT_TYPE, F_ALL, F_INHERIT, F_OPT_RULE) VALUES " +
                "(" + order + ", 3, 1, 0, 1, '" + AuthorizeInfo.GetAuthorizeInfoJsonString(OrderRuleXml) + "'), " +
                "(" + order + ", 200, 2, 0, 0, '" + AuthorizeInfo.GetAuthorizeInfoJsonString(StatusRuleXml) + "'), " +
                "(" + area + ", 3, 1, 1, 0, NULL)");
        }

        [Fact]
        public void UserRuleAndRoleRuleGiveOneDataPermission()
        {
            Rules();
            // User 3's own rule has F_INHERIT 1, so the result is expected to hold the Amount
            // condition of his rule together with the Status condition of role 200's rule.
            AuthorizeInfo info = new AuthOptService("valrelio_org").GetUserAuthorizeInfo("3", OptPermissionTests.Function);

            Assert.True(info.Permission);
            Assert.Equal(AuthorizeDataState.Limited, info.DataState);
            Assert.Equal("Demo.Order", info.TypeName);
            Assert.Equal("100", Assert.Single(info.GetConditions("Amount")).GetValue());
            Assert.Equal("open", Assert.Single(info.GetConditions("Status")).GetValue());
            AuthorizeCondition owner = Assert.Single(info.GetVariableConditions("Owner"));
            Assert.Equal("CurrentUser.Id", owner.GetConditionValue());
            // Areas 7 and 8 become tree filters carrying the FullCode of their T_DEMO_AREA rows.
            // The # item gives 3 as the fourth argument and the $ item gives 2. The expr: item
            // becomes a nested-function filter with an empty full code.
            Assert.Equal(new[] { "GetTreeFilter('Demo.Area','.','7',3,'001.007')", "GetTreeFilter('Demo.Area','.','8',2,'001.008')",
                "GetTreeFilterWithNestedFunction('Demo.Area','.',CurrentUser.AreaId,3,'')" }, info.InstanceConditions.Select(c => c.GetConditionValue()).ToArray());

            // Once the user rule no longer inherits, the role's Status condition drops out.
            // GetConditions is expected to give null rather than an empty list, while the user's
            // own Amount condition stays.
            TestData.Exec("UPDATE T_AUTH_OPT_RULE SET F_INHERIT = 0 WHERE F_OBJECT_TYPE = 1");
            AuthorizeInfo userOnly = new AuthOptService("valrelio_org").GetUserAuthorizeInfo("3", OptPermissionTests.Function);
            Assert.Null(userOnly.GetConditions("Status"));
            Assert.NotNull(userOnly.GetConditions("Amount"));

            // The obsolete GetAuthItems is called after GetUserAuthorizeInfo on the same service.
            // Warning 618 is switched off only around this call. The variable value is expected to
            // come back with its expr: prefix, which GetConditionValue strips in the first result.
            AuthOptService service = new AuthOptService("valrelio_org");
            service.GetUserAuthorizeInfo("3", OptPermissionTests.Function);
#pragma warning disable 618
            AuthorizeInfo items = service.GetAuthItems("3", OptPermissionTests.Function);
#pragma warning restore 618
            Assert.Equal("expr:CurrentUser.Id", Assert.Single(items.GetVariableConditions("Owner")).GetConditionValue());
        }

        [Fact]
        public void SeveralFunctionsAreGroupedByEntityType()
        {
            Rules();
            Dictionary<string, AuthorizeInfo> infos = new AuthOptService("valrelio_org").GetUserAuthorizeInfo("3", new[] { OptPermissionTests.Function, "Sales.Area.Edit" });

            // Keys follow the order in which the functions were requested. Demo.Area is unlimited
            // because of user 3's all rule for Sales.Area.Edit from Rules.
            Assert.Equal(new[] { "Demo.Order", "Demo.Area" }, infos.Keys);
            Assert.Equal(AuthorizeDataState.Limited, infos["Demo.Order"].DataState);
            Assert.Equal(AuthorizeDataState.Unlimited, infos["Demo.Area"].DataState);
        }

        [Fact]
        public void FunctionWithoutDataPermissionAddsNoGroup()
        {
            // Only the seeded rules apply here. Role 200's all rule covers the order function and
            // nothing covers Sales.Area.Edit, so a single entity group is expected.
            OptPermissionTests.Seed();
            Dictionary<string, AuthorizeInfo> infos = new AuthOptService("valrelio_org").GetUserAuthorizeInfo("3", new[] { OptPermissionTests.Function, "Sales.Area.Edit" });

            KeyValuePair<string, AuthorizeInfo> order = Assert.Single(infos);
            Assert.Equal("Demo.Order", order.Key);
            Assert.Equal(AuthorizeDataState.Unlimited, order.Value.DataState);
        }

        [Fact]
        public void ConstantRulesOfDepartmentAndRoleGiveTheWidestRange()
        {
            OptPermissionTests.Seed();
            string area = AuthCache.getFunctionInfo("Sales.Area.Edit").FunctionID;
            // Two constant number ranges are set for Sales.Area.Edit: 10 to 5000 on department
            // 120, user 3's primary department, and 5 to 20000 on his role 200. The expected
            // result is the widest range, taking the smaller minimum and the larger maximum:
            // min(10, 5) = 5 and max(5000, 20000) = 20000.
            TestData.Exec("INSERT INTO T_AUTH_OPT_RULE (F_OPT_ID, F_OBJECT_ID, F_OBJECT_TYPE, F_ALL, F_INHERIT, F_OPT_RULE) VALUES " +
                "(" + area + ", 120, 0, 0, 0, '" + AuthorizeInfo.GetAuthorizeInfoJsonString("10", "5000", AuthConstantType.Number) + "'), " +
                "(" + area + ", 200, 2, 0, 0, '" + AuthorizeInfo.GetAuthorizeInfoJsonString("5", "20000", AuthConstantType.Number) + "')");
            AuthOptService service = new AuthOptService("valrelio_org");

            Assert.True(service.GetUserOptPermission("3", "Sales.Area.Edit"));
            AuthorizeConstantCondition range = service.GetUserAuthorizeInfo("3", "Sales.Area.Edit").ConstantCondition;
            Assert.Equal(new[] { "5", "20000" }, new[] { range.minValue, range.maxValue });
        }

        [Fact]
        public void DepartmentRuleUnderANonExtendingParentRuleIsRefused()
        {
            OptPermissionTests.Seed();
            string area = AuthCache.getFunctionInfo("Sales.Area.Edit").FunctionID;
            // User 9 belongs to Sales (110) and to its child Sales East (112). Department 110 gets
            // the Status rule without inheritance and 112 gets an all rule. The result is expected
            // to stay Limited with only 110's Status condition, so 112's unlimited rule is not
            // applied under its parent's non-inheriting rule.
            TestData.Exec("INSERT INTO T_ORG_USER_REL (F_USER_ID, F_OBJECT_TYPE, F_OBJECT_ID, F_IS_PRIMARY) VALUES (9, 0, 110, 1), (9, 0, 112, 0)");
            TestData.Exec("INSERT INTO T_AUTH_OPT_RULE (F_OPT_ID, F_OBJECT_ID, F_OBJECT_TYPE, F_ALL, F_INHERIT, F_OPT_RULE) VALUES " +
                "(" + area + ", 110, 0, 0, 0, '" + AuthorizeInfo.GetAuthorizeInfoJsonString(StatusRuleXml) + "'), (" + area + ", 112, 0, 1, 0, NULL)");

            AuthorizeInfo info = new AuthOptService("valrelio_org").GetUserAuthorizeInfo("9", "Sales.Area.Edit");

            Assert.Equal(AuthorizeDataState.Limited, info.DataState);
            Assert.Equal("open", Assert.Single(info.GetConditions("Status")).GetValue());
        }

        [Fact]
        public void TreeConditionTakesTheFullCodeOfTheEntityRow()
        {
            // Built straight from XML, with no service involved. The instance condition's FullCode
            // is expected to be 9.3, the Path of shop 3.
            AuthorizeInfo info = new AuthorizeInfo(TreeRuleXml("Shop"));
            Assert.Equal("9.3", Assert.Single(info.InstanceConditions).FullCode);

            // A rule on Note, which has no table from the constructor, is expected to throw a
            // VALRELIOException whose message contains 000015.
            VALRELIOException error = Assert.ThrowsAny<VALRELIOException>(() => new AuthorizeInfo(TreeRuleXml("Note")));
            Assert.Contains("000015", error.Message);
        }
    }
}
