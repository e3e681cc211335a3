/*
 * Tracks, for one user's organisation relations, where permission inheritance through departments,
 * posts, roles and role groups is cut off. The constructor makes one AuthInheritanceItems per
 * department or role chain and one AuthInheritanceItem per department or role-group item.
 * AddAuthInheritance is then fed rules one at a time and updates the Added and Forbidden flags of
 * the matching item or chain. When an item or chain blocks inheritance, its chains record the
 * break in InheritanceLinkDisconnected and InheritanceLinkDisconnectItem.
 * CheckInheritanceLinkDisconnected reads these to decide whether later items are still reached.
 */
using System;
using System.Linq;
using System.Xml.Serialization;
using System.Collections.Generic;
using VALRELIO.Auth.Core;
using VALRELIO.Org.DataService.Entities;
using VALRELIO.Auth.Entity;


namespace VALRELIO.Auth.Service
{
    /// <summary>
    /// 授权操作集合
    /// </summary>
    internal class AuthInheritance
    {
        /// <summary>
        /// Set by a user rule that is suspended or not extended. From then on every department,
        /// role and role-group rule returns false, so user rules must be fed first.
        /// </summary>
        bool isUserAdded = false;
        Dictionary<string, string> addedUserRelDict = new Dictionary<string, string>();
        List<string> addUserRelList = new List<string>();
        UserRelationInfo orgUserInfo;

        /// <summary>
        /// One entry per item in DeptItems and RoleGroupItems. Any item looked up, including a
        /// chain's mount items in setforbidden, must be one of these or the indexer throws
        /// KeyNotFoundException.
        /// </summary>
        internal Dictionary<RelationItem, AuthInheritanceItem> authItemDict;

        /// <summary>
        /// One entry per chain in UserDeptChain and UserRoleChain, holding each chain's break
        /// state.
        /// </summary>
        internal Dictionary<RelationChain, AuthInheritanceItems> authItemsDict;

        /// <summary>
        /// Dictionary.Add throws ArgumentException for a repeated key, so each chain or item may
        /// occur only once across the lists it is built from.
        /// </summary>
        internal AuthInheritance(UserRelationInfo orgUserInfo)
        {
            this.orgUserInfo = orgUserInfo;
             authItemDict = new Dictionary<RelationItem, AuthInheritanceItem>();
             authItemsDict = new Dictionary<RelationChain, AuthInheritanceItems>();
             foreach (RelationChain chain in this.orgUserInfo.UserDeptChain)
             {
                 authItemsDict.Add(chain, new AuthInheritanceItems(chain,this));
             }
             foreach (RelationChain chain in orgUserInfo.UserRoleChain)
             {
                 authItemsDict.Add(chain, new AuthInheritanceItems(chain,this));
             }
             foreach (RelationItem item in orgUserInfo.DeptItems)
             {
                 authItemDict.Add(item, new AuthInheritanceItem(item));
             }
             foreach (RelationItem item in orgUserInfo.RoleGroupItems)
             {
                 authItemDict.Add(item, new AuthInheritanceItem(item));
             }
        }


