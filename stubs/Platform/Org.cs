// Stand-in for the organisation service (VALRELIO.Org.DataService): builds a user's relations to
// departments, posts, roles and role groups from the organisation tables of OrgTables.sql.
using System.Collections.Generic;
using System.Data;
using System.Linq;
using VALRELIO.Auth.Entity;
using VALRELIO.Org.DataService.Entities;
using VALRELIO.Runtime.DataService;

namespace VALRELIO.Org.DataService.Entities
{
    /// <summary>
    /// Post is a unit inside a department; Dept, Role and RoleGroup keep the values of AuthorizationObjectType.
    /// </summary>
    public enum OrgObjectType
    {
        Dept = 0,
        Role = 2,
        RoleGroup = 3,
        Post = 4
    }

    public class RelationItem
    {
        public RelationItem()
        {
            OwnerChains = new List<RelationChain>();
        }

        public string ObjectId { get; set; }
        public string ObjectName { get; set; }
        public OrgObjectType ObjType { get; set; }
        public RelationItem ParentItem { get; set; }
        /// <summary>
        /// The membership chains that hold this item.
        /// </summary>
        public List<RelationChain> OwnerChains { get; private set; }

        public List<RelationItem> GetAllParentItem()
        {
            List<RelationItem> parents = new List<RelationItem>();
            for (RelationItem item = ParentItem; item != null; item = item.ParentItem)
                parents.Add(item);
            return parents;
        }
    }

    /// <summary>
    /// One direct membership of the user: the item it starts from and its ancestors, by id.
    /// </summary>
    public class RelationChain
    {
        public RelationChain()
        {
            MountItems = new Dictionary<string, RelationItem>();
        }

        public AuthorizationObjectType ObjType { get; set; }
        public string ObjectId { get; set; }
        public Dictionary<string, RelationItem> MountItems { get; private set; }
    }

    public class UserRelationInfo
    {
        public UserRelationInfo()
        {
            DeptItems = RoleItems = RoleGroupItems = UserRelDeptItems = UserRelRoleGroupItems = new RelationItem[0];
            UserDeptChain = UserRoleChain = new RelationChain[0];
        }

        public string UserID { get; set; }
        public RelationItem PrimaryDept { get; set; }
        /// <summary>
        /// The user's posts and departments with all their ancestor departments.
        /// </summary>
        public RelationItem[] DeptItems { get; set; }
        public RelationItem[] RoleItems { get; set; }
        /// <summary>
        /// The groups of the user's roles and the user's own groups, with all their ancestors.
        /// </summary>
        public RelationItem[] RoleGroupItems { get; set; }
        /// <summary>
        /// The departments the user belongs to, directly or through a post.
        /// </summary>
        public RelationItem[] UserRelDeptItems { get; set; }
        public RelationItem[] UserRelRoleGroupItems { get; set; }
        public RelationChain[] UserDeptChain { get; set; }
        public RelationChain[] UserRoleChain { get; set; }

        /// <summary>
        /// Posts are found as Dept too, since their rules are stored as department rules.
        /// </summary>
        public RelationItem GetItemById(string id, OrgObjectType type)
        {
            RelationItem[] items = type == OrgObjectType.Role ? RoleItems : type == OrgObjectType.RoleGroup ? RoleGroupItems : DeptItems;
            return items.FirstOrDefault(item => item.ObjectId == id);
        }

        public RelationItem[] GetPostByDept(string deptId)
        {
            return DeptItems.Where(item => item.ObjType == OrgObjectType.Post && item.ParentItem != null && item.ParentItem.ObjectId == deptId).ToArray();
        }
    }
}

namespace VALRELIO.Org.DataService
{
    public class DataService
    {
        public static readonly DataService Instance = new DataService();

        private const string DataSourceName = "valrelio_org";

