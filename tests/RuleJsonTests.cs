/*
 * Tests for converting authorization rules between XML, JSON and AuthorizeInfo objects, for
 * merging rules, and for the registration helpers of RegAuthItemServiceProxy. Most cases parse a
 * rule from XML or JSON, check the conditions, operators and visible properties that result, and
 * some write the rule back to XML. Several tests share the DeptRuleXml fixture, and some derive
 * variants from it with string Replace calls. They run in-process without the database.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
using VALRELIO.Auth.Entity;
using VALRELIO.Auth.Serialization;
using Xunit;

namespace VALRELIO.Auth.Service.Tests
{
    public class RuleJsonTests
    {
        /// <summary>
        /// The shared Org.Dept rule has a Code equality leaf, an and-ed Parent.Id "in" leaf whose
        /// list mixes a plain id, a "#" id and a "$" id, and a visiblemeta leaf. Other tests
        /// rewrite this text with Replace, so the replaced substrings must stay exactly as written
        /// here.
        /// </summary>
        internal const string DeptRuleXml = @"<root type=""Org.Dept""><node>
  <node type=""condition"">
    <node><leaf><attr type=""Org.Dept.Code"" /><op>=</op><value>001</value></leaf></node>
    <node op=""and""><leaf><attr type=""Org.Dept.Parent.Id"" isKey=""true"" /><op>in</op><value>5,#6,$7</value></leaf></node>
  </node>
  <node type=""visiblemeta""><leaf><value>Code,Name</value></leaf></node>
</node></root>";

        [Fact]
        public void RuleXmlBecomesJsonAndReadsBack()
        {
            // XML goes to a JSON string and is then read into a fresh AuthorizeInfo, so every
            // assertion below checks the JSON round trip rather than the XML parser alone.
            string json = AuthorizeInfo.GetAuthorizeInfoJsonString(DeptRuleXml);
            AuthorizeInfo info = JsonSerializer.ToObject(new AuthorizeInfo(), json);

            Assert.Equal("Org.Dept", info.TypeName);
            // Operators are the attribute paths with the root type removed, cut to their first
            // remaining segment, so Org.Dept.Parent.Id counts as Parent.
            Assert.Equal(new[] { "Code", "Parent" }, info.Operators);
            AuthorizeCondition code = Assert.Single(info.GetConditions("Code"));
            Assert.Equal("001", code.GetValue());
            Assert.Equal(AuthConditionRelation.Equal, code.OP);
            AuthorizeInstanceCondition[] parents = info.InstanceConditions;
            // The list "5,#6,$7" becomes three instance conditions, with the prefixed ids first:
            // "#6" gives IncludeChild with Function, "$7" gives OnlyChild with Function, and the
            // plain 5 stays an IN condition.
            Assert.Equal(new[] { "6", "7", "5" }, parents.Select(c => c.GetValue()).ToArray());
            Assert.Equal(new[] { true, false, false }, parents.Select(c => c.IncludeChild).ToArray());
            Assert.Equal(new[] { false, true, false }, parents.Select(c => c.OnlyChild).ToArray());
            Assert.Equal(new[] { AuthConditionRelation.Function, AuthConditionRelation.Function, AuthConditionRelation.IN }, parents.Select(c => c.OP).ToArray());
            Assert.All(parents, c => Assert.Equal(AuthConditionRelation.AND, c.Relation));
            Assert.Equal(new[] { "Code", "Name" }, info.VisablePropertys);
            Assert.Equal(AuthorizeDataState.Limited, info.DataState);

            string xml = info.GetXml();
            Assert.Contains(@"<attr type=""Code"" /><op>=</op><value>001</value>", xml);
            // Written back, the Parent leaf is expected to begin with the plain id 5. Only that
            // prefix of the element is checked.
            Assert.Contains(@"<node op=""and""><leaf><attr type=""Parent"" /><op>in</op><value>5</value>", xml);
            Assert.Contains(@"<node type=""visiblemeta""><leaf><value>Code,Name</value>", xml);

            // Eight parallel slots each rebuild the rule up to 50 times and compare the output
            // with the first XML. Each slot writes only its own array entry and stops at its first
            // mismatch.
            bool[] differs = new bool[8];
            System.Threading.Tasks.Parallel.For(0, differs.Length, n =>
            {
                for (int run = 0; run < 50 && !differs[n]; run++)
                    differs[n] = new AuthorizeInfo(DeptRuleXml).GetXml() != xml;
            });
            Assert.DoesNotContain(true, differs);

            // An extra node is wrapped around the and-ed leaf. The test checks that this second
            // condition becomes a group and that its nested leaf still contributes Parent to
            // Operators.
            string nested = DeptRuleXml.Replace(@"<node op=""and""><leaf>", @"<node op=""and""><node><leaf>").Replace("$7</value></leaf></node>", "$7</value></leaf></node></node>");
            AuthorizeInfo grouped = JsonSerializer.ToObject(new AuthorizeInfo(), AuthorizeInfo.GetAuthorizeInfoJsonString(nested));
            Assert.True(grouped.Conditions.Conditions[1].IsGroup);
            Assert.Equal(new[] { "Code", "Parent" }, grouped.Operators);

            string empty = @"<root type=""Org.Dept""><node><node type=""condition""><none /></node></node></root>";
            Assert.Equal(@"<root type=""Org.Dept""><node type=""condition"" /></root>", new AuthorizeInfo(empty).GetXml());
        }
    
        [Fact]
        public void FullAccessLiteralAcceptsAll()
        {
            // This literal is the full-access form. It gives AllAccept and Unlimited, and
            // GetConditions then returns null rather than an empty list.
            AuthorizeInfo info = new AuthorizeInfo("<root>*<root>");

            Assert.True(info.AllAccept);
            Assert.Equal(AuthorizeDataState.Unlimited, info.DataState);
            Assert.Null(info.GetConditions("Code"));
        }

        [Fact]
        public void ConstantRuleSpansItsConditions()
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            // Two Number ranges, 9–10 and 10–100, are serialized. Their JSON condition arrays
            // (JavaScriptSerializer yields ArrayList and Dictionary) are then merged into the
            // first rule.
            Dictionary<string, object> first = serializer.Deserialize<Dictionary<string, object>>(AuthorizeInfo.GetAuthorizeInfoJsonString("9", "10", AuthConstantType.Number));
            Dictionary<string, object> second = serializer.Deserialize<Dictionary<string, object>>(AuthorizeInfo.GetAuthorizeInfoJsonString("10", "100", AuthConstantType.Number));
            ArrayList conditions = (ArrayList)((Dictionary<string, object>)first["Conditions"])["Conditions"];
            conditions.AddRange((ArrayList)((Dictionary<string, object>)second["Conditions"])["Conditions"]);

            // Reading the merged rule back gives one constant condition spanning the lowest
            // minimum and the highest maximum: 9 and 100.
            AuthorizeInfo info = JsonSerializer.ToObject(new AuthorizeInfo(), serializer.Serialize(first));

            Assert.Equal("Number", info.TypeName);
            Assert.Equal(AuthConstantType.Number, info.ConstantCondition.ConstantConditionType);
            Assert.Equal("9", info.ConstantCondition.minValue);
            Assert.Equal("100", info.ConstantCondition.maxValue);
        }

        [Fact]
        public void ConcatUnitesConditionsUnlessOneAcceptsAll()
        {
            AuthorizeInfo dept = new AuthorizeInfo(DeptRuleXml);
            AuthorizeInfo user = new AuthorizeInfo(DeptRuleXml.Replace("Org.Dept.Code", "Org.Dept.Name").Replace("Code,Name", "Code,Title"));

            // Operators are united in first-seen order without duplicates: Code and Parent from
            // dept, then Name from user. Visible properties combine the same way, giving Code,
            // Name, Title.
            AuthorizeInfo united = AuthorizeInfo.Concat(new[] { dept, user });
            Assert.Equal(new[] { "Code", "Parent", "Name" }, united.Operators);
            Assert.Equal(new[] { "Code", "Name", "Title" }, united.VisablePropertys);
            Assert.Equal(AuthorizeDataState.Limited, united.DataState);

            // Any input that accepts all makes the merged rule accept all, whatever the other
            // inputs restrict.
            AuthorizeInfo all = AuthorizeInfo.Concat(new[] { new AuthorizeInfo(DeptRuleXml), new AuthorizeInfo("<root>*<root>") });
            Assert.True(all.AllAccept);
            Assert.Equal(AuthorizeDataState.Unlimited, all.DataState);
        }

        [Fact]
        public void RangeScriptRefusesMoreItemsThanIds()
        {
            FunctionInfo[] infos = { TestData.Function("M1.A", "M1", "Demo.A"), TestData.Function("M1.B", "M1", "Demo.B") };

            // The test only checks that the exception message carries this code.
            AuthOptException error = Assert.Throws<AuthOptException>(() => RegAuthItemServiceProxy.GetRegFunctionScript(infos, 100, 101));
            Assert.Contains("000007", error.Message);
        }

        [Fact]
        public void ItemsOfOneDataItemShareTheirModuleCodes()
        {
            FunctionInfo[] infos = { TestData.Function("M1.A", "M1", "Demo.A"), TestData.Function("M2.A", "M2", "Demo.A"), TestData.Function("M2.B", "M2", "Demo.B") };
            // The data item's own ModuleCode is changed here, yet M2 still appears in the result
            // below. That shows ModuleCodes are gathered from the ModuleCode of every function
            // sharing the data item's code.
            infos[1].DataItem.ModuleCode = "M1";

            RegAuthItemServiceProxy.SetAuthDataItemModuleCodes(infos);

            Assert.Equal(new[] { "M1", "M2" }, infos[0].DataItem.ModuleCodes);
            Assert.Equal(new[] { "M1", "M2" }, infos[1].DataItem.ModuleCodes);
            Assert.Equal(new[] { "M2" }, infos[2].DataItem.ModuleCodes);
        }
    }
}