        /// <summary>
        /// 添加权限继承
        /// </summary>
        /// <param name="optinfo"></param>
        /// <returns></returns>
        internal bool AddAuthInheritance(OptRuleInfo optinfo)
        {
            // User rules always return true. Example: a user rule with Suspend false and Extend
            // true leaves isUserAdded false, so a later department rule is still judged; with
            // Extend false, that same department rule returns false.
            switch (optinfo.ObjectType)
            {
                case AuthorizationObjectType.User:
                    if (optinfo.Suspend)
                    {
                        isUserAdded = true;
                    }
                    else {
                        if (optinfo.Extend==false) {
                            isUserAdded = true;
                        }
                    }
                    return true;
                case AuthorizationObjectType.Dept:
                    if (isUserAdded)
                        return false;
                    // The rule's object id is resolved to the user's department item, whose
                    // single-item state decides the result.
                    AuthInheritanceItem deptitem = authItemDict[orgUserInfo.GetItemById(optinfo.ObjectId, OrgObjectType.Dept)];
                    return AuthInheritanceAviable(optinfo, deptitem);
                case AuthorizationObjectType.Role:
                    if (isUserAdded)
                        return false;
                    // A role is judged through the first of its owner chains only, and the chain
                    // overload always returns true.
                    AuthInheritanceItems items = authItemsDict[orgUserInfo.GetItemById(optinfo.ObjectId, OrgObjectType.Role).OwnerChains[0]];
                    return AuthInheritanceAviable(optinfo, items);
                   
                case AuthorizationObjectType.RoleGroup:
                    // Here the item is looked up before isUserAdded is tested, so the lookup runs
                    // even when the answer is false.
                    AuthInheritanceItem grpitem = authItemDict[orgUserInfo.GetItemById(optinfo.ObjectId, OrgObjectType.RoleGroup)];
                    if (isUserAdded)
                        return false;
                    return AuthInheritanceAviable(optinfo, grpitem);
                default:
                    return false;
            }
        }

        /// <summary>
        /// Handles a rule at chain level. An active rule marks the chain Added; a suspended or
        /// non-extended rule sets Forbidden and, through SetForbidden, makes the chain its own
        /// break point. Returns true in every case.
        /// </summary>
        bool AuthInheritanceAviable(OptRuleInfo optinfo,AuthInheritanceItems items)
        {
            if (optinfo.Suspend==false) {
                items.Added = true;

                if (optinfo.Extend == false)
                {
                    items.Forbidden = true;
                    items.SetForbidden();
                }
                else
                {
                    items.Forbidden = false;
                }
               
            }
            else
            {
                items.Forbidden = true;
                items.SetForbidden();
            }
            return true;
        
        }

