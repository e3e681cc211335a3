/*
 * Tests the SQL scripts that RegAuthItemServiceProxy builds for registering and unpublishing
 * functions, by running them on valrelio_org and reading the results back through AuthCache. Run
 * and TwoItems are also used by the other test classes to register the two test functions, one
 * plain and one in a function group. The tests cover a first registration, a second one that
 * updates in place, registration inside an id range, reading functions by module, and
 * AuthOptRuleService's rule query for a hand-built set of subjects.
 */
using System.Collections.Generic;
using System.Data;
using VALRELIO.Auth.Core.Cache;
using VALRELIO.Auth.Entity;
using VALRELIO.Org.DataService.Entities;
using VALRELIO.Runtime.DataService;
using Xunit;

namespace VALRELIO.Auth.Service.Tests
{
    public class RegistrationScriptTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test starts with cleared data and
        /// the cache reading from valrelio_org.
        /// </summary>
        public RegistrationScriptTests()
        {
            TestData.Clear();
            AuthCache.SetDataSource("valrelio_org");
        }

        /// <summary>
        /// Scripts are sent through SelectReader and the reader is closed at once. The database is
        /// closed in finally even if the script fails.
        /// </summary>
        internal static void Run(string script)
        {
            GSqlDataAccess dataAccess = GSqlDataAccessFactory.GetDataAccess("valrelio_org");
            dataAccess.OpenDatabase();
            try
            {
                dataAccess.SelectReader(script).Close();
            }
            finally
            {
                dataAccess.CloseDatabase();
            }
        }

        /// <summary>
        /// Returns new objects on each call, so a test may change them freely. Both items are in
        /// module Sales: the plain one has label 5, entity Demo.Order and no group, and the grouped
        /// one has label 6, entity Demo.Area and a selectable group of type 2 named Areas whose
        /// data item id is 77.
        /// </summary>
        internal static FunctionInfo[] TwoItems()
        {
            FunctionInfo plain = TestData.Function("Sales.Order.View", "Sales", "Demo.Order", 5);
            FunctionInfo grouped = TestData.Function("Sales.Area.Edit", "Sales", "Demo.Area", 6);
            grouped.FnGroup = new FnGroupInfo { Name = "Areas", GroupType = 2, IsSelectAble = true, DataItem = new ResourceInfo { Id = "77" } };
            return new[] { plain, grouped };
        }

        [Fact]
        public void RegistrationScriptRegistersUpdatesAndUnpublishes()
        {
            FunctionInfo[] infos = TwoItems();
            // Sales.Old (id 2) is in module Sales but is not among the registered items, and the
            // test expects it to be removed. Other.Item in module Other is not checked.
            TestData.Exec("INSERT INTO T_AUTH_FUNCTIONS (F_FUNCTION_ID, F_FULL_CODE, F_MODULE_CODE) VALUES (2, 'Sales.Old', 'Sales'), (11, 'Other.Item', 'Other')");
            Run(RegAuthItemServiceProxy.GetRegFunctionScript(infos).ToString());
            Assert.Equal(0L, TestData.Scalar("SELECT COUNT(*) FROM T_AUTH_FUNCTIONS WHERE F_FUNCTION_ID = 2"));

            FunctionInfo plain = AuthCache.getFunctionInfo("Sales.Order.View");
            Assert.Equal("Sales.Order.View name", plain.DisplayName);
            Assert.Equal("Sales", plain.ModuleCode);
            Assert.Equal(5, plain.Label.LabelId);
            Assert.True(plain.InstanceSelectAble);
            Assert.Equal("Demo.Order", plain.DataItem.FullCode);
            Assert.Equal("Demo.Order", plain.DataItem.VALRELIOEntityTypeName);
            Assert.Equal("Demo.Order data", plain.DataItem.Name);
            Assert.Equal("EntityAdapter", plain.DataItem.AdapterName);
            Assert.True(plain.DataItem.ColumnSelectAble);
            Assert.Equal(new[] { "Sales" }, plain.DataItem.ModuleCodes);
            // A function without a group is expected to have an empty group id, not null.
            Assert.Equal("", plain.FnGroup.Id);
            FunctionInfo grouped = AuthCache.getFunctionInfo("Sales.Area.Edit");
            Assert.NotEqual(plain.DataItem.Id, grouped.DataItem.Id);
            Assert.Equal("Areas", grouped.FnGroup.Name);
            Assert.Equal(2, grouped.FnGroup.GroupType);
            Assert.True(grouped.FnGroup.IsSelectAble);
            Assert.Equal("77", grouped.FnGroup.DataItem.Id);
            // The group's row in T_AUTH_FNGROUP is found by code Sales, which is the module code
            // of the grouped item, not the group's name.
            Assert.Equal(grouped.FnGroup.Id, TestData.Scalar("SELECT F_ID FROM T_AUTH_FNGROUP WHERE F_CODE = 'Sales'").ToString());

            // Registering again with changed names and in reversed order is expected to update
            // rows in place. There should still be two Sales functions and two resources, the same
            // function id, and the new names.
            infos[0].DisplayName = "Orders";
            infos[0].DataItem.Name = "Order rows";
            Run(RegAuthItemServiceProxy.GetRegFunctionScript(new[] { infos[1], infos[0] }).ToString());
            Assert.Equal(2L, TestData.Scalar("SELECT COUNT(*) FROM T_AUTH_FUNCTIONS WHERE F_MODULE_CODE = 'Sales'"));
            Assert.Equal("", AuthCache.getFunctionInfo("Sales.Order.View").FnGroup.Id);
            Assert.Equal(2L, TestData.Scalar("SELECT COUNT(*) FROM T_AUTH_RESOURCE"));
            Assert.Equal(plain.FunctionID, AuthCache.getFunctionInfo("Sales.Order.View").FunctionID);
            Assert.Equal("Orders", AuthCache.getFunctionInfo("Sales.Order.View").DisplayName);
            Assert.Equal("Order rows", AuthCache.getFunctionInfo("Sales.Order.View").DataItem.Name);

            // UnPublishAuthDataItem returns a script string directly. After it runs, neither
            // function is found.
            Run(RegAuthItemServiceProxy.UnPublishAuthDataItem(infos));
            Assert.Null(AuthCache.getFunctionInfo("Sales.Order.View"));
            Assert.Null(AuthCache.getFunctionInfo("Sales.Area.Edit"));
        }
    
