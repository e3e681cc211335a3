/*
 * Interval condition with fixed minimum and maximum bounds: both constructors force the operator
 * to Between, the compared property to "constantValue" and the value to a bracketed pair.
 */
using System.Xml;
using VALRELIO.Auth.Entity;

namespace VALRELIO.Auth.Service
{
    /// <summary>
    /// 固定条件
    /// </summary>
    public class AuthorizeConstantCondition : AuthorizeCondition
    {
        /// <summary>
        /// 最小值
        /// </summary>
        public string minValue { get; internal set; }

        /// <summary>
        /// 最大值
        /// </summary>
        public string maxValue { get; internal set; }

        /// <summary>
        /// 固定条件的类型
        /// </summary>
        public AuthConstantType ConstantConditionType { get; internal set; }

        /// <summary>
        /// The base constructor has already run ReadXml, Init and group registration, so these
        /// assignments replace what was read from the XML.
        /// </summary>
        internal AuthorizeConstantCondition(XmlNode node, AuthorizeInfo root, AuthorizeConditionGroup group) : base(node, root, group)
        {
            this.isconstancCondtion = true;
            this.op = AuthConditionRelation.Between;//仅支持区间
            this.operater = "constantValue";
            this.value = "[" + minValue + "," + maxValue + "]";

        }

        internal AuthorizeConstantCondition()
        {
            this.isconstancCondtion = true;
            this.op = AuthConditionRelation.Between;//仅支持区间
            this.operater = "constantValue";
            this.value = "[" + minValue + "," + maxValue + "]";
        }



    }
}
