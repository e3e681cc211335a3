/*
 * Base for every permission condition. It holds the compared property (operater), the comparison
 * operator, the value and the relation joining it to the preceding entry, and it sits in a doubly
 * linked chain inside a condition group. The XML constructor stores root and group first. ReadXml
 * then parses a node with a leaf, calls the overridable getoperater and Init hooks, and registers
 * the condition with the group. GetXML writes the same shape back.
 */
using System;
using System.Linq;
using System.Xml;
using VALRELIO.Auth.Entity;
using VALRELIO.Auth.Core;

using VALRELIO.Runtime.Metadata.Model.Entity;
using VALRELIO.Runtime.Metadata.Model;
using VALRELIO.Runtime.Metadata;
using System.Web;
using VALRELIO.Runtime.DataObject.Entity;
using VALRELIO.Runtime.Common;
using VALRELIO.Runtime.Biz.Query;
using VALRELIO.Runtime.Biz.Service;
using VALRELIO.Runtime.DataObject;
using VALRELIO.Org.DataService;

namespace VALRELIO.Auth.Service
{
    /// <summary>
    /// 权限条件
    /// </summary>
    [Serializable]
    public abstract class AuthorizeCondition : IAuthorizeCondition, IAuthRelationAble, IAuthRelation
    {
        #region 属性，成员


        //操作符
        /// <summary>
        /// 操作符
        /// 如当前条件是比较机构编码，则操作符即是机构编码属性名（全名）
        /// </summary>
        internal string operater;
        //操作方式
        /// <summary>
        /// 操作方式
        /// 如当前条件是比较机构编码，则操作方式即是机构相等
        /// </summary>
        internal AuthConditionRelation op;
        //值
        /// <summary>
        /// 值
        /// 如当前条件是比较机构编码，则值即是当前登录用户的机构编码
        /// </summary>
        internal string value;
        //结果值
        /// <summary>
        /// 条件值，存储权限处理过的字符串，如果该值为空或NULL，则仍使用value的值
        /// </summary>
        internal string conditionValue;
        //条件组
        /// <summary>
        /// 条件组
        /// </summary>
        internal AuthorizeConditionGroup group;
        //是否是变化条件
        /// <summary>
        /// 是否是变化条件
        /// </summary>
        internal bool isvariablecondition;
        //顶层权限
        /// <summary>
        /// 顶层权限
        /// </summary>
        internal AuthorizeInfo root;
        //上一个关系
        /// <summary>
        /// 上一个关系
        /// </summary>
        internal IAuthRelation previous;
        //下一个关系
        /// <summary>
        /// 下一个关系
        /// </summary>
        internal IAuthRelation next;
        //上一个关系的连接方式
        /// <summary>
        /// 上一个关系的连接方式
        /// </summary>
        internal AuthConditionRelation relation;

        /// <summary>
        /// 操作规则
        /// </summary>
        public IOptInfo OptRuleInfo { get; internal set; }

        /// <summary>
        /// 是否是固定条件
        /// </summary>
        internal bool isconstancCondtion;

        #endregion

        #region 构造方法
        /// <summary>
        /// root and group must be assigned before ReadXml, since getoperater reads root.TypeName
        /// and ReadXml ends with group.AddParentCondition.
        /// </summary>
        internal AuthorizeCondition(XmlNode node, AuthorizeInfo root, AuthorizeConditionGroup group)
        {
            this.root = root;
            this.group = group;
            ReadXml(node);
        }

        /// <summary>
        /// 构造方法
        /// </summary>
        protected AuthorizeCondition() { }
        #endregion

        #region 方法实现

        /// <summary>
        /// 得到条件值
        /// </summary>
        /// <returns></returns>
        protected string getCondtionValue(AuthorizeCondition condtion)
        {
            // Returns the argument's raw value unchanged, so the base Init leaves value as it was
            // read.
            return condtion.value;
        }

        #endregion

        #region IRelationAble 成员
        void IAuthRelationAble.SetNext(IAuthRelationAble Relation)
        {
            next = Relation;
        }

        void IAuthRelationAble.SetPrevious(IAuthRelationAble Relation)
        {
            this.previous = Relation;
        }

        /// <summary>
        /// Inserts relation directly after this one: with A linked to B, A.NextConcat(C) points B
        /// back to C and C forward to B, then A forward to C and C back to A.
        /// </summary>
        void IAuthRelationAble.NextConcat(IAuthRelationAble relation)
        {
            if (next != null)
            {
                ((IAuthRelationAble)next).SetPrevious(relation);
                relation.SetNext((IAuthRelationAble)next);
            }
            next = relation;
            relation.SetPrevious(this);
        }

        /// <summary>
        /// Puts relation in front of this one by setting the two references between them.
        /// </summary>
        void IAuthRelationAble.PreviousConcat(IAuthRelationAble relation)
        {
            previous = relation;
            relation.SetNext(this);
        }

        #endregion

        #region XML操作

        XmlNode IAuthRelationAble.GetXML()
        {


            // Builds a node holding a leaf that contains an attr element, whose type attribute is
            // the operater, followed by op and value elements; this is the same shape ReadXml
            // parses.
            XmlNode node = root.getNewNode("node");

            XmlAttribute op = root.getNewAttribute("op");

            op.Value = AuthorizeUtil.GetRelationStr(this.relation);
            // The first condition gets no op attribute, which ReadXml reads back as OR.
            if (!IsFirstCondition)
            {
                node.Attributes.Append(op);
            }

            XmlNode leaf = root.getNewNode("leaf");

            XmlNode attr = root.getNewNode("attr");
            XmlAttribute isKey = root.getNewAttribute("type");
            //设置属性类型

            isKey.Value = this.operater;
            attr.Attributes.Append(isKey);

            XmlNode optnode = root.getNewNode("op");
            //操作符类型介质

            optnode.InnerText = AuthorizeUtil.GetRelationStr(this.op);


            XmlNode valuenode = root.getNewNode("value");

            valuenode.InnerText = this.value;

            leaf.AppendChild(attr);
            leaf.AppendChild(optnode);
            leaf.AppendChild(valuenode);

            node.AppendChild(leaf);

            return node;

        }