        /// <summary>
        /// Reads the organisation and the user's memberships; a user with no membership has no PrimaryDept.
        /// </summary>
        public UserRelationInfo GetUserRels(long userId)
        {
            Dictionary<string, string[]> units = new Dictionary<string, string[]>();
            Dictionary<string, string[]> groups = new Dictionary<string, string[]>();
            Dictionary<string, string[]> roles = new Dictionary<string, string[]>();
            List<string[]> memberships = new List<string[]>();
            GSqlDataAccess dataAccess = GSqlDataAccessFactory.GetDataAccess(DataSourceName);
            dataAccess.OpenDatabase();
            try
            {
                Read(dataAccess.SelectReader("SELECT F_ID, F_NAME, F_PARENT_ID, F_IS_POST FROM T_ORG_UNIT", new Dictionary<string, object>()), row => units[row[0]] = row);
                Read(dataAccess.SelectReader("SELECT F_ID, F_NAME, F_PARENT_ID FROM T_ORG_ROLE_GROUP", new Dictionary<string, object>()), row => groups[row[0]] = row);
                Read(dataAccess.SelectReader("SELECT F_ID, F_NAME, F_GROUP_ID FROM T_ORG_ROLE", new Dictionary<string, object>()), row => roles[row[0]] = row);
                Read(dataAccess.SelectReader("SELECT F_OBJECT_TYPE, F_OBJECT_ID, F_IS_PRIMARY FROM T_ORG_USER_REL WHERE F_USER_ID = @userId",
                    new Dictionary<string, object> { { "@userId", userId } }), memberships.Add);
            }
            finally
            {
                dataAccess.CloseDatabase();
            }

            Dictionary<string, RelationItem> unitItems = new Dictionary<string, RelationItem>();
            Dictionary<string, RelationItem> groupItems = new Dictionary<string, RelationItem>();

            UserRelationInfo info = new UserRelationInfo { UserID = userId.ToString() };
            List<RelationItem> userDepts = new List<RelationItem>(), userRoles = new List<RelationItem>(), userGroups = new List<RelationItem>();
            List<RelationChain> deptChains = new List<RelationChain>(), roleChains = new List<RelationChain>();
            foreach (string[] membership in memberships)
            {
                RelationItem item;
                AuthorizationObjectType type = (AuthorizationObjectType)int.Parse(membership[0]);
                if (type == AuthorizationObjectType.Dept)
                {
                    item = Item(unitItems, units, membership[1], OrgObjectType.Dept);
                    RelationItem dept = item.ObjType == OrgObjectType.Post ? item.ParentItem : item;
                    if (!userDepts.Contains(dept)) userDepts.Add(dept);
                    if (membership[2] == "1") info.PrimaryDept = dept;
                    deptChains.Add(Mount(item, type));
                }
                else
                {
                    if (type == AuthorizationObjectType.Role)
                    {
                        item = new RelationItem { ObjectId = membership[1], ObjectName = roles[membership[1]][1], ObjType = OrgObjectType.Role, ParentItem = Item(groupItems, groups, roles[membership[1]][2], OrgObjectType.RoleGroup) };
                        userRoles.Add(item);
                    }
                    else
                    {
                        item = Item(groupItems, groups, membership[1], OrgObjectType.RoleGroup);
                        userGroups.Add(item);
                    }
                    roleChains.Add(Mount(item, type));
                }
            }
            info.UserRelDeptItems = userDepts.ToArray();
            info.DeptItems = unitItems.Values.ToArray();
            info.RoleItems = userRoles.ToArray();
            info.RoleGroupItems = groupItems.Values.ToArray();
            info.UserRelRoleGroupItems = userGroups.ToArray();
            info.UserDeptChain = deptChains.ToArray();
            info.UserRoleChain = roleChains.ToArray();
            return info;
        }

        private static void Read(IDataReader reader, System.Action<string[]> row)
        {
            using (reader)
            {
                while (reader.Read())
                {
                    string[] values = new string[reader.FieldCount];
                    for (int i = 0; i < values.Length; i++)
                        values[i] = reader.IsDBNull(i) ? null : System.Convert.ToString(reader.GetValue(i));
                    row(values);
                }
            }
        }

        /// <summary>
        /// One item per unit or group, made with its ancestors; a row is id, name, parent id and,
        /// for a unit, whether it is a post.
        /// </summary>
        private static RelationItem Item(Dictionary<string, RelationItem> items, Dictionary<string, string[]> rows, string id, OrgObjectType type)
        {
            RelationItem item;
            if (!items.TryGetValue(id, out item))
            {
                string[] row = rows[id];
                item = new RelationItem { ObjectId = id, ObjectName = row[1], ObjType = row.Length > 3 && row[3] == "1" ? OrgObjectType.Post : type };
                items.Add(id, item);
                if (row[2] != null)
                    item.ParentItem = Item(items, rows, row[2], type);
            }
            return item;
        }

        private static RelationChain Mount(RelationItem item, AuthorizationObjectType type)
        {
            RelationChain chain = new RelationChain { ObjType = type, ObjectId = item.ObjectId };
            for (RelationItem mounted = item; mounted != null; mounted = mounted.ParentItem)
            {
                chain.MountItems[mounted.ObjectId] = mounted;
                mounted.OwnerChains.Add(chain);
            }
            return chain;
        }
    }
}
