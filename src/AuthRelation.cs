namespace VALRELIO.Auth.Service
{
    using System.Xml;
    using VALRELIO.Auth.Entity;
    
    /// <summary>
    /// 关系类型的枚举
    /// </summary>
    public enum AuthConditionRelation
    {
        /// <summary>
        /// 与关系
        /// </summary>
        AND = 1,
        /// <summary>
        /// 或关系
        /// </summary>
        OR = 2,
        /// <summary>
        /// 等于
        /// </summary>
        Equal = 3,
        /// <summary>
        /// 不等于
        /// </summary>
        NotEqual = 4,
        /// <summary>
        /// 包含
        /// </summary>
        IN = 5,
        /// <summary>
        /// 不包含
        /// </summary>
        NotIn = 6,
        /// <summary>
        /// 大于
        /// </summary>
        Greater = 7,
        /// <summary>
        /// 小于
        /// </summary>
        Less = 8,
        /// <summary>
        /// 大于等于
        /// </summary>
        GreaterEqual = 9,
        /// <summary>
        /// 小于等于
        /// </summary>
        LessEqual = 10,
        /// <summary>
        /// 介于之间
        /// </summary>
        Between = 11,
        /// <summary>
        /// 包含
        /// </summary>
        Like = 12,
        /// <summary>
        /// 不包含
        /// </summary>
        NotLike = 13,
        /// <summary>
        /// 方法调用过滤
        /// </summary>
        Function = 14
    }

    /// <summary>
    /// 拥有数据授权，继承结点的操作接口
    /// </summary>
    interface IAuthInheritanceItem
    {
        /// <summary>
        /// 获取提供者的全编码，要求返回的字符串不能超过256
        /// </summary>
        /// <returns></returns>
        string ObjectId
        {
            // Callers must not return a string longer than 256 characters.
            get;
        }

        /// <summary>
        /// 标记，是否是添加的
        /// </summary>
        bool Added
        {
            get;
            set;
        }

        /// <summary>
        /// 是否修改数据授权
        /// </summary>
        bool StatusChanged
        {
            get;
            set;
        }
        IAuthInheritanceItem StatusChangeItem
        {
            get;
            set;
        }
    
        /// <summary>
        /// 是否禁用
        /// </summary>
        bool Forbidden
        {
            get;
            set;
        }

        AuthorizationObjectType ObjType
        {
            get;
            set;
        }
    }

    /// <summary>
    /// 关系接口
    /// </summary>
    public interface IAuthRelation
    {
        /// <summary>
        /// 获取关系
        /// </summary>
        AuthConditionRelation Relation{get;}
        /// <summary>
        /// 是否为组
        /// </summary>
        bool IsGroup{get;}
        /// <summary>
        /// 获取根节点
        /// </summary>
        AuthorizeInfo Root { get;}
        /// <summary>
        /// 获取父节点
        /// </summary>
        AuthorizeConditionGroup ParentGroup{get;}
        /// <summary>
        /// 是否为第一个条件对象
        /// </summary>
        bool IsFirstCondition{get;}
        /// <summary>
        /// 获取上一个关系对象
        /// </summary>
        IAuthRelation Previous { get;}

        /// <summary>
        /// 获取下一个关系对象
        /// </summary>
        IAuthRelation Next { get;}
    }

    /// <summary>
    /// Implementations link nodes as a doubly linked list; setters replace the neighbour while the
    /// concat methods insert and shift existing nodes along.
    /// </summary>
    interface IAuthRelationAble:IAuthRelation
    {
        /// <summary>
        /// 在当前节点后面连接传入的节点，如果当前节点后面有节点，那么原来的节点会后移一位
        /// </summary>
        /// <param name="IAuthRelation">要连接的节点</param>
        void NextConcat(IAuthRelationAble IAuthRelation);

        /// <summary>
        /// 在当前节点前面插入传入的节点，如果当前节点前面有节点，那么原来的节点会后移一位
        /// </summary>
        /// <param name="relation">要连接的节点</param>
        void PreviousConcat(IAuthRelationAble relation);


        /// <summary>
        /// 设置下一个节点，如果已经有下个节点了，那么则替换掉原来的关系，
        /// </summary>
        /// <param name="Relation">如果是组，则无需加入子条件，子条件会自动加入</param>
        void SetNext(IAuthRelationAble Relation);

        /// <summary>
        /// 设置上一个的节点，如果已经有上个节点了，那么则替换掉原来的关系
        /// </summary>
        /// <param name="Relation">如果是组，则无需加入子条件，子条件会自动加入</param>
        void SetPrevious(IAuthRelationAble Relation);

        /// <summary>
        /// /返回节点XML
        /// </summary>
        /// <returns></returns>
        XmlNode GetXML();
    }
}
