/*
 * Checks whether a user may use a registered function through the subjects that Seed puts in the
 * organisation tables: his own rule, a department or parent department, a post, a role, a role
 * group reached by inheritance, or an admin-module rule. Seed builds the whole fixture and is
 * shared with DataPermissionTests. It clears the data and registers the two test functions before
 * inserting organisation rows and rules, because the rules need the function id that registration
 * assigns. Further tests cover error codes for bad requests, relations and results kept in a host
 * session, and per-module results.
 */
using System;
using System.Collections.Generic;
using VALRELIO.Auth.Core.Cache;
using VALRELIO.Org.DataService;
using VALRELIO.Org.DataService.Entities;
using VALRELIO.Runtime.Common.Context;
using Xunit;

namespace VALRELIO.Auth.Service.Tests
{
    /// <summary>
    /// Head(100) > Sales(110) > Sales East(112); Head > Stock(120) with the post Stock keeper(121);
    /// role groups All(300) > Managers(310) holding the roles Manager(200) and Clerk(210).
    /// </summary>
    public class OptPermissionTests
    {
        internal const string Function = "Sales.Order.View";

        /// <summary>
        /// xUnit creates a new instance for each test, so every test here starts from a freshly
        /// seeded fixture.
        /// </summary>
        public OptPermissionTests()
        {
            Seed();
        }

