namespace VALRELIO.Auth.Service
{
    /// <summary>
    /// 操作数据状态的j枚举
    /// </summary>
    public enum AuthorizeDataState
    {
        /// <summary>
        /// 受限
        /// </summary>
        Limited = 1,
        /// <summary>
        /// 无限制
        /// </summary>
        Unlimited = 2,
        /// <summary>
        /// 无权限
        /// </summary>
        NoPermission = 3,
        /// <summary>
        /// 受限条件之外追加无限制
        /// </summary>
        AppendUnlimited = 4
    }
}
