namespace Garretor.Middleware.Entities
{
    /// <summary>
    /// 登录人信息
    /// </summary>
    public class EQPUserInfo
    {
        /// <summary>
        /// 是否自动登入/登出
        /// </summary>
        public bool Auto { get; set; }

        /// <summary>
        /// True for a login event, false for a logout; Role holds the role's name, such as
        /// "Engineer".
        /// </summary>
        public bool IsLogin { get; set; }

        public string UserName { get; set; }

        /// <summary>
        /// 用户角色
        /// </summary>
        public string Role { get; set; }
    }
}
