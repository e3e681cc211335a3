/*
 * Converts an AuthorizeInfo to and from the nested dictionaries handled by JavaScriptSerializer.
 * Serialize writes the top-level flags, then walks the condition group tree recursively, tagging
 * each entry with IsGroup and with keys specific to its subclass. Deserialize reverses this,
 * building groups recursively and choosing a condition subclass from the keys that are present.
 * Conditions are created through their parameterless constructors and filled field by field, so no
 * XML reading, value splitting or full-code lookup runs. When both events have handlers, each
 * deserialized condition is passed through them and may be replaced.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using VALRELIO.Auth.Entity;
using VALRELIO.Auth.Core;
using System.Collections;
namespace VALRELIO.Auth.Service
{
    /// <summary>
    /// 权限数据类型XML转换器
    /// </summary>
    public class AuthorizeInfoJsonConverter : JavaScriptConverter
    {

        #region private method


        /// <summary>
        /// Both events need handlers before any replacement happens; getOptInfoEvent supplies the
        /// argument passed to getCondtionValueEvent together with the condition.
        /// </summary>
        internal event getCondition getCondtionValueEvent;

        internal event getOptInfo getOptInfoEvent;

        #endregion

        /// <summary>
        /// Deserializes a dictionary containing JSON data to create a new object.
        /// </summary>
        /// <returns>
        /// The deserialized object.
        /// </returns>
        /// <param name="dictionary">A dictionary containing key/value pairs that represent the serialized data.</param>
        /// <param name="type">The <see cref="T:System.Type" /> of object to create.</param>
        /// <param name="serializer">The <see cref="T:System.Web.Script.Serialization.JavaScriptSerializer" /> object that contains the <see cref="T:System.Web.Script.Serialization.JavaScriptSerializer" /> for the serialized data.</param>
        public override object Deserialize(IDictionary<string, object> dictionary, Type type, JavaScriptSerializer serializer)
        {
            if (dictionary == null)
            {
                throw new AuthException("000002$JsonDESerialize_ERROR");
            }

            if (type == typeof(AuthorizeInfo))
            {
                AuthorizeInfo info = new AuthorizeInfo();
                string str = dictionary["AllAccept"].ToString();
                // Booleans are read as true for "1" or "true" in any letter case; anything else
                // reads as false.
                info.allaccept = ((str == "1") || (str.ToLower() == "true")) ? true : false;
                info.dataState = (AuthorizeDataState)int.Parse(dictionary["DataState"].ToString());
                string str2 = dictionary["Permission"].ToString();
                info.permission = ((str2 == "1") || (str2.ToLower() == "true")) ? true : false;
                info.typename = dictionary["TypeName"].ToString();
                // VisablePropertys is optional, but when present it must be a list of strings.
                ArrayList visables = dictionary.ContainsKey("VisablePropertys") ? dictionary["VisablePropertys"] as ArrayList : null;
                if (visables != null) info.visablepropertys = new List<string>((string[])visables.ToArray(typeof(string)));
                Dictionary<string, object> listDict = (Dictionary<string, object>)dictionary["Conditions"];
                info.conditions = this.getAuthGroup(listDict, null, info);
                return info;
            }
            return null;
        }

        /// <summary>
        /// Builds a group, links it to its parent and root, and appends each child in order through
        /// AddRelation, recursing for entries whose IsGroup is set.
        /// </summary>
        private AuthorizeConditionGroup getAuthGroup(Dictionary<string, object> listDict, AuthorizeConditionGroup pgroup, AuthorizeInfo root)
        {
            AuthorizeConditionGroup group = new AuthorizeConditionGroup();
            group.parentGroup = pgroup;
            group.root = root;
            // Relation is stored as the enum's integer value and parsed back with int.Parse.
            group.op = (AuthConditionRelation)int.Parse(listDict["Relation"].ToString());
            if (listDict.ContainsKey("ReferencePropertyFullName"))
            {
                group.referencePropertyFullName = (listDict["ReferencePropertyFullName"] != null) ? listDict["ReferencePropertyFullName"].ToString() : null;
            }
            if (listDict.ContainsKey("ReferencePropertyName"))
            {
                group.referencePropertyName = (listDict["ReferencePropertyName"] != null) ? listDict["ReferencePropertyName"].ToString() : null;
            }

            foreach (Dictionary<string, object> dictionary in (ArrayList)listDict["Conditions"])
            {
                string str = dictionary["IsGroup"].ToString();
                bool flag = (str == "1") || (str.ToLower() == "true");
                IAuthRelation relation = null;
                if (flag)
                {
                    relation = this.getAuthGroup(dictionary, group, root);
                }
                else
                {
                    relation = this.getAuthCondtion(dictionary, group, root);
                }
                group.AddRelation(relation);
            }
            return group;
        }

        private AuthorizeCondition getAuthCondtion(Dictionary<string, object> listDict, AuthorizeConditionGroup group, AuthorizeInfo root)
        {
            AuthorizeCondition condition = null;
            // The subclass is picked by key: OnlyChild marks an instance condition,
            // ConstantConditionType a constant one, and anything else gives a plain comparison;
            // Serialize writes these keys only for those subclasses.
            if (listDict.ContainsKey("OnlyChild"))
            {
                condition = new AuthorizeInstanceCondition();
                AuthorizeInstanceCondition condition2 = condition as AuthorizeInstanceCondition;
                string str = listDict["OnlyChild"].ToString();
                condition2.onlyChild = (str == "1") || (str.ToLower() == "true");
                string str2 = listDict["IncludeChild"].ToString();
                condition2.includeChild = (str2 == "1") || (str2.ToLower() == "true");
                if (listDict.ContainsKey("FullCode"))
                {
                    condition2.fullCode = (listDict["FullCode"] != null) ? listDict["FullCode"].ToString() : null;
                }
            }
            else if (listDict.ContainsKey("ConstantConditionType"))
            {
                // Its constructor sets Between, "constantValue" and a bracketed value, but the
                // shared assignments below overwrite value, operater and op from the dictionary.
                condition = new AuthorizeConstantCondition();
                AuthorizeConstantCondition condition3 = condition as AuthorizeConstantCondition;
                condition3.ConstantConditionType = (AuthConstantType)int.Parse(listDict["ConstantConditionType"].ToString());
                condition3.minValue = listDict["minValue"].ToString();
                condition3.maxValue = listDict["maxValue"].ToString();
            }
            else
            {
                condition = new AuthCondtion();
            }
            // Value is taken as stored, so an instance value is not split into pieces here.
            condition.value = listDict["Value"].ToString();
            condition.relation = (AuthConditionRelation)int.Parse(listDict["Relation"].ToString());
            condition.operater = listDict["Operater"].ToString();
            condition.op = (AuthConditionRelation)int.Parse(listDict["OP"].ToString());
            string str3 = listDict["IsVariableCondition"].ToString();
            condition.isvariablecondition = (str3 == "1") || (str3.ToLower() == "true");
            // A variable condition is forced to the Function operator even when OP held something
            // else.
            if (condition.isvariablecondition)
            {
                condition.op = AuthConditionRelation.Function;
            }
            condition.group = group;
            condition.root = root;

            //如果进行替换的话，执行下面代码
            if (getCondtionValueEvent != null && getOptInfoEvent != null)
            {
                // The handler's result replaces the condition, and it is the result's group that
                // receives AddParentCondition next.
                condition = getCondtionValueEvent(condition, getOptInfoEvent());
            }
            //附定父亲
            condition.group.AddParentCondition(condition);

            return condition;
        }

        /// <summary>
        /// Builds a dictionary of name/value pairs.
        /// </summary>
        /// <returns>
        /// An object that contains key/value pairs that represent the object's data.
        /// </returns>
        /// <param name="obj">The object to serialize.</param>
        /// <param name="serializer">The object that is responsible for the serialization.</param>
        public override IDictionary<string, object> Serialize(object obj, JavaScriptSerializer serializer)
        {
            Dictionary<string, object> dictionary = new Dictionary<string, object>();
            AuthorizeInfo info = obj as AuthorizeInfo;
            if (info != null)
            {
                Dictionary<string, object> list = new Dictionary<string, object>();

                dictionary.Add("AllAccept", info.AllAccept);
                dictionary.Add("DataState", info.DataState);
                dictionary.Add("Permission", info.Permission);
                dictionary.Add("TypeName", info.TypeName);
                dictionary.Add("VisablePropertys", info.VisablePropertys);
                // The root group's Relation and flags are written, but not its reference property
                // names; Deserialize copes with this by checking for those keys.
                list.Add("Relation", info.Conditions.Relation);
                list.Add("IsGroup", info.Conditions.IsGroup);
                list.Add("IsFirstCondition", info.Conditions.IsFirstCondition);
                setList(info.Conditions, list);
                dictionary.Add("Conditions", list);
            }

            return dictionary;
        }

        /// <summary>
        /// Writes one dictionary per relation, in chain order, under the Conditions key and
        /// recurses into nested groups; Deserialize reads the same keys back.
        /// </summary>
        private void setList(AuthorizeConditionGroup group, Dictionary<string, object> list)
        {
            ArrayList arr = new ArrayList();

            Dictionary<string, object> list1;

            foreach (IAuthRelation r in group.Conditions)
            {


                list1 = new Dictionary<string, object>();
                if (r is AuthorizeConditionGroup)
                {
                    AuthorizeConditionGroup g = r as AuthorizeConditionGroup;
                    list1.Add("Relation", g.Relation);
                    list1.Add("IsGroup", g.IsGroup);
                    list1.Add("IsFirstCondition", g.IsFirstCondition);
                    list1.Add("ReferencePropertyName", g.referencePropertyName);
                    list1.Add("ReferencePropertyFullName", g.referencePropertyFullName);

                    setList((AuthorizeConditionGroup)r, list1);
                }
                else
                {
                    AuthorizeCondition m = r as AuthorizeCondition;
                    // GetValue returns the raw value, not conditionValue.
                    list1.Add("Value", m.GetValue());
                    list1.Add("Relation", m.Relation);
                    list1.Add("Operater", m.Operater);

                    list1.Add("OP", m.OP);
                    list1.Add("IsGroup", m.IsGroup);

                    list1.Add("IsVariableCondition", m.IsVariableCondition);
                    list1.Add("IsFirstCondition", m.IsFirstCondition);
                    list1.Add("IsLastCondition", m.IsLastCondition);
                    if (m is AuthorizeInstanceCondition)
                    {
                        AuthorizeInstanceCondition r1 = m as AuthorizeInstanceCondition;
                        list1.Add("OnlyChild", r1.OnlyChild);
                        list1.Add("IncludeChild", r1.IncludeChild);
                        list1.Add("FullCode", r1.FullCode);

                    }

                    if (m is AuthorizeConstantCondition)
                    {
                        var m1 = m as AuthorizeConstantCondition;
                        list1.Add("minValue", m1.minValue);
                        list1.Add("maxValue", m1.maxValue);
                        // Cast to int so that Deserialize can parse it back with int.Parse, like
                        // the other enum entries.
                        list1.Add("ConstantConditionType", (int)m1.ConstantConditionType);


                    }



                }

                arr.Add(list1);
            }
            list.Add("Conditions", arr);
        }

        /// <summary>
        /// Gets the collection of supported types.
        /// </summary>
        /// <returns>
        /// The list of supported types.
        /// </returns>
        public override IEnumerable<System.Type> SupportedTypes
        {
            get
            {
                // Only AuthorizeInfo is listed, matching the single type Deserialize builds; for
                // any other type Deserialize returns null.
                System.Collections.Generic.List<Type> list = new System.Collections.Generic.List<Type>();
                list.Add(typeof(AuthorizeInfo));
                return list.ToArray();
            }
        }



    }
}