        /// <summary>
        /// Handles a rule at item level. Items start Forbidden, and only an active, extended rule
        /// clears the flag here. The rule is then applied through DisconnectedInheritanceLink only
        /// while no owner chain cuts the item off; if one does, false is returned.
        /// </summary>
        bool AuthInheritanceAviable(OptRuleInfo optinfo, AuthInheritanceItem item)
        {
            if (optinfo.Suspend==false) {
               
                if (optinfo.Extend == true)
                {
                    item.Forbidden = false;
                    // For a post, setforbidden recomputes each owner chain's break from the
                    // Forbidden flags of that chain's mount items rather than marking the post.
                    if (item.OrgItem.ObjType == OrgObjectType.Post)
                    {
                        setforbidden(item);
                    }
                }
            }
            
            if (CheckInheritanceLinkDisconnected(item) == false)
            {
                DisconnectedInheritanceLink(optinfo, item);
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// 检查授权继承链是否断开
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        bool CheckInheritanceLinkDisconnected(AuthInheritanceItem item)
        {
            // Returns true when any owner chain cuts this item off. A chain with no break, or
            // whose break item is the chain itself, leaves the item connected. Otherwise a post is
            // always cut off, and any other item only when the break item is one of its ancestors.
            bool isdisconnect = false;
            foreach (RelationChain chain in item.OrgItem.OwnerChains)
            {
                bool isRoleGroupDisconnectd=false;
                if (authItemsDict[chain].InheritanceLinkDisconnected == false)
                {
                    isRoleGroupDisconnectd = false;
                }
                //如果 最后一个断开项是 继承项
                else if(authItemsDict[chain].InheritanceLinkDisconnectItem is AuthInheritanceItems)
                {
                    //继承链没有断开
                    isRoleGroupDisconnectd = false;
                }
                else if (item.OrgItem.ObjType == OrgObjectType.Post)
                {
                    isRoleGroupDisconnectd = true;
                }
                else if (item.OrgItem.GetAllParentItem().Contains((authItemsDict[chain].InheritanceLinkDisconnectItem as AuthInheritanceItem).OrgItem))
                {
                    // Example: a chain broken at department A cuts off a sub-department of A,
                    // whose ancestors include A, but not a sibling of A.
                    isRoleGroupDisconnectd = true;
                }
                else
                {
                    isRoleGroupDisconnectd = false;
                }
                // OR-ing keeps the result true once any chain is cut.
                isdisconnect |= isRoleGroupDisconnectd;

            }
            return isdisconnect;
        }

        /// <summary>
        /// 授权链断开情况
        /// </summary>
        /// <param name="optinfo"></param>
        /// <param name="item"></param>
        void DisconnectedInheritanceLink(OptRuleInfo optinfo, AuthInheritanceItem item)
        {
            // Reached only for a connected item. A suspended rule turns the item into a break on
            // its chains; an active rule marks it Added and also makes it a break when Extend is
            // false.
            if (optinfo.Suspend)
            {
                setforbidden(item);
            }
            else
            {
                item.Added = true;
                if (!optinfo.Extend)
                {
                    setforbidden(item);
                }
            }
        }

        void setforbidden(OptRuleInfo optinfo, AuthInheritanceItem item, List<IAuthInheritanceItem> disconnectItems)
        {
            if (optinfo.Suspend)
            {
                setforbidden(item);
            }
            else
            {
                item.Added = true;
                if (optinfo.Extend)
                {
                    return;
                }
                else
                {
                    setforbidden(item);
                    return;
                }
            }
        }

        /// <summary>
        /// Records this item as the break point on each owner chain. A post is the exception: its
        /// chain counts as broken only when every mount item is Forbidden, and otherwise the
        /// chain's break is cleared. Example: mount items D1 (Forbidden) and D2 (not Forbidden)
        /// leave the chain unbroken, while a chain with no mount items stays broken.
        /// </summary>
        void setforbidden(AuthInheritanceItem item)
        {
            //设置该项禁止
            bool disconnected=false;
            foreach (RelationChain chain in item.OrgItem.OwnerChains)
            {
                if (item.OrgItem.ObjType == OrgObjectType.Post)
                {
                    disconnected = true;
                    foreach (RelationItem parentitem in chain.MountItems.Values)
                    {
                        if (authItemDict[parentitem].Forbidden == false)
                        {
                            disconnected = false;
                            break;
                        }
                    }
                    if (disconnected == true)
                    {
                        authItemsDict[chain].InheritanceLinkDisconnected = true;
                        authItemsDict[chain].InheritanceLinkDisconnectItem = item;
                    }
                    else { 
                        authItemsDict[chain].InheritanceLinkDisconnected = false;
                        authItemsDict[chain].InheritanceLinkDisconnectItem = null;
                    }
                }
                else {
                    authItemsDict[chain].InheritanceLinkDisconnected = true;
                    authItemsDict[chain].InheritanceLinkDisconnectItem = item;
                }
            }
        }

    }

    /// <summary>
    /// 权限继承基类
    /// </summary>
    internal class AuthInheritanceItem:IAuthInheritanceItem
    {
        internal RelationItem OrgItem
        {
            get;
            private set;
        }

        /// <summary>
        /// Each item starts Forbidden. ObjType is a numeric cast from the org object type, so the
        /// two enums' values must line up.
        /// </summary>
        internal AuthInheritanceItem(RelationItem orgitem)
        {
            OrgItem = orgitem;
            ObjType = (AuthorizationObjectType)orgitem.ObjType;
            Forbidden = true;
        }

        #region IAuthInheritanceItem 成员

        internal bool Added
        {
            get;
            set;
        }

        internal bool StatusChanged
        {
            get;
            set;
        }

        internal IAuthInheritanceItem StatusChangeItem
        {
            get;
            set;
        }

        internal bool Forbidden
        {
            get;
            set;
        }

        internal AuthorizationObjectType ObjType
        {
            get;
            set;
        }

        #endregion

        #region IAuthInheritanceItem 成员

        /// <summary>
        /// The explicit interface members below only forward to the internal properties, so both
        /// views read and write the same state.
        /// </summary>
        bool IAuthInheritanceItem.Added
        {
            get
            {
                return Added;
            }
            set
            {
                Added = value;
            }
        }

        bool IAuthInheritanceItem.StatusChanged
        {
            get
            {
                return StatusChanged;
            }
            set
            {
                StatusChanged = value;
            }
        }

        IAuthInheritanceItem IAuthInheritanceItem.StatusChangeItem
        {
            get
            {
                return StatusChangeItem;
            }
            set
            {
                StatusChangeItem = value;
            }
        }

        bool IAuthInheritanceItem.Forbidden
        {
            get
            {
                return Forbidden;
            }
            set
            {
                Forbidden = value;
            }
        }

        AuthorizationObjectType IAuthInheritanceItem.ObjType
        {
            get
            {
                return ObjType;
            }
            set
            {
                ObjType = value;
            }
        }

        string IAuthInheritanceItem.ObjectId
        {
            get {
                return this.OrgItem.ObjectId;
            }
        }

        #endregion
    }

    /// <summary>
    /// Break state for one relation chain. ObjType comes from the chain, and the flags stay false
    /// until AuthInheritance sets them.
    /// </summary>
    internal class AuthInheritanceItems : IAuthInheritanceItem
    {
        internal RelationChain OrgItems
        {
            get;
            private set;
        }

        internal AuthInheritance authinheritance
        {
            get;
            private set;
        }
        internal AuthInheritanceItems(RelationChain orgItems,AuthInheritance inheritance )
        {
            OrgItems = orgItems;
            authinheritance = inheritance;
            ObjType = orgItems.ObjType;
        }

        /// <summary>
        /// When true, InheritanceLinkDisconnectItem holds what broke the chain: either the chain
        /// itself after SetForbidden, or an AuthInheritanceItem set by setforbidden.
        /// CheckInheritanceLinkDisconnected tells them apart by type.
        /// </summary>
        internal bool InheritanceLinkDisconnected
        {
            get;
            set;
        }

        internal IAuthInheritanceItem InheritanceLinkDisconnectItem {
            get;
            set;
        }

        internal AuthorizationObjectType ObjType
        {
            get;
            set;
        }

        internal bool Added
        {
            get;
            set;
        }

        internal bool Forbidden
        {
            get;
            set;
        }

        internal  bool StatusChanged
        {
            get;
            set;
        }

        internal IAuthInheritanceItem StatusChangeItem
        {
            get;
            set;
        }

        /// <summary>
        /// Naming the chain as its own break point leads CheckInheritanceLinkDisconnected to treat
        /// the chain's items as still connected.
        /// </summary>
        internal void SetForbidden()
        {
            this.InheritanceLinkDisconnected = true;
            this.InheritanceLinkDisconnectItem = this;
        }

        #region IAuthInheritanceItem 成员

        bool IAuthInheritanceItem.Added
        {
            get
            {
                return Added;
            }
            set
            {
                Added = value;
            }
        }

        bool IAuthInheritanceItem.StatusChanged
        {
            get
            {
                return StatusChanged;
            }
            set
            {
                StatusChanged = value;
            }
        }

        IAuthInheritanceItem IAuthInheritanceItem.StatusChangeItem
        {
            get
            {
                return StatusChangeItem;
            }
            set
            {
                StatusChangeItem = value;
            }
        }

        bool IAuthInheritanceItem.Forbidden
        {
            get
            {
                return Forbidden;
            }
            set
            {
                Forbidden = value;
            }
        }

        AuthorizationObjectType IAuthInheritanceItem.ObjType
        {
            get
            {
                return ObjType;
            }
            set
            {
                ObjType = value;
            }
        }

        string IAuthInheritanceItem.ObjectId
        {
            get { return this.OrgItems.ObjectId; }
        }

        #endregion
    }
}
