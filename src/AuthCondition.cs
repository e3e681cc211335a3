/*
 * Models two kinds of permission condition read from an authorization XML leaf: a plain comparison
 * condition that keeps the base reading, and an instance condition whose value may pack several
 * entity keys behind markers. When the base constructor reads XML, it calls the overridden Init.
 * Init splits the raw value into buckets by the '#', '$' and 'expr:' markers and clones this
 * condition once per piece. It registers the earlier pieces with the parent group and copies the
 * last piece's state back into this object. For non-variable child pieces, the tree full code is
 * fetched through the metadata engine and the entity's query service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;

namespace VALRELIO.Auth.Service
{

    using VALRELIO.Auth.Core;
    using VALRELIO.Auth.Entity;
    using VALRELIO.Runtime.Common;
    using VALRELIO.Runtime.Metadata.Model;
    using VALRELIO.Runtime.Metadata.Model.Entity;
    using VALRELIO.Runtime.Metadata.Engine;


    using VALRELIO.Runtime.Metadata;
    using System.Collections;

    using VALRELIO.Runtime.DataObject;
    using VALRELIO.Runtime.DataObject.Entity;
    using VALRELIO.Runtime.DataObject.Extensions;
    using VALRELIO.Runtime.Biz.Query;
    using VALRELIO.Runtime.Biz.Service;

    /// <summary>
    /// 实体比较式权限条件，该式条件较为普遍，如机构编码相等，所有者标识相等等等
    /// </summary>
    [Serializable]
    public sealed class AuthCondtion : AuthorizeCondition
    {
        /// <summary>
        /// Reads the leaf entirely through the base constructor, using the base getoperater and
        /// Init unchanged.
        /// </summary>
        internal AuthCondtion(XmlNode node, AuthorizeInfo root, AuthorizeConditionGroup group) : base(node, root, group) { }

        /// <summary>
        /// Used by the JSON converter, which fills the fields directly, so no XML is read.
        /// </summary>
        internal AuthCondtion()
        {
        }
    }

    /// <summary>
    /// 实例权限条件
    /// </summary>
    [Serializable]
    public sealed class AuthorizeInstanceCondition : AuthorizeCondition
    {

        /// <summary>
        /// The base constructor calls ReadXml, which calls the Init override below, so all
        /// splitting and group registration happen before this empty body runs.
        /// </summary>
        internal AuthorizeInstanceCondition(XmlNode node, AuthorizeInfo root, AuthorizeConditionGroup group) : base(node, root, group) { }

        /// <summary>
        /// Used by the JSON converter; no splitting or full-code lookup happens, because the fields
        /// are assigned from the dictionary instead.
        /// </summary>
        internal AuthorizeInstanceCondition()
        {

        }

        /// <summary>
        /// 初始化方法
        /// </summary>
        protected override void Init()
        {
            // At this point value still holds the raw comma list read from leaf/value, for example
            // "#12,$7,99".
            List<AuthorizeInstanceCondition> instanceConditions = this.getInstanceConditions(value);

            // The last piece is added to the list without being registered with the group, so this
            // object takes over its value, flags, operator and full code to stand in for it; the
            // earlier pieces were registered as conditions of their own.
            AuthorizeInstanceCondition last = instanceConditions[instanceConditions.Count - 1];
            value = last.GetValue();
            includeChild = last.IncludeChild;
            onlyChild = last.OnlyChild;
            op = last.OP;
            isvariablecondition = last.IsVariableCondition;
            // getCondtionValue hands back this.value unchanged, so this line keeps the value just
            // copied from the last piece.
            value = getCondtionValue(this);
            fullCode = last.FullCode;



        }

        /// <summary>
        /// 得到操作符
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        protected override string getoperater(string value)
        {
            // Strips the root type prefix and then drops the final dotted segment: with TypeName
            // "Org.User", "Org.User.Dept.ID" becomes "Dept.ID" and then "Dept".
            if (value.IndexOf(root.TypeName) >= 0)
            {
                value = value.Replace(root.TypeName + ".", "");
            }
            if (value.IndexOf(".") > 0)
            {
                value = value.Substring(0, value.LastIndexOf("."));
            }
            return value;
        }

        #region private method


        /// <summary>
        /// 读取值
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private List<AuthorizeInstanceCondition> getInstanceConditions(string value)
        {
            List<AuthorizeInstanceCondition> list = new List<AuthorizeInstanceCondition>();

            // Slots 0 to 5 hold the '#' items, '$' items, '#expr:' items, '$expr:' items, unmarked
            // items and 'expr:' items, each slot as one comma-joined string.
            string[] conditions = getConditions(value);

            // Counts the pieces that will be created: every comma item in the marked slots counts
            // on its own, but the unmarked slot 4 counts once, because it becomes a single
            // condition.
            int enableConditionLength = 0;

            for (int index = 0; index < conditions.Length; index++)
            {
                if (!string.IsNullOrEmpty(conditions[index]))
                {
                    if (index == 0 || index == 1 || index == 2 || index == 3 || index == 5)
                    {
                        enableConditionLength += conditions[index].Split(',').Length;
                    }
                    else
                    {
                        enableConditionLength++;
                    }

                }
            }


            // addlength is the 1-based position of the next piece, and a piece is registered with
            // the group only while its position is below the total. For "#12,$7,99" the total is
            // 3, so 12 and 7 are registered and 99 is not.
            int addlength = 1;

            //增加自身的上下结（如果有）
            if (!string.IsNullOrEmpty(conditions[0]))
                addlength = this.addNewVariableConditionInstance(getNewConditions(conditions[0], true, false, false), addlength, enableConditionLength, list);
            // Flags passed are includeChild, onlyChild and isvariable: '#' items include children,
            // '$' items match only children, the three 'expr:' slots are variable, and the
            // unmarked slot gets no flags.
            if (!string.IsNullOrEmpty(conditions[1]))
                addlength = this.addNewVariableConditionInstance(getNewConditions(conditions[1], false, true, false), addlength, enableConditionLength, list);
            if (!string.IsNullOrEmpty(conditions[2]))
                addlength = this.addNewVariableConditionInstance(getNewConditions(conditions[2], true, false, true), addlength, enableConditionLength, list);
            if (!string.IsNullOrEmpty(conditions[3]))
                addlength = this.addNewVariableConditionInstance(getNewConditions(conditions[3], false, true, true), addlength, enableConditionLength, list);
            if (!string.IsNullOrEmpty(conditions[5]))
                addlength = this.addNewVariableConditionInstance(getNewConditions(conditions[5], false, false, true), addlength, enableConditionLength, list);
            //增加自身
            if (!string.IsNullOrEmpty(conditions[4]))
                this.addNewInstance(getNewCondition(conditions[4], false, false, false), false, list);


            return list;
        }

        /// <summary>
        /// 得到变化节点
        /// </summary>
        /// <param name="condtion"></param>
        /// <returns></returns>
        private AuthorizeInstanceCondition[] getNewConditions(string value, bool includeChild, bool onlyChild, bool isvariable)
        {
            List<AuthorizeInstanceCondition> list = new List<AuthorizeInstanceCondition>();

            // Each comma item in one slot becomes a separate condition carrying the same flags.
            foreach (var item in value.Split(','))
            {
                AuthorizeInstanceCondition c = getNewCondition(item, includeChild, onlyChild, isvariable);

                list.Add(c);
            }

            return list.ToArray();

        }

        /// <summary>
        /// Adds the pieces in order, telling each one whether its position is still below the
        /// total, and returns the advanced position to the next slot.
        /// </summary>
        private int addNewVariableConditionInstance(AuthorizeInstanceCondition[] conditions, int addlength, int enableConditionLength, List<AuthorizeInstanceCondition> list)
        {
            foreach (AuthorizeInstanceCondition c in conditions)
            {
                addlength += addNewInstance(c, addlength < enableConditionLength, list);
            }

            return addlength;
        }


        /// <summary>
        /// A registered piece goes to the shared group through both AddParentCondition and
        /// AddRelation, while an unregistered one only lands in the local list; the return of 1
        /// advances the caller's position.
        /// </summary>
        private int addNewInstance(AuthorizeInstanceCondition condition, bool addParent, List<AuthorizeInstanceCondition> list)
        {
            if (addParent)
            {
                group.AddParentCondition(condition);
                group.AddRelation(condition);
            }
            list.Add(condition);
            return 1;

        }


        /// <summary>
        /// 得到新的
        /// </summary>
        /// <param name="value"></param>
        /// <param name="includeChild"></param>
        /// <param name="onlyChild"></param>
        /// <returns></returns>
        private AuthorizeInstanceCondition getNewCondition(string value, bool includeChild, bool onlyChild, bool isvariable)
        {

            // A shallow copy, so the clone shares root, group, OptRuleInfo and the previous/next
            // references with this condition.
            AuthorizeInstanceCondition c = (AuthorizeInstanceCondition)this.MemberwiseClone();

            c.operater = operater;
            c.op = op;
            c.value = value;
            // Child matching is expressed as a Function comparison, replacing the operator copied
            // from this condition.
            if (includeChild || onlyChild)
            {
                c.op = AuthConditionRelation.Function;
            }
            c.includeChild = includeChild;
            c.onlyChild = onlyChild;
            c.isvariablecondition = isvariable;

            #region 查找FullCode
            // The full code is looked up only for non-variable child pieces on roots other than
            // the listed organization types; every other clone keeps the full code copied from
            // this.
            if (!isvariable)
            {
                if (includeChild || onlyChild)
                {
                    if (!this.Root.TypeName.Equals("#Org.OrgUnit") && !this.Root.TypeName.Equals("#Org.Dept") && !this.Root.TypeName.Equals("#Org.DeptUser") && !this.Root.TypeName.Equals("Org.OrgUnit") && !this.Root.TypeName.Equals("Org.Dept") && !this.Root.TypeName.Equals("Org.DeptUser"))
                    {
                        string operaterEntityName = AuthOptService.getOpraterEntityName(this);

                        var entity = MetadataEngineFactory.Engine.GetObject<IPersistentEntityInfo>(operaterEntityName);

                        // Entities derived from BaseTree carry the code in their FullCode property
                        // directly; other entities must declare a property whose extend data maps
                        // TreePropertyKey to FullCode, or a metadata exception is thrown.
                        IPersistentEntityInfo treeEntity = MetadataEngineFactory.Engine.GetObject<IPersistentEntityInfo>("VALRELIO.Runtime.Metadata.BaseTree");

                        string fullcodePropName = null;
                        if (treeEntity.IsAssignableFrom(entity))
                        {
                            fullcodePropName = TREE_VALUE_KEY;
                        }
                        else
                        {
                            IPropertyInfo prop = entity.FindByExtendMap(TREE_PROPERTY_KEY, TREE_VALUE_KEY);

                            if (prop == null)
                            {
                                throw new VALRELIOMetadataException("000015$CAN_NOT_FIND_PROPERTY_BY_EXTEND_DATA", TREE_PROPERTY_KEY, "null");
                            }
                            fullcodePropName = prop.Name;
                        }

                        IQueryService service = (IQueryService)ServiceFactory.GetService(operaterEntityName);

                        // The piece value must parse as a long entity key, or long.Parse throws;
                        // the full code is read from the first entity the query returns.
                        Criteria criteria = new Criteria().SetFilter(Filter.In(entity.EntityKey.PropertyName, new long[] { long.Parse(value) }));

                        IList list = service.GetEntityList(criteria);

                        string fullcode = (list[0] as IEntity).GetString(fullcodePropName);

                        c.fullCode = fullcode;
                    }
                }
            }
            #endregion
            return c;
        }


        /// <summary>
        /// 得到条件信息
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private string[] getConditions(string value)
        {
            // Example: "#12,$7,#expr:x,99" yields "12", "7", "x", "", "99", "".
            string[] arrs = new string[6];
            string a1 = "";
            string a2 = "";
            string a3 = "";
            string a4 = "";
            string a5 = "";
            string a6 = "";
            foreach (var item in value.Split(','))
            {


                // '#' is tested before '$', so an item containing both lands in a '#' slot; the
                // Replace calls remove every occurrence of the marker, not just a leading one.
                if (item.IndexOf("#") >= 0)
                {
                    if (item.IndexOf("expr:") >= 0)
                    {
                        a3 = a3 + item.Replace("#expr:", "") + ",";
                    }
                    else
                    {
                        a1 = a1 + item.Replace("#", "") + ",";
                    }
                }
                else if (item.IndexOf("$") >= 0)
                {
                    if (item.IndexOf("expr:") >= 0)
                    {
                        a4 = a4 + item.Replace("$expr:", "") + ",";
                    }
                    else
                    {
                        a2 = a2 + item.Replace("$", "") + ",";
                    }

                }
                else if (item.IndexOf("expr:") >= 0)
                {
                    a6 = a6 + item.Replace("expr:", "") + ",";
                }
                else
                {
                    a5 = a5 + item + ",";
                }


            }


            // Drops the comma added after the last item and trims the slot; an empty slot stays
            // empty.
            a1 = a1.Length > 0 ? a1.Substring(0, a1.Length - 1).Trim() : "";
            a2 = a2.Length > 0 ? a2.Substring(0, a2.Length - 1).Trim() : "";
            a3 = a3.Length > 0 ? a3.Substring(0, a3.Length - 1).Trim() : "";
            a4 = a4.Length > 0 ? a4.Substring(0, a4.Length - 1).Trim() : "";
            a6 = a6.Length > 0 ? a6.Substring(0, a6.Length - 1).Trim() : "";
            a5 = a5.Length > 0 ? a5.Substring(0, a5.Length - 1).Trim() : "";

            arrs[0] = a1;
            arrs[1] = a2;
            arrs[2] = a3;
            arrs[3] = a4;
            arrs[4] = a5;
            arrs[5] = a6;

            return arrs;
        }
        #endregion

        /// <summary>
        /// 包含子节点
        /// </summary>
        public bool IncludeChild
        {
            get { return includeChild; }
        }
        /// <summary>
        /// 只包含子节点
        /// </summary>
        public bool OnlyChild
        {
            get { return onlyChild; }
        }

        /// <summary>
        /// 得到值
        /// </summary>
        public string[] Values
        {
            // Splits the stored value, so an unmarked slot such as "99,100" that became one
            // condition yields two values; returns null when the value is null or empty.
            get
            {
                if (!string.IsNullOrEmpty(value))
                {
                    return value.Split(',');
                }
                return null;
            }
        }

        /// <summary>
        /// 如果该权限条件代表一个内部可变化的节点，则取得节点代码
        /// </summary>
        public string FullCode
        {
            get { return fullCode; }
        }

        internal bool includeChild;
        internal bool onlyChild;
        internal string fullCode;

        #region 静态方法

        /// <summary>
        /// 是否是实例条件
        /// </summary>
        /// <param name="node"></param>
        /// <returns></returns>
        public static bool isInstanceCondition(XmlNode node)
        {
            // The isKey attribute is compared against "true" ignoring letter case; a missing
            // attribute means the node is not an instance condition.
            XmlAttribute isKey = node.SelectSingleNode("leaf/attr").Attributes["isKey"];
            if (isKey != null && isKey.Value.ToLower() == "true")
            {
                return true;
            }

            return false;
        }
        #endregion

        #region

        private AuthorizeInstanceCondition Copy
        {
            get
            {
                return (AuthorizeInstanceCondition)this.MemberwiseClone();
            }
        }
        #endregion

        /// <summary>
        /// These are the extend-data key and value used to find the tree code property; FullCode
        /// also serves as the property name on BaseTree entities.
        /// </summary>
        private const string TREE_PROPERTY_KEY = "TreePropertyKey";
        private const string TREE_VALUE_KEY = "FullCode";
    }
}
