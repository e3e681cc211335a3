/*
 * Holds one authorization rule for an entity type: whether it grants permission, whether it
 * accepts everything, its condition group and its visible properties. The constructor reads the
 * rule from XML, building the root condition group from index nodes first, then a condition node,
 * then reference nodes. GetXml writes the rule back through a per-thread scratch XmlDocument.
 * Concat folds several rules into one by OR-ing their flags, merging their conditions into a fresh
 * root group and uniting their visible properties. The condition-value and operation-info handlers
 * are kept in private delegates and handed to index-selected groups and to the JSON converter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Script.Serialization;
using System.Xml;
using VALRELIO.Auth.Entity;
using VALRELIO.Auth.Serialization;
using VALRELIO.Auth.Core.Cache;

namespace VALRELIO.Auth.Service
{
    /// <summary>
    /// 对象授权相关信息
    /// </summary>
    [Serializable]
    public sealed class AuthorizeInfo : IJavaScriptConvertAble
    {
        /// <summary>
        /// In this class it is set only by Concat and GetNewInstance; ReadXml never sets it, so a
        /// rule read from XML reports no permission until merged.
        /// </summary>
        internal bool permission;
        /// <summary>
        /// Root condition group, null when the XML gave none. The list and dictionary properties
        /// below read through it without a null check, so they require it to be set.
        /// </summary>
        internal AuthorizeConditionGroup conditions = null;
        /// <summary>
        /// Visible property names, null when none were read or merged in.
        /// </summary>
        internal List<string> visablepropertys = null;
        internal string typename;
        internal bool allaccept;
        /// <summary>
        /// Stored level; the public DataState getter recomputes and overwrites it on every read.
        /// </summary>
        internal AuthorizeDataState dataState = AuthorizeDataState.Unlimited;
        private AuthorizeConstantCondition constantCondition = null;
        //承载的此条授权规则定义的所有的恒量条件
        [ThreadStatic]
        private static XmlDocument dom;
        //单例的解析XML的DOM对象  为什么要单例呢  因为解析XML的时候会产生垃圾

        //此字典用来保存授权信息中属性参照的条件组
        //在做规则合并或者整合的时候使用
        //改字典的值是对于授权条件组对象的引用
        private Dictionary<string, AuthorizeConditionGroup> referenceGroupDict = new Dictionary<string, AuthorizeConditionGroup>();
        /// <summary>
        /// Subscribers of getCondtionValueEvent; passed on to index-selected condition groups in
        /// ReadXml and to the JSON converter.
        /// </summary>
        private getCondition condtionValueHandler;
        /// <summary>
        /// Subscribers of getOptInfoEvent, passed along the same two paths as condtionValueHandler.
        /// </summary>
        private getOptInfo optInfoHandler;

        /// <summary>
        /// 获取条件值事件
        /// </summary>
        internal event getCondition getCondtionValueEvent
        {
            add { condtionValueHandler += value; }
            remove { condtionValueHandler -= value; }
        }
        /// <summary>
        /// 获取操作信息事件
        /// </summary>
        internal event getOptInfo getOptInfoEvent
        {
            add { optInfoHandler += value; }
            remove { optInfoHandler -= value; }
        }
        //返回一个初始化了每一个AuthorizeInfo中XML DOM结构的字符串
        private string xmlDomStr
        {
            // Root element used to reset the scratch document, for example <root
            // type="Ns.Order"></root> when typename is Ns.Order; a null typename gives an empty
            // type value.
            get { return "<root type=\"" + typename + "\"></root>"; }
        }
        /// <summary>
        /// 创建一个授权信息对象
        /// </summary>
        /// <param name="xml">授权信息对应的XML</param>
        internal AuthorizeInfo(string xml)
        {
            // Null or empty XML leaves a blank rule with no conditions, no permission and no
            // all-accept.
            if (!string.IsNullOrEmpty(xml))
                ReadXml(xml);
        }
        /// <summary>
        /// 创建一个无修改的授权信息对象
        /// </summary>
        internal AuthorizeInfo()
        {
        } 
        /// <summary>
        /// Pass-through views into the root group's lists and dictionaries; each requires
        /// conditions to be set.
        /// </summary>
        internal List<AuthorizeCondition> variableConditions
        {
            get { return conditions.variableConditions; }
        }
        internal List<AuthorizeInstanceCondition> instanceConditions
        {
            get { return conditions.instanceConditions; }
        }
        internal List<AuthorizeConstantCondition> constantConditions
        {
            get { return conditions.constantConditions; }
        }
        internal Dictionary<string, List<AuthorizeCondition>> ConditionDict
        {
            get { return conditions.conditionDict; }
        }
        internal Dictionary<string, List<AuthorizeInstanceCondition>> InstanceCondtionDict
        {
            get { return conditions.instanceConditionDict; }
        }
        internal Dictionary<string, List<AuthorizeCondition>> VariableConditionDict
        {
            get { return conditions.variableConditionDict; }
        }
        internal Dictionary<string, List<AuthorizeConstantCondition>> ConstantConditionDict
        {
            get { return conditions.constantConditionDict; }
        }
        internal XmlNode getNewNode(string name)
        {
            // Every new node or attribute reloads the thread's one document from the root
            // string. Nodes created before a later reload belong to the earlier document state.
            if (dom == null) dom = new XmlDocument();
            dom.LoadXml(xmlDomStr);
            return dom.CreateElement(name);
        }

        /// <summary>
        /// Resets the scratch document the same way getNewNode does, so calling it also clears
        /// whatever was appended under root.
        /// </summary>
        internal XmlAttribute getNewAttribute(string name)
        {
            if (dom == null) dom = new XmlDocument();
            dom.LoadXml(xmlDomStr);
            return dom.CreateAttribute(name);
        }
        /// <summary>
        /// 授权的条件组
        /// </summary>
        public AuthorizeConditionGroup Conditions
        {
            get { return conditions; }
        }
        /// <summary>
        /// 变量条件数组(主要为ConditionGroup中使用)
        /// </summary>
        public AuthorizeCondition[] VariableConditions
        {
            get
            {
                // Returns a copy, so callers can't change the group's list through it.
                return variableConditions.ToArray();
            }
        }
        /// <summary>
        /// 实例条件数组
        /// </summary>
        public AuthorizeInstanceCondition[] InstanceConditions
        {
            get
            {
                return instanceConditions.ToArray();
            }
        }

        /// <summary>
        /// 恒量条件(单个恒量条件中组合了最大和最小值用于获取)
        /// </summary>
        public AuthorizeConstantCondition ConstantCondition
        {
            get
            {
                if (constantCondition == null)
                {
                    // A new condition of the first one's type takes the widest max and smallest
                    // min of all constant conditions. The result is cached, and later changes to
                    // the list are not seen. It requires conditions to be set and to hold at
                    // least one constant condition.
                    constantCondition = new AuthorizeConstantCondition();
                    constantCondition.ConstantConditionType = constantConditions[0].ConstantConditionType;
                    // Sorting by the converted value and taking the first element picks the
                    // largest max; the next sort picks the smallest min the same way.
                    constantCondition.maxValue = this.constantConditions.OrderByDescending(
                        m => Utils.Convert(m.maxValue, m.ConstantConditionType)).ToArray()[0].maxValue;
                    constantCondition.minValue = this.constantConditions.OrderBy(
                        m => Utils.Convert(m.minValue, m.ConstantConditionType)).ToArray()[0].minValue;
                }
                return constantCondition;
            }
        }
        /// <summary>
        /// 判断是否有权限属性
        /// </summary>
        public bool Permission
        {
            get { return permission; }
        }
        /// <summary>
        /// 获取当前授权的数据的级别
        /// </summary>
        public AuthorizeDataState DataState
        {
            get
            {
                // Derived on every read from the group and allaccept, not from the stored value.
                // Conditions with allaccept give AppendUnlimited, conditions alone Limited,
                // allaccept alone Unlimited, and neither NoPermission. The levels Concat stores
                // are therefore replaced here.
                if (Conditions != null && Conditions.Conditions != null)
                    dataState = (allaccept) ? AuthorizeDataState.AppendUnlimited : AuthorizeDataState.Limited;
                else if (allaccept == true)
                    dataState = AuthorizeDataState.Unlimited;
                else dataState = AuthorizeDataState.NoPermission;
                return dataState;
            }
        }
        /// <summary>
        /// 根据操作名称获取该操作的条件数组 
        /// </summary>
        /// <param name="operater"></param>
        /// <returns>授权条件数组</returns>
        public AuthorizeCondition[] GetConditions(string operater)
        {
            // An operation with no entry, or a rule without conditions, gives null, not an empty
            // array.
            if (conditions != null && ConditionDict != null && ConditionDict.ContainsKey(operater))
                return ConditionDict[operater].ToArray();
            return null;
        }
        /// <summary>
        /// 根据操作名称获取该操作的变量条件数组 
        /// </summary>
        /// <param name="operater"></param>
        /// <returns>授权条件数组</returns>
        public AuthorizeCondition[] GetVariableConditions(string operater)
        {
            // Same lookup as GetConditions, against the variable-condition dictionary, with null
            // for a missing operation.
            if (conditions != null && VariableConditionDict != null && VariableConditionDict.ContainsKey(operater))
                return VariableConditionDict[operater].ToArray();
            return null;
        }
        /// <summary>
        /// 根据属性名称获取参照该属性的条件组
        /// </summary>
        /// <param name="propertyName">属性名称</param>
        /// <returns>参照该属性的条件组，未被参照时为null</returns>
        public AuthorizeConditionGroup GetGroupbyReferencePropertyName(string propertyName)
        {
            // Keys are PropertyName attributes read from reference nodes; the lookup is
            // case-sensitive, and a null name throws from ContainsKey.
            if (referenceGroupDict.ContainsKey(propertyName))
                return referenceGroupDict[propertyName];
            else return null;
        }
        /// <summary>
        /// 此次授权的可见属性(注意：如果条件组中存在对其他属性的参照 则该属性中的可见属性 对于对应可见属性同样有效)
        /// </summary>
        public string[] VisablePropertys
        {
            get
            {
                // Copy of the list, or null rather than an empty array when none were set.
                if (visablepropertys != null)
                    return visablepropertys.ToArray();
                else return null;
            }
        }
        /// <summary>
        /// 获取本次授权对应的实体类型全名
        /// </summary>
        public string TypeName
        {
            get { return typename; }
        }
        /// <summary>
        /// 判断是否是对该类型的全部授权
        /// </summary>
        public bool AllAccept
        {
            get { return allaccept; }
        }
        /// <summary>
        /// 获取所有的操作
        /// </summary>
        public string[] Operators
        {
            get
            {
                // Operation names are the keys of the group's condition dictionary, the same names
                // GetConditions accepts; null when there is no group.
                if (Conditions != null && Conditions.conditionDict.Keys != null)
                {
                    return Conditions.conditionDict.Keys.ToArray();
                }
                return null;
            }
        }
        /// <summary>
        /// 获取此规则XML
        /// </summary>
        /// <returns></returns>
        public string GetXml()
        {
            // It requires conditions to be set. Without visible properties no visiblemeta node
            // is written.
            XmlNode conditionsNode = ((IAuthRelationAble)conditions).GetXML();
            // Reloads the scratch document, so root is empty before the conditions node is
            // appended.
            XmlAttribute typeAtt = getNewAttribute("type");
            typeAtt.Value = "condition";
            conditionsNode.Attributes.Append(typeAtt);
            // Appended here for the early return below, when there are no visible properties.
            dom.SelectSingleNode("root").AppendChild(conditionsNode);
            if (visablepropertys == null || visablepropertys.Count == 0) return dom.OuterXml;
            // Joins the names with commas, e.g. Name and Age become "Name,Age"; the non-empty
            // check above keeps the trailing-comma trim in range.
            string metaxml = "";
            foreach (string meta in visablepropertys)
            {
                metaxml += meta + ",";
            }
            metaxml = metaxml.Substring(0, metaxml.Length - 1);
            // Each getNewNode and getNewAttribute call from here on reloads the document and drops
            // the conditions node from root.
            XmlNode nodeMeta = getNewNode("node");
            XmlNode valueMeta = getNewNode("leaf");
            XmlNode leaf = getNewNode("value");
            leaf.InnerText = metaxml;
            valueMeta.AppendChild(leaf);
            nodeMeta.AppendChild(valueMeta);
            XmlAttribute metaAttr = getNewAttribute("type");
            metaAttr.Value = "visiblemeta";
            nodeMeta.Attributes.Append(metaAttr);
            // Appends the conditions node again because the reloads above cleared root;
            // AppendChild moves it off the detached old root. The conditions node comes before the
            // visiblemeta node.
            dom.SelectSingleNode("root").AppendChild(conditionsNode);
            dom.SelectSingleNode("root").AppendChild(nodeMeta);
            return dom.OuterXml;
        }
        /// <summary>
        /// Replaces any earlier list with the comma-separated text of leaf/value. No trimming is
        /// done, so "A, B" yields "A" and " B", and empty text yields one empty name.
        /// </summary>
        private void setVisablePropertys(XmlNode node)
        {
            visablepropertys = new List<string>();
            string metas = node.SelectSingleNode("leaf/value").InnerText;
            string[] metasArr = metas.Split(',');
            foreach (var m in metasArr)
            {
                visablepropertys.Add(m);
            }
        }
        /// <summary>
        /// 将xml解析成对象所需的条件
        /// </summary>
        /// <param name="xml"></param>
        private void ReadXml(string xml)
        {
            // A local document, separate from the thread's scratch one, so parsing leaves nodes
            // built by getNewNode alone.
            XmlDocument dom = new XmlDocument();
            // Turns off resolution of external resources such as DTDs while loading.
            dom.XmlResolver = null;
            // The all-accept marker is matched as an exact string before parsing, since it isn't
            // well-formed XML and LoadXml would reject it. typename and conditions stay unset in
            // that case.
            if (xml.Equals("<root>*<root>"))
            {
                allaccept = true;
                dataState = AuthorizeDataState.Unlimited;
                return;
            }
            dom.LoadXml(xml);
            // The root element must carry a type attribute; its value becomes the entity type
            // name.
            typename = dom.DocumentElement.Attributes["type"].Value;

            // Index nodes take precedence. If the first one has children, they build the root
            // group through GetIndexSelectedGroup, which receives the handlers as they stand at
            // construction.
            XmlNodeList indexNodes = dom.SelectNodes("root/node/node[@type='id']");
            if (indexNodes != null && indexNodes.Count > 0 && indexNodes[0].ChildNodes.Count > 0)
            {
                conditions = AuthorizeConditionGroup.GetIndexSelectedGroup(indexNodes, this, optInfoHandler, condtionValueHandler);
            }
            // Only the first condition node is read. It becomes the root group when there is none
            // yet; otherwise it is attached under the index group.
            if (conditions == null &&
                dom.SelectSingleNode("root/node/node[@type='condition']") != null &&
                dom.SelectSingleNode("root/node/node[@type='condition']").ChildNodes.Count > 0)
            {
                conditions = new AuthorizeConditionGroup(dom.SelectSingleNode("root/node/node[@type='condition']"), null, this);
            }
            else if (dom.SelectSingleNode("root/node/node[@type='condition']") != null &&
                dom.SelectSingleNode("root/node/node[@type='condition']").ChildNodes.Count > 0)
            {
                conditions.AddRelation(GetNewCondtionGroup(dom.SelectSingleNode("root/node/node[@type='condition']")));
            }
            // Reference nodes are read only when neither index nor condition nodes produced a
            // group, and the first one must have children. Every reference node then becomes a
            // group: the first is the root, the others are attached to it. Each is registered by
            // its PropertyName, so a repeated name makes Dictionary.Add throw.
            if (conditions == null &&
                dom.SelectSingleNode("root/node/node[@type='reference']") != null &&
                dom.SelectSingleNode("root/node/node[@type='reference']").ChildNodes.Count > 0)
            {
                foreach (XmlNode refnode in dom.SelectNodes("root/node/node[@type='reference']"))
                {
                    AuthorizeConditionGroup group = GetNewCondtionGroup(refnode);
                    string propertyName = refnode.Attributes["PropertyName"].Value;
                    string referType = refnode.Attributes["ReferenceType"].Value;
                    group.referencePropertyName = propertyName;
                    group.referencePropertyFullName = referType;
                    if (conditions == null)
                        conditions = group;
                    else conditions.AddRelation(group);
                    referenceGroupDict.Add(propertyName, group);
                }
            }
            // Visible properties are read regardless of how the conditions were built.
            XmlNode visibleMetaNode = dom.SelectSingleNode("root/node/node[@type='visiblemeta']");
            if (visibleMetaNode != null) setVisablePropertys(visibleMetaNode);
        }

        private AuthorizeConditionGroup GetNewCondtionGroup(XmlNode node)
        {
            AuthorizeConditionGroup group = new AuthorizeConditionGroup(node, null, this);
            return group;
        }
        private AuthorizeConditionGroup NewRootGroup()
        {
            // Starts a group from this rule and its current conditions; GetNewInstance uses it as
            // the merged rule's root.
            AuthorizeConditionGroup group = new AuthorizeConditionGroup(this, conditions);
            return group;
        }

        /// <summary>
        /// Creates the merged rule when Concat reaches its second input. info is that input,
        /// lastinfo is the rule accumulated so far, and rootgp returns the new root group for later
        /// inputs to be folded into.
        /// </summary>
        private static AuthorizeInfo GetNewInstance(AuthorizeInfo info, AuthorizeInfo lastinfo, out AuthorizeConditionGroup rootgp)
        {
            AuthorizeInfo newinfo = null;
            rootgp = null;
            // An all-accept input makes the result all-accept with permission. rootgp is still
            // built but not attached, so the result carries no conditions.
            if (info.AllAccept)
            {
                newinfo = new AuthorizeInfo();
                rootgp = info.NewRootGroup();
                newinfo.typename = info.typename;
                newinfo.permission = true;
                newinfo.allaccept = true;
                newinfo.dataState = AuthorizeDataState.Unlimited;
            }
            else
            {
                newinfo = new AuthorizeInfo();
                rootgp = info.NewRootGroup();
                newinfo.conditions = rootgp;
                newinfo.typename = info.typename;
                // Flags are OR-ed, so true from either side wins, while the data level is taken
                // from info alone.
                newinfo.permission = info.permission | lastinfo.permission;
                newinfo.allaccept = info.allaccept | lastinfo.allaccept;
                newinfo.dataState = info.dataState;
                if ((info.conditions != null || lastinfo.conditions != null))
                {
                    // The earlier rule's conditions are merged in only if neither side accepts
                    // everything.
                    if (!newinfo.allaccept && !lastinfo.AllAccept && lastinfo.conditions != null)
                        rootgp.Concat(lastinfo.conditions);
                }
            }
            // Visible properties start as lastinfo's list; Concat then unites them with info's.
            newinfo.visablepropertys = lastinfo.visablepropertys;
            return newinfo;
        }

        //将授权信息中的条件按照最大范围合并成一个条件 此方法对于访问者vs客户端操作  要在有最小权限是还有条件的情况下响应用户之前调用
        //注意 data的权限无法合并
        public static AuthorizeInfo Concat(AuthorizeInfo[] infos)
        {
            // A null array gives null, and so does an empty one, since the loop never assigns
            // info.
            if (infos == null) return null;
            AuthorizeInfo info = null;
            AuthorizeConditionGroup rootgp = null;
            bool created = false;
            foreach (var i in infos)
            {
                // The first input serves as the accumulator itself. A one-element array therefore
                // returns that same object, and the flag and state updates below apply to it.
                if (info == null)
                    info = i;
                else if(!created)
                {
                    // On the second input a new rule replaces the accumulator, so later updates no
                    // longer touch the first input.
                    info = GetNewInstance(i, info, out rootgp);
                    created = true;
                }
                // The current input's conditions go into the new root group unless the merged rule
                // already accepts everything. On the second input this runs right after
                // GetNewInstance with the same input.
                if ( i.conditions != null && rootgp != null &&  !info.AllAccept )
                {
                    rootgp.Concat(i.conditions);
                }
                if (info != null)
                {
                    // Permission and all-accept only ever turn on; once all-accept is set, the
                    // stored level becomes Unlimited.
                    info.permission = i.permission | info.permission;
                    info.allaccept = i.AllAccept | info.AllAccept;                   
                    if(info.AllAccept) info.dataState = AuthorizeDataState.Unlimited;
                    // Visible properties are united without duplicates, e.g. [A, B] and [B, C]
                    // give [A, B, C]; a null list on either side adds nothing.
                    if (info.visablepropertys == null)
                        info.visablepropertys = i.visablepropertys;
                    else
                    {
                        if (i.visablepropertys!=null)
                            info.visablepropertys = info.visablepropertys.Union(i.visablepropertys).ToList();
                    }
                }
            }
            // A non-empty operation dictionary at the end sets the stored level to Limited,
            // overriding Unlimited; the DataState getter recomputes it anyway.
            if(info != null && info.conditions !=null && info.ConditionDict !=null && info.ConditionDict.Count>0)
            info.dataState = AuthorizeDataState.Limited;
            return info;
        }
        /// <summary>
        /// 将某次授权合成
        /// </summary>
        /// <param name="xml"></param>
        /// <returns></returns>
        public static string GetAuthorizeInfoJsonString(string xml)
        {
            // Parses and serializes the rule; null or empty XML serializes a blank rule.
            AuthorizeInfo info = new AuthorizeInfo(xml);
            return JsonSerializer.ToJsonString(info);
        }
        /// <summary>
        /// 获取恒量条件的权限对象Json字符串
        /// </summary>
        /// <param name="minValue"></param>
        /// <param name="maxValue"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        public static string GetAuthorizeInfoJsonString(string minValue, string maxValue, AuthConstantType type)
        {
            // Builds a rule holding a single constant condition with the Equal relation. Its type
            // name is the constant type's enum name, not an entity type.
            AuthorizeInfo info = new AuthorizeInfo();
            info.typename = type.ToString();
            info.conditions = new AuthorizeConditionGroup();
            AuthorizeConstantCondition cond = new AuthorizeConstantCondition();
            cond.minValue = minValue;
            cond.maxValue = maxValue;
            cond.op = AuthConditionRelation.Equal;
            cond.ConstantConditionType = type;
            info.conditions.AddRelation(cond);
            return JsonSerializer.ToJsonString(info);
        }
        /// <summary>
        /// 获取JavaScriptConvert 
        /// </summary>
        /// <returns></returns>
        public List<JavaScriptConverter> GetJavaScriptConverter()
        {
            // The converter subscribes to the handlers current at this call. Delegates are
            // immutable, so handlers added to this rule afterward don't reach it.
            List<JavaScriptConverter> converters = new List<JavaScriptConverter>();
            AuthorizeInfoJsonConverter conv = new AuthorizeInfoJsonConverter();
            conv.getCondtionValueEvent += condtionValueHandler;
            conv.getOptInfoEvent += optInfoHandler;
            converters.Add(conv);
            return converters;
        }

    }
}