        /// <summary>
        /// 从XML中读取信息
        /// </summary>
        /// <param name="node"></param>
        protected virtual void ReadXml(XmlNode node)
        {
            // The type attribute goes through getoperater, so the base strips the root type prefix
            // and the instance subclass also drops the last segment.
            XmlAttribute isKey = node.SelectSingleNode("leaf/attr").Attributes["type"];
            //设置属性类型

            operater = getoperater(isKey.Value);

            //操作符类型介质
            this.op = AuthorizeUtil.GetRelation(node.SelectSingleNode("leaf/op").InnerText);

            //基本值类型介质
            this.value = node.SelectSingleNode("leaf/value").InnerText;

            // A Function comparison marks the condition variable here; the instance Init later
            // overwrites the flag with the last piece's value.
            if (op == AuthConditionRelation.Function)
            {


                isvariablecondition = true;

            }

            //基本间联系
            if (node.Attributes["op"] != null)
            {
                relation = AuthorizeUtil.GetRelation(node.Attributes["op"].Value);
            }
            else
            {
                // A missing op attribute, as written for the first condition by GetXML, defaults
                // the joining relation to OR.
                relation = AuthConditionRelation.OR;

            }
            // Init runs after operator, value and relation are set, so overrides can rely on them;
            // the instance override may register further conditions with the group before this
            // one.
            Init();


            group.AddParentCondition(this);
        }

        /// <summary>
        /// 初始化操作
        /// </summary>
        protected virtual void Init()
        {
            value = getCondtionValue(this);
        }

        /// <summary>
        /// 得到操作符
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        protected virtual string getoperater(string value)
        {
            // With TypeName "Org.User", "Org.User.DeptId" becomes "DeptId"; a value that does not
            // contain the type name is returned unchanged.
            if (value.IndexOf(root.TypeName) >= 0)
            {
                value = value.Replace(root.TypeName + ".", "");
            }
            return value;
        }

        #endregion

        #region public Property

        /// <summary>
        /// 是否是变化条件
        /// </summary>
        public bool IsVariableCondition
        {
            get { return isvariablecondition; }
        }

        /// <summary>
        /// 是否是固定条件
        /// </summary>
        public bool IsConstantCondition
        {
            get { return isconstancCondtion; }
        }

        /// <summary>
        /// 顶层关系 
        /// </summary>
        public AuthorizeInfo Root
        {
            get { return root; }
        }

        /// <summary>
        /// 父分组
        /// </summary>
        public AuthorizeConditionGroup ParentGroup
        {
            get { return group; }
        }

        /// <summary>
        /// 操作符
        /// </summary>
        public string Operater
        {
            get { return operater; }
        }

        ///<summary>
        ///前关系
        ///</summary>
        public AuthConditionRelation Relation
        {
            get { return relation; }
        }

        ///<summary>
        ///当前操作符
        ///</summary>
        public AuthConditionRelation OP
        {
            get { return op; }
        }

        /// <summary>
        /// 值或变量
        /// </summary>
        [Obsolete("此属性将不再使用，请使用GetValue方法获取值")]
        public string Value
        {
            get { return value; }
        }

        #region IAuthRelation 成员

        /// <summary>
        /// Lets code walking a chain tell single conditions from nested groups.
        /// </summary>
        public bool IsGroup
        {
            get { return false; }
        }

        /// <summary>
        /// Previous
        /// </summary>
        public IAuthRelation Previous
        {
            get { return previous; }
        }

        /// <summary>
        /// Next
        /// </summary>
        public IAuthRelation Next
        {
            get { return next; }
        }

        /// <summary>
        /// 是否是第一条条件
        /// </summary>
        public bool IsFirstCondition
        {
            get
            {
                // A condition with no predecessor counts as first; GetXML leaves out its joining
                // op for that reason.
                if (this.previous == null) return true;
                return false;
            }
        }

        /// <summary>
        /// 是否是最后一条条件
        /// </summary>
        public bool IsLastCondition
        {
            get
            {
                if (this.next == null) return true;
                return false;
            }
        }

        #endregion

        /// <summary>
        /// 得到当前条件的值
        /// </summary>
        /// <returns></returns>
        public string GetValue()
        {
            return value;
        }

        /// <summary>
        /// 得到条件区间
        /// </summary>
        /// <returns></returns>
        public string GetConditionValue()
        {
            // Only null falls back to value; an empty conditionValue is returned as it is.
            if (conditionValue == null) return value;
            return conditionValue;
        }
        #endregion


        #region 静态方法

        /// <summary>
        /// 是否是变化条件节点
        /// </summary>
        /// <param name="node">XML节点</param>
        /// <returns></returns>
        public static bool IsVariableConditionNode(XmlNode node)
        {
            // Looks only at the leaf/value text for "expr:", so a Function operator on its own
            // does not make a node variable here.
            string value = GetConditionNodeValue(node);
            if (!string.IsNullOrEmpty(value) && value.IndexOf("expr:") >= 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// 得到条件值
        /// </summary>
        /// <param name="node">XML节点</param>
        /// <returns></returns>
        public static string GetConditionNodeValue(XmlNode node)
        {
            return node.SelectSingleNode("leaf/value").InnerText;
        }


        #endregion
    }
}