        [Fact]
        public void RangeScriptRegistersInsideTheRangeWithModuleLinks()
        {
            // Moving the grouped item to entity Demo.Order in module Stock makes both items share
            // one data item. SetAuthDataItemModuleCodes merges their module codes to Sales and
            // Stock before the script is built.
            FunctionInfo[] infos = TwoItems();
            infos[1].DataItem.FullCode = "Demo.Order";
            infos[1].ModuleCode = infos[1].DataItem.ModuleCode = "Stock";
            RegAuthItemServiceProxy.SetAuthDataItemModuleCodes(infos);
            // Ids are taken from the range 1000 to 1010: the functions get 1000 and 1001, and the
            // shared data item and the group each get 1000.
            Run(RegAuthItemServiceProxy.GetRegFunctionScript(infos, 1000, 1010).ToString());
            // Between the two runs, rule 1 points at group 1000 and rule 1000 at function 5, each
            // with one detail row. After the second run only rule 1000's detail is expected to
            // remain, and no function is registered twice.
            TestData.Exec("INSERT INTO T_AUTH_OPT_RULE (F_RULE_ID, F_OPT_ID, F_FN_GROUP_ID) VALUES (1, NULL, 1000), (1000, 5, NULL); INSERT INTO T_AUTH_OPT_RULE_DETAIL VALUES (1), (1000)");
            Run(RegAuthItemServiceProxy.GetRegFunctionScript(infos, 1000, 1010).ToString());
            Assert.Equal(1000L, TestData.Scalar("SELECT F_OPT_RULE_ID FROM T_AUTH_OPT_RULE_DETAIL"));

            FunctionInfo plain = AuthCache.getFunctionInfo("Sales.Order.View");
            FunctionInfo grouped = AuthCache.getFunctionInfo("Sales.Area.Edit");
            Assert.Equal(new[] { "1000", "1001" }, new[] { plain.FunctionID, grouped.FunctionID });
            Assert.Equal("1000", plain.DataItem.Id);
            Assert.Equal(plain.DataItem.Id, grouped.DataItem.Id);
            Assert.Equal("", plain.FnGroup.Id);
            Assert.Equal("1000", grouped.FnGroup.Id);
            Assert.Equal(new[] { "Sales", "Stock" }, plain.DataItem.ModuleCodes);
            Assert.Equal(2L, TestData.Scalar("SELECT COUNT(*) FROM T_AUTH_FUNCTIONS"));
        }

        [Fact]
        public void ModuleFunctionsAreReadByModuleCode()
        {
            Run(RegAuthItemServiceProxy.GetRegFunctionScript(TwoItems()).ToString());

            FunctionInfo[] infos = AuthCache.getFunctioninfoByModuleCode("Sales");
            Assert.Equal(new[] { "Sales.Order.View", "Sales.Area.Edit" }, new[] { infos[0].FullCode, infos[1].FullCode });
            Assert.Null(AuthCache.getFunctioninfoByModuleCode("Unknown"));
        }

        /// <summary>
        /// Subjects given directly instead of read from the organisation tables: user 5, department
        /// 10, role 20 and role group 30.
        /// </summary>
        static UserRelationInfo Subjects()
        {
            return new UserRelationInfo
            {
                UserID = "5",
                DeptItems = new[] { new RelationItem { ObjectId = "10" } },
                RoleItems = new[] { new RelationItem { ObjectId = "20" } },
                RoleGroupItems = new[] { new RelationItem { ObjectId = "30" } }
            };
        }

