/*
 * Holds one group in a tree of authorization conditions: each child is either a leaf condition or
 * a nested group, read from "node" XML elements and written back by GetXML. Children are kept in a
 * list and also chained as siblings through previous/next, and each element's relation value is
 * written to XML only when the element has a previous sibling. Beside the tree, each group keeps
 * lazily created lists and dictionaries of conditions keyed by operator string. AddParentCondition
 * files a condition into them and repeats at every ancestor, and Concat or DataConcat merge one
 * group's indexes into another's. Both GetConditions and GetVariableConditions answer lookups from
 * these indexes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.XPath;

namespace VALRELIO.Auth.Service
{
    [Serializable]
    public sealed class AuthorizeConditionGroup : IAuthRelationAble, IAuthRelation
    {
        /// <summary>
        /// Relation of this group to its previous sibling; every constructor and Concat set it to
        /// OR, and only readXml can change it, from the "op" attribute.
        /// </summary>
        internal AuthConditionRelation op;
        /// <summary>
        /// Child conditions and groups in insertion order; stays null until the first AddRelation
        /// or Concat, which is why Conditions can return null.
        /// </summary>
        private List<IAuthRelation> _conditions;
        private List<AuthorizeConstantCondition> _constantConditions;
        /// <summary>
        /// Like the other dictionaries, keyed by the condition's Operater string, each key holding
        /// every condition filed under it in arrival order, duplicates included.
        /// </summary>
        private Dictionary<string, List<AuthorizeInstanceCondition>> _instanceCondtionDict;
        private List<AuthorizeCondition> _variableconditions;
        private List<AuthorizeInstanceCondition> _instancecondtions;
        private Dictionary<string, List<AuthorizeCondition>> _conditiondict;
        private Dictionary<string, List<AuthorizeCondition>> _variableconditiondict;
        private Dictionary<string, List<AuthorizeConstantCondition>> _constantConditionDict;
        /// <summary>
        /// First child ever added; set only when the child list grows to one element.
        /// </summary>
        private IAuthRelation firstCondition;
        internal string referencePropertyName;
        internal string referencePropertyFullName;

        internal AuthorizeInfo root;
        internal AuthorizeConditionGroup parentGroup;
        /// <summary>
        /// Sibling links inside the parent's child chain, set through the IAuthRelationAble
        /// methods; previous being null is what makes this group count as first.
        /// </summary>
        private IAuthRelation previous;
        private IAuthRelation next;

        /// <summary>
        /// 组合
        /// </summary>
        internal AuthorizeConditionGroup()
        {
            // A group made here has no root or parent; GetIndexSelectedGroup fills both right
            // after.
            op = AuthConditionRelation.OR;
        }

        internal AuthorizeConditionGroup(AuthorizeInfo root, AuthorizeConditionGroup newGroup)
        {
            // With a null newGroup nothing is set, not even root; newGroup is given this as parent
            // but is not added to the child list, so Conditions does not show it.
            if (newGroup != null)
            {
                this.root = root;
                newGroup.parentGroup = this;
                newGroup.op = AuthConditionRelation.OR;
            }
        }

        internal AuthorizeConditionGroup(System.Xml.XmlNode node, AuthorizeConditionGroup parentGroup, AuthorizeInfo root)
        {
            // Root and parent are set before readXml because the children built there take this
            // group's root and the group itself.
            this.root = root;
            this.parentGroup = parentGroup;
            this.op = AuthConditionRelation.OR;

            readXml(node);
        }


        internal List<AuthorizeCondition> variableConditions { get { return _variableconditions; } }
        internal List<AuthorizeInstanceCondition> instanceConditions { get { return _instancecondtions; } }
        internal List<AuthorizeConstantCondition> constantConditions { get { return _constantConditions; } }
        //条件索引集合
        internal Dictionary<string, List<AuthorizeCondition>> conditionDict { get { return _conditiondict; } }
        internal Dictionary<string, List<AuthorizeCondition>> variableConditionDict { get { return _variableconditiondict; } }
        internal Dictionary<string, List<AuthorizeInstanceCondition>> instanceConditionDict { get { return _instanceCondtionDict; } }
        internal Dictionary<string, List<AuthorizeConstantCondition>> constantConditionDict { get { return _constantConditionDict; } }

        public IAuthRelation Previous
        {
            get { return previous; }
        }
        public IAuthRelation Next
        {
            get { return next; }
        }

        public AuthorizeConditionGroup ParentGroup { get { return parentGroup; } }
        public AuthorizeInfo Root { get { return root; } }



        public IAuthRelation FirstCondition { get { return firstCondition; } }
        public AuthConditionRelation Relation
        {
            get { return op; }
        }
        public bool IsGroup
        {
            get { return true; }
        }
        /// <summary>
        /// GetXML uses this to decide whether to write the "op" attribute, so the first child of a
        /// group never carries one.
        /// </summary>
        public bool IsFirstCondition
        {
            get { if (previous == null) return true; else return false; }
        }

        private void readXml(System.Xml.XmlNode node)
        {
            // The given node may be a wrapper; parsing starts at the first node down its
            // first-child chain that actually holds conditions, and nothing is read if none is
            // found.
            node = GetValuebleNode(node);
            if (node != null)
            {
                AuthorizeCondition c;
                AuthorizeConditionGroup group;
                // Each child element becomes one child in document order; AddRelation links it
                // behind the one before.
                foreach (XmlNode child in node.ChildNodes)
                {
                    // A child that has its own "leaf" element is a single condition; any other
                    // child, even an empty one, becomes a nested group parsed recursively.
                    if (child.SelectSingleNode("leaf") != null)
                    {
                        c = getCondition(child);
                        AddRelation(c);
                    }
                    else
                    {
                        // The nested group's constructor calls readXml again, so the whole subtree
                        // is built before this loop moves on.
                        group = new AuthorizeConditionGroup(child, this, root);
                        AddRelation(group);
                    }
                }

                // The attribute is read after the children, so it sets only this group's own
                // relation; a missing attribute, as GetXML writes for a first child, reads back as
                // OR.
                if (node.Attributes["op"] != null)
                    op = AuthorizeUtil.GetRelation(node.Attributes["op"].Value);
                else
                    op = AuthConditionRelation.OR;
            }
        }


        private AuthorizeCondition getCondition(System.Xml.XmlNode node)
        {
            AuthorizeCondition c = null;
            // The node itself decides the condition type; anything not recognised as an instance
            // condition is built as an AuthCondtion.
            if (AuthorizeInstanceCondition.isInstanceCondition(node))
            {
                c = new AuthorizeInstanceCondition(node, root, this);
            }
            else
                c = new AuthCondtion(node, root, this);
            return c;
        }

        private System.Xml.XmlNode GetValuebleNode(System.Xml.XmlNode node)
        {
            if (node == null)
                return null;
            // The XPath tests look only at direct "node" children: one with a "leaf" child, or one
            // whose op attribute is exactly 'and' or 'or', case-sensitive.
            if (node.SelectSingleNode("node/leaf") != null || node.SelectSingleNode("node[@op='and']") != null || node.SelectSingleNode("node[@op='or']") != null)
                return node;
            else
                return this.GetValuebleNode(node.FirstChild);
        }

        private void addConditionDict<T>(T condition, Dictionary<string, List<T>> conditiondict) where T : AuthorizeCondition
        {
            if (conditiondict == null) conditiondict = new Dictionary<string, List<T>>();
            // Dictionary throws on a null key, so a condition whose Operater is null cannot be
            // filed.
            if (conditiondict.ContainsKey(condition.Operater))
            {
                List<T> conditions = conditiondict[condition.Operater];
                conditions.Add(condition);
            }
            else
            {
                List<T> conditions = new List<T>();
                conditions.Add(condition);
                conditiondict.Add(condition.Operater, conditions);
            }
        }

        #region IAuthRelationAble接口函数实现

        void IAuthRelationAble.SetNext(IAuthRelationAble Relation)
        {
            next = Relation;
        }

        void IAuthRelationAble.SetPrevious(IAuthRelationAble Relation)
        {
            previous = Relation;
        }

        /// <summary>
        /// Links both directions: this element points to the relation, and the relation points
        /// back; an element that followed this one moves behind the relation.
        /// </summary>
        void IAuthRelationAble.NextConcat(IAuthRelationAble relation)
        {
            if (next != null)
            {
                ((IAuthRelationAble)next).SetPrevious(relation);
                relation.SetNext((IAuthRelationAble)next);
            }
            next = relation;
            // The order matters: the old next is relinked to the new relation before the next
            // field is overwritten, otherwise the element after this one would be lost.
            relation.SetPrevious(this);
        }

        void IAuthRelationAble.PreviousConcat(IAuthRelationAble relation)
        {
            // Used by AddRelation and Concat to append after the current last child; only the two
            // elements involved are relinked.
            previous = relation;
            relation.SetNext(this);
        }

        #endregion


        System.Xml.XmlNode IAuthRelationAble.GetXML()
        {
            XmlNode node = root.getNewNode("node");
            XmlAttribute op = root.getNewAttribute("op");
            op.Value = AuthorizeUtil.GetRelationStr(this.op);
            // The op attribute is created every time but appended only for a non-first group,
            // matching how readXml falls back to OR.
            if (!this.IsFirstCondition)
                node.Attributes.Append(op);
            // Children are written in list order, so sibling order survives a round trip through
            // XML.
            foreach (IAuthRelation ar in Conditions ?? new IAuthRelation[0])
            {
                if (ar is IAuthRelationAble)
                    node.AppendChild(((IAuthRelationAble)ar).GetXML());
            }
            return node;
        }

        internal void AddParentCondition(AuthorizeCondition condition)
        {
            //条件索引构造
            if (_conditiondict == null)
                _conditiondict = new Dictionary<string, List<AuthorizeCondition>>();
            // Every condition goes into the general index; the checks below can also put the same
            // condition into the variable, instance and constant indexes.
            addConditionDict(condition, _conditiondict);

            if (condition.IsVariableCondition)
            {
                if (_variableconditions == null) _variableconditions = new List<AuthorizeCondition>();
                _variableconditions.Add(condition);
                if (_variableconditiondict == null)
                    _variableconditiondict = new Dictionary<string, List<AuthorizeCondition>>();
                addConditionDict(condition, _variableconditiondict);
            }

            // The type checks are independent, not else-if, so a condition matching more than one
            // branch is filed in each matching list.
            if (condition is AuthorizeInstanceCondition)
            {
                AuthorizeInstanceCondition condition1 = condition as AuthorizeInstanceCondition;
                if (_instancecondtions == null) _instancecondtions = new List<AuthorizeInstanceCondition>();
                _instancecondtions.Add(condition1);
                if (_instanceCondtionDict == null)
                    _instanceCondtionDict = new Dictionary<string, List<AuthorizeInstanceCondition>>();
                addConditionDict(condition1, _instanceCondtionDict);
            }

            if (condition is AuthorizeConstantCondition)
            {
                AuthorizeConstantCondition condition1 = condition as AuthorizeConstantCondition;
                if (_constantConditions == null) _constantConditions = new List<AuthorizeConstantCondition>();
                _constantConditions.Add(condition1);
                if (_constantConditionDict == null)
                    _constantConditionDict = new Dictionary<string, List<AuthorizeConstantCondition>>();
                addConditionDict(condition1, _constantConditionDict);
            }

            // The recursion climbs to the root, so every ancestor's indexes also contain this
            // condition; for example, a condition filed two levels deep appears in three groups.
            if (parentGroup != null) parentGroup.AddParentCondition(condition);
        }

        internal void AddRelation(IAuthRelation relation)
        {
            if (_conditions == null) _conditions = new List<IAuthRelation>();
            // A relation that is not an IAuthRelationAble would throw here once the list already
            // has an element.
            if (_conditions.Count > 0) ((IAuthRelationAble)relation).PreviousConcat((IAuthRelationAble)_conditions[_conditions.Count - 1]);
            _conditions.Add(relation);
            // After the first add, firstCondition no longer changes, even as more children are
            // appended.
            if (_conditions.Count == 1) firstCondition = relation;
        }

        internal void Concat(AuthorizeConditionGroup group)
        {
            // The attached group's own relation is reset to OR, whatever it was before.
            group.op = AuthConditionRelation.OR;
            if (_conditions == null) _conditions = new List<IAuthRelation>();
            // Links the group behind the current last child, the same way AddRelation does.
            if (_conditions.Count > 0) ((IAuthRelationAble)group).PreviousConcat((IAuthRelationAble)_conditions[_conditions.Count - 1]);
            group.parentGroup = this;
            _conditions.Add(group);
            AuthorizeConditionGroup rg = null;
            if (_conditions.Count == 1) firstCondition = group;
            // The list is never empty at this point, so DataConcat always runs and merges the
            // attached group's indexes into this one.
            if (_conditions.Count > 0)
                rg = DataConcat(this, group);
            // DataConcat returns its first argument, so rg is this group and these copies reassign
            // the fields DataConcat already set; ancestors' indexes are not touched here.
            if (rg != null)
            {
                this._conditiondict = rg._conditiondict;
                this._variableconditions = rg._variableconditions;
                this._variableconditiondict = rg._variableconditiondict;
                this._instancecondtions = rg._instancecondtions;
                this._instanceCondtionDict = rg._instanceCondtionDict;
            }
        }

        public IAuthRelation[] Conditions
        {
            get
            {
                // Returns a new array each call, so changing it does not change the group; null
                // means no child was ever added.
                if (_conditions == null) return null;
                return _conditions.ToArray();
            }
        }
        public AuthorizeCondition[] VariableConditions
        {
            get
            {
                if (variableConditions == null)
                    return null;
                return variableConditions.ToArray(); //返回条件数组
            }
        }


        /// <summary>
        /// 根据对条件运算符获取含有该运算符条件
        /// </summary>
        /// <param name="operater"></param>
        /// <returns></returns>
        public AuthorizeCondition[] GetConditions(string operater)
        {
            // Null stands for both "no index yet" and "no condition with this operator"; a hit
            // returns a copy of the list.
            if (conditionDict == null || !conditionDict.ContainsKey(operater) || conditionDict[operater] == null)
                return null;
            return conditionDict[operater].ToArray();
        }

        /// <summary>
        /// 获取含有该运算符的可变条件
        /// </summary>
        /// <param name="operater"></param>
        /// <returns></returns>
        public AuthorizeCondition[] GetVariableConditions(string operater)
        {
            if (variableConditionDict == null || !variableConditionDict.ContainsKey(operater) || variableConditionDict[operater] == null)
                return null;
            return variableConditionDict[operater].ToArray();
        }

        #region 静态方法

        internal static AuthorizeConditionGroup GetIndexSelectedGroup(System.Xml.XmlNodeList nodes, AuthorizeInfo root
, getOptInfo getOptInfoEvent, getCondition getCondtionValueEvent)
        {
            // A flat root group: every XML node becomes an instance condition joined by OR, with
            // no nesting and no parent.
            AuthorizeConditionGroup parentGroup = new AuthorizeConditionGroup();
            parentGroup.op = AuthConditionRelation.OR;
            parentGroup.parentGroup = null;
            parentGroup.root = root;
            AuthorizeCondition ac;

            foreach (XmlNode node in nodes)
            {
                // Each condition is built with parentGroup as its group before being appended to
                // it.
                ac = new AuthorizeInstanceCondition(node, root, parentGroup);
                parentGroup.AddRelation(ac);
            }
            return parentGroup;
        }
        internal static AuthorizeConditionGroup DataConcat(AuthorizeConditionGroup group, AuthorizeConditionGroup second)
        {
            // Each list and dictionary below follows the same rule: if only second has one, group
            // takes second's reference; if both have one, group gets a new merged copy.
            if (group._variableconditions != null || second._variableconditions != null)
            {
                // Right after the reference is taken, both sides are non-null, so the merge below
                // runs too: second's [a, b] becomes [a, b, a, b] and Distinct brings it back to
                // [a, b] as a new list, so the two groups stop sharing it.
                if (group._variableconditions == null) group._variableconditions = second.variableConditions;
                if (group._variableconditions != null && second._variableconditions != null)
                {
                    // Distinct uses the condition type's default equality and keeps first
                    // occurrences, so group's order comes first, then second's new items;
                    // duplicates within a list are removed as well.
                    group._variableconditions = group._variableconditions.Concat(second._variableconditions).Distinct().ToList();

                }
            }

            if (group._instancecondtions != null || second._instancecondtions != null)
            {
                if (group._instancecondtions == null) group._instancecondtions = second._instancecondtions;
                if (group._instancecondtions != null && second._instancecondtions != null)
                {
                    group._instancecondtions = group._instancecondtions.Concat(second._instancecondtions).Distinct().ToList();
                }
            }

            if (group._constantConditions != null || second._constantConditions != null)
            {
                if (group._constantConditions == null) group._constantConditions = second._constantConditions;
                if (group._constantConditions != null && second._constantConditions != null)
                {
                    group._constantConditions = group._constantConditions.Concat(second._constantConditions).Distinct().ToList();
                }
            }

            if (group._conditiondict != null || second._conditiondict != null)
            {
                if (group._conditiondict == null) group._conditiondict = second._conditiondict;
                if (group._conditiondict != null && second._conditiondict != null)
                {
                    // Entries with the same key are grouped and their lists flattened: {"=": [a]}
                    // merged with {"=": [b], ">": [c]} gives {"=": [a, b], ">": [c]} in a new
                    // dictionary.
                    group._conditiondict = group._conditiondict.Concat(second._conditiondict).GroupBy(m => m.Key, m => m.Value)
                        .ToDictionary(gp => gp.Key, gp => gp.SelectMany(m => m).Distinct().ToList());
                }
            }

            if (group._variableconditiondict != null || second._variableconditiondict != null)
            {
                if (group._variableconditiondict == null) group._variableconditiondict = second._variableconditiondict;
                if (group._variableconditiondict != null && second._variableconditiondict != null)
                {
                    group._variableconditiondict = group._variableconditiondict.Concat(second._variableconditiondict).GroupBy(m => m.Key, m => m.Value)
                        .ToDictionary(gp => gp.Key, gp => gp.SelectMany(m => m).Distinct().ToList());
                }
            }

            if (group._instanceCondtionDict != null || second._instanceCondtionDict != null)
            {
                if (group._instanceCondtionDict == null) group._instanceCondtionDict = second._instanceCondtionDict;
                if (group._instanceCondtionDict != null && second._instanceCondtionDict != null)
                {
                    group._instanceCondtionDict = group._instanceCondtionDict.Concat(second._instanceCondtionDict).GroupBy(m => m.Key, m => m.Value)
                        .ToDictionary(gp => gp.Key, gp => gp.SelectMany(m => m).Distinct().ToList());
                }
            }

            if (group._constantConditionDict != null || second._constantConditionDict != null)
            {
                if (group._constantConditionDict == null) group._constantConditionDict = second._constantConditionDict;
                if (group._constantConditionDict != null && second._constantConditionDict != null)
                {
                    group._constantConditionDict = group._constantConditionDict.Concat(second._constantConditionDict).GroupBy(m => m.Key, m => m.Value)
                        .ToDictionary(gp => gp.Key, gp => gp.SelectMany(m => m).Distinct().ToList());
                }
            }

            // Only group is changed, and it is also returned; second's lists and dictionaries are
            // left as they were.
            return group;
        }

        #endregion
    }
}