        internal static void Seed()
        {
            TestData.Clear();
            AuthCache.SetDataSource("valrelio_org");
            RegistrationScriptTests.Run(RegAuthItemServiceProxy.GetRegFunctionScript(RegistrationScriptTests.TwoItems()).ToString());
            string id = AuthCache.getFunctionInfo(Function).FunctionID;
            // Users 3 to 8 all sit in Stock (120), which has no rule, and users 3 and 4 also hold
            // Manager (200) and Clerk (210). For users 5 to 8, only their own rules decide.
            TestData.Exec(@"INSERT INTO T_ORG_UNIT (F_ID, F_NAME, F_PARENT_ID, F_IS_POST) VALUES
                (100, 'Head', NULL, 0), (110, 'Sales', 100, 0), (112, 'Sales East', 110, 0), (120, 'Stock', 100, 0), (121, 'Stock keeper', 120, 1);
                INSERT INTO T_ORG_ROLE_GROUP (F_ID, F_NAME, F_PARENT_ID) VALUES (300, 'All', NULL), (310, 'Managers', 300);
                INSERT INTO T_ORG_ROLE (F_ID, F_NAME, F_GROUP_ID) VALUES (200, 'Manager', 310), (210, 'Clerk', 310);
                INSERT INTO T_ORG_USER_REL (F_USER_ID, F_OBJECT_TYPE, F_OBJECT_ID, F_IS_PRIMARY) VALUES
                (1, 0, 112, 1), (2, 0, 121, 1), (3, 0, 120, 1), (3, 2, 200, 0), (4, 0, 120, 1), (4, 2, 210, 0),
                (5, 0, 120, 1), (6, 0, 120, 1), (7, 0, 120, 1), (8, 0, 120, 1);");
            // Columns are function, subject id, subject type (0 department or post, 1 user, 2
            // role, 3 role group), all, inherit and suspended. Department 110 covers user 1
            // through its child 112, post 121 covers user 2 and role 200 covers user 3. Clerk's
            // rule is not all but inherits, which reaches group 310's all rule. User 7's rule is
            // suspended.
            TestData.Exec("INSERT INTO T_AUTH_OPT_RULE (F_OPT_ID, F_OBJECT_ID, F_OBJECT_TYPE, F_ALL, F_INHERIT, F_IS_SUSPEND) VALUES " +
                "(" + id + ", 110, 0, 1, 0, 0), (" + id + ", 121, 0, 1, 0, 0), (" + id + ", 200, 2, 1, 0, 0), (" + id + ", 210, 2, 0, 1, 0), " +
                "(" + id + ", 310, 3, 1, 0, 0), (" + id + ", 5, 1, 1, 0, 0), (" + id + ", 7, 1, 1, 0, 1)");
            // An admin-module rule for user 8: operation type 8 with the module code Sales and no
            // function id.
            TestData.Exec("INSERT INTO T_AUTH_OPT_RULE (F_OBJECT_ID, F_OBJECT_TYPE, F_OPT_TYPE, F_OPT_FULL_CODE) VALUES (8, 1, 8, 'Sales')");
        }

        static bool May(string userId, string function = Function)
        {
            return new AuthOptService("valrelio_org").GetUserOptPermission(userId, function);
        }

        [Fact]
        public void UserMayUseAFunctionThroughAnyOfHisSubjects()
        {
            Assert.True(May("5"), "user rule");
            Assert.True(May("1"), "rule of the parent department");
            Assert.True(May("2"), "post rule");
            Assert.True(May("3"), "role rule");
            Assert.True(May("8"), "admin module");
            // Registers a function in module Stock whose full code contains Sales. It is expected
            // to be refused for user 8, so the admin rule matches by module rather than by text in
            // the code.
            RegistrationScriptTests.Run(RegAuthItemServiceProxy.GetRegFunctionScript(new[] { TestData.Function("Stock.Sales.List", "Stock", "Demo.List") }).ToString());
            Assert.False(May("8", "Stock.Sales.List"), "admin module named inside another code");
            // User 0 has no membership and no rule, yet is expected to be allowed.
            Assert.True(May("0"), "administrator");
            Assert.False(May("6"), "no rule");
            Assert.False(May("7"), "suspended rule");
        }

        [Fact]
        public void RoleRuleWithInheritanceReachesItsRoleGroup()
        {
            // Clerk's own rule is limited, so an unlimited result shows that inheritance brought
            // in the all rule of the Managers group.
            AuthorizeInfo info = new AuthOptService("valrelio_org").GetUserAuthorizeInfo("4", Function);

            Assert.True(info.Permission);
            Assert.Equal(AuthorizeDataState.Unlimited, info.DataState);
        }

        /// <summary>
        /// Each case expects an AuthOptException whose message contains its code: an empty user id,
        /// an unknown function, and a user id with no membership in the seed.
        /// </summary>
        [Theory]
        [InlineData("", Function, "000001")]
        [InlineData("5", "No.Such.Function", "000003")]
        [InlineData("99", Function, "000004")]
        public void BadRequestsRaiseTheirCodes(string userId, string function, string code)
        {
            AuthOptException error = Assert.Throws<AuthOptException>(() => May(userId, function));
            Assert.Contains(code, error.Message);
        }

        [Fact]
        public void HostSessionSuppliesRelationsAndKeepsTheResult()
        {
            // The session hands user 1's relations to the service under OrgContext/OrgInfo. The
            // result is expected to be stored in the session under userId|function, and a lookup
            // for user 6 must not reuse user 1's relations. SessionContext is static, so finally
            // clears it to keep other tests from seeing this session.
            DataContextDictionary session = new DataContextDictionary { ContextKey = "session-1" };
            session.SetValue("OrgContext", new Dictionary<string, object> { { "OrgInfo", DataService.Instance.GetUserRels(1) } });
            DataContextManager.SessionContext = session;
            try
            {
                AuthorizeInfo info = new AuthOptService("valrelio_org").GetUserAuthorizeInfo("1", Function);

                Assert.True(info.Permission);
                Assert.Same(info, session.GetValue("1|" + Function));
                Assert.False(May("6"), "another user keeps his own relations");
                Assert.Equal("1", ((UserRelationInfo)session.GetValue(new[] { "OrgContext", "OrgInfo" })).UserID);
            }
            finally
            {
                DataContextManager.SessionContext = null;
            }
        }

        [Fact]
        public void ModuleInfoListsEveryFunctionOfTheModule()
        {
            // User 5 has an all rule for the order function only, so Sales.Area.Edit comes back as
            // NoPermission instead of being left out. An unknown module throws with code 000005.
            Dictionary<string, AuthorizeInfo> infos = new AuthOptService("valrelio_org").GetAuthItemModuleInfo("5", "Sales");

            Assert.Equal(new[] { Function, "Sales.Area.Edit" }, infos.Keys);
            Assert.Equal(AuthorizeDataState.Unlimited, infos[Function].DataState);
            Assert.Equal(AuthorizeDataState.NoPermission, infos["Sales.Area.Edit"].DataState);
            AuthOptException error = Assert.Throws<AuthOptException>(() => new AuthOptService("valrelio_org").GetAuthItemModuleInfo("5", "Unknown"));
            Assert.Contains("000005", error.Message);
        }
    }
}