        [Fact]
        public void RuleQueryReadsTheRulesOfTheUsersSubjects()
        {
            Run(RegAuthItemServiceProxy.GetRegFunctionScript(TwoItems()).ToString());
            FunctionInfo order = AuthCache.getFunctionInfo("Sales.Order.View");
            FunctionInfo area = AuthCache.getFunctionInfo("Sales.Area.Edit");
            // Rules for the order function go to user 5, department 10, role 20, group 30 and user
            // 6. User 6 is not among the subjects, so his rule must not be read.
            TestData.Exec("INSERT INTO T_AUTH_OPT_RULE (F_OPT_ID, F_OBJECT_ID, F_OBJECT_TYPE, F_ALL) VALUES " +
                "(" + order.FunctionID + ", 5, 1, 1), (" + order.FunctionID + ", 10, 0, 0), (" + order.FunctionID + ", 20, 2, 0), (" + order.FunctionID + ", 30, 3, 0), (" + order.FunctionID + ", 6, 1, 1)");
            // Admin-module rules for role 20 (Stock) and role 21 (Other). Only role 20 is a
            // subject.
            TestData.Exec("INSERT INTO T_AUTH_OPT_RULE (F_OBJECT_ID, F_OBJECT_TYPE, F_OPT_TYPE, F_OPT_FULL_CODE) VALUES (20, 2, 8, 'Stock'), (21, 2, 8, 'Other')");
            // Maps label 6, the grouped function's label, to value 3.
            TestData.Exec("INSERT INTO T_AUTH_LABEL_GROUP (F_LABEL, F_VALUE) VALUES (6, 3)");
            // Resource rules for the grouped function's data item under label 3: one for
            // department 10 with inherit 1, and one for department 11, which is not a subject.
            TestData.Exec("INSERT INTO T_AUTH_RESOURCE_RULE (F_OBJECT_ID, F_OBJECT_TYPE, F_LABEL, F_RESOURCE_ID, F_INHERIT, F_RES_RULE) VALUES " +
                "(10, 0, 3, " + area.DataItem.Id + ", 1, 'body'), (11, 0, 3, " + area.DataItem.Id + ", 1, 'other')");

            Dictionary<string, OptRuleInfo> byType;
            using (AuthOptRuleService service = new AuthOptRuleService("valrelio_org", order, Subjects()))
            {
                Dictionary<string, OptRuleInfo> rules = service.GetOptRuleDict(out byType);
                string tail = "|" + order.DataItem.Id + "|5";
                // Keys are subject id|subject type|data item id|label, where 5 is the order
                // function's label. They are expected in the order user, department, role, group.
                Assert.Equal(new[] { "5|1" + tail, "10|0" + tail, "20|2" + tail, "30|3" + tail }, rules.Keys);
                Assert.True(rules["5|1" + tail].All);
                Assert.Equal(AuthorizationObjectType.RoleGroup, rules["30|3" + tail].ObjectType);
                // byType keys carry one more segment, which is 0 for this role rule.
                Assert.Contains("20|2" + tail + "|0", byType.Keys);
                Assert.Equal(new[] { "Stock" }, service.GetAdminModuleCodes());
            }
            using (AuthOptRuleService service = new AuthOptRuleService("valrelio_org", area, Subjects()))
            {
                // The function's label 6 maps to 3 through the label group, so department 10's
                // label-3 rule is found and its F_INHERIT of 1 comes back as Extend.
                OptRuleInfo rule = Assert.Single(service.GetOptRuleDict(out byType).Values);
                Assert.Equal("10", rule.ObjectId);
                Assert.Equal("3", rule.LabelValue);
                Assert.Equal("body", rule.OptRuleXml);
                Assert.True(rule.Extend);
                Assert.Contains("10|0|" + area.DataItem.Id + "|3|1", byType.Keys);
            }
            // Role 20 now has a resource rule under label 6 itself. It is expected to come back as
            // the single rule, in place of department 10's label-group rule.
            TestData.Exec("INSERT INTO T_AUTH_RESOURCE_RULE (F_OBJECT_ID, F_OBJECT_TYPE, F_LABEL, F_RESOURCE_ID, F_RES_RULE) VALUES (20, 2, 6, " + area.DataItem.Id + ", 'own label')");
            using (AuthOptRuleService service = new AuthOptRuleService("valrelio_org", area, Subjects()))
            {
                OptRuleInfo rule = Assert.Single(service.GetOptRuleDict(out byType).Values);
                Assert.Equal("20", rule.ObjectId);
                Assert.Equal("own label", rule.OptRuleXml);
            }
        }
    }
}
