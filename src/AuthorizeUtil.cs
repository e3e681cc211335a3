/*
 * Converts between the text tokens used for condition relations and the AuthConditionRelation
 * enum, in both directions. The two switches mirror each other, so a recognized token survives a
 * round trip in lowercase, while unrecognized input on either side falls back to Equal or "=".
 */
using System;
using VALRELIO.Auth.Entity;

namespace VALRELIO.Auth.Service
{
    //权限的操作实体
    static class AuthorizeUtil
    {
        /// <summary>
        /// 获取关系 可以将条件组线 = lt > gte lte ！= and or aibeitudeng 表示成枚举
        /// </summary>
        /// <param name="op">字符串</param>
        /// <returns>相应关系的枚举</returns>
        internal static AuthConditionRelation GetRelation(string op)
        {
            // Matching is on the lowercased token, so "GT" and "gt" both give Greater, and a null
            // op throws from ToLower. Symbols and words are mixed: equality is "=" and inequality
            // "!=", while ordering uses gt, lt, gte and lte.
            switch (op.ToLower())
            {
                case "gt":
                    return AuthConditionRelation.Greater;
                case "=":
                    return AuthConditionRelation.Equal;
                case "lt":
                    return AuthConditionRelation.Less;
                case "gte":
                    return AuthConditionRelation.GreaterEqual;
                case "lte":
                    return AuthConditionRelation.LessEqual;
                case "!=":
                    return AuthConditionRelation.NotEqual;
                case "and":
                    return AuthConditionRelation.AND;
                case "or":
                    return AuthConditionRelation.OR;
                case "in":
                    return AuthConditionRelation.IN;
                case "notin":
                    return AuthConditionRelation.NotIn;
                // The token for Between is spelled bettwen and must be written that way; "between"
                // falls through to the default.
                case "bettwen":
                    return AuthConditionRelation.Between;
                case "function":
                    return AuthConditionRelation.Function;
                // Unknown tokens, including an empty string, are read as Equal rather than
                // rejected.
                default:
                    return AuthConditionRelation.Equal;
            }
        }
        /// <summary>
        /// 将关系枚举转换为字符串
        /// </summary>
        /// <param name="relation"></param>
        /// <returns></returns>
        internal static string GetRelationStr(AuthConditionRelation relation)
        {
            switch (relation)
            {
                case AuthConditionRelation.Greater:
                    return "gt";
                case AuthConditionRelation.Equal:
                    return "=";
                case AuthConditionRelation.Less:
                    return "lt";
                case AuthConditionRelation.GreaterEqual:
                    return "gte";
                case AuthConditionRelation.LessEqual:
                    return "lte";
                case AuthConditionRelation.NotEqual:
                    return "!=";
                case AuthConditionRelation.AND:
                    return "and";
                case AuthConditionRelation.OR:
                    return "or";
                case AuthConditionRelation.IN:
                    return "in";
                case AuthConditionRelation.NotIn:
                    return "notin";
                case AuthConditionRelation.Between:
                    return "bettwen";
                case AuthConditionRelation.Function:
                    return "function";
                // Enum values without a case give "=", the same text as Equal.
                default:
                    return "=";
            }
        }
    }
}
