/*
 * Collects, per operation key, the one permission document that takes effect for a user, while an
 * inheritance tracker built from the user's relation info records the rule of every document
 * offered.
 */
using System;
using System.Collections.Generic;
using VALRELIO.Auth.Core;
using VALRELIO.Auth.Entity;
using VALRELIO.Org.DataService.Entities;

namespace VALRELIO.Auth.Service
{
    /// <summary>
    /// 权限终结类，该类为同一个实体类型（域下）的全部权限文档的组合，单一权限文档被存储为AuthorizeInfo
    /// 组合报括：允许的权限信息，由于继承的关系信息等等
    /// </summary>
    internal class AuthorizeInfos
    {
        /// <summary>
        /// 权限文档结合
        /// </summary>
        private Dictionary<string, AuthorizeInfo> infos;
        /// <summary>
        /// 继承信息
        /// </summary>
        private AuthInheritance inheritance;


        internal AuthorizeInfos(UserRelationInfo userinfo)
        {
            infos = new Dictionary<string, AuthorizeInfo>();
            // The user relation info is used only by the inheritance tracker.
            inheritance = new AuthInheritance(userinfo);
        }


        /// <summary>
        /// 增加一个权限信息
        /// </summary>
        /// <param name="optkey"></param>
        /// <param name="info"></param>
        /// <param name="ruleinfo"></param>
        internal void AddAuthorizeInfo(String optkey, AuthorizeInfo info, OptRuleInfo ruleinfo)
        {

            // AddAuthInheritance is called for every document, including ones that end up skipped.
            // A document is considered only when that call returns true. The first document stored
            // under a key wins, and documents whose rule is suspended are not stored.
            if (inheritance.AddAuthInheritance(ruleinfo))//增加继承信息
            {
                if (!infos.ContainsKey(optkey))//如果已经添加，则本次权限文档不需要运算
                {
                    if (!ruleinfo.Suspend)//如果没有被挂起，则可以运算
                    {
                        infos.Add(optkey, info);
                    }
                }
            }
        }

        /// <summary>
        /// 当前权限信息集合
        /// </summary>
        internal Dictionary<String, AuthorizeInfo> AuthorizeInfoDict
        {
            get
            {
                return infos;
            }
        }
    }
}
