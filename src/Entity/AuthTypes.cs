namespace VALRELIO.Auth.Entity
{
    /// <summary>
    /// 被授权主体的类型（f_object_type）
    /// </summary>
    public enum AuthorizationObjectType
    {
        Dept = 0,
        User = 1,
        Role = 2,
        RoleGroup = 3
    }

    /// <summary>
    /// 恒量条件的值类型
    /// </summary>
    public enum AuthConstantType
    {
        Number = 0,
        DateTime = 1,
        String = 2
    }

    /// <summary>
    /// 授权规则
    /// </summary>
    public interface IOptInfo
    {
    }
}
