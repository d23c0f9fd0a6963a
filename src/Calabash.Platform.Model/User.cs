using System.Collections.Generic;

namespace Calabash.Platform.Model
{
    /// <summary>
    /// User base information without potrait
    /// </summary>
    public class User
    {
        /// <summary>
        /// 唯一主键
        /// </summary>
        public string Id;

        /// <summary>
        /// 头图片；一般是动态图
        /// </summary>
        public string FaceUrl;

        /// <summary>
        /// 头像图片；一般为静态图
        /// </summary>
        public string FaceUrlDefault;

        /// <summary>
        /// 显示名
        /// </summary>
        public string Name;

        /// <summary>
        /// 昵称
        /// </summary>
        public string NickName;

        /// <summary>
        /// 角色
        /// </summary>
        public UserRole Role;

        /// <summary>
        /// 等级
        /// </summary>
        public UserGrade Grade;

        /// <summary>
        /// Vip is free text rather than a grade and is null when not set. Grade also starts null,
        /// while Titles starts as an empty list.
        /// </summary>
        public string Vip;

        /// <summary>
        /// 贵族列表
        /// </summary>
        public List<UserTitle> Titles = new List<UserTitle>();
    }
}
