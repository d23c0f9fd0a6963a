using System.Collections.Generic;

namespace Calabash.Platform.Model
{
    /// <summary>
    /// 协议描述文档
    /// </summary>
    public class PlatformDescriptor
    {
        /// <summary>
        /// ID Univeral is tw, cc ..
        /// </summary>
        public string Id;

        /// <summary>
        /// 显示名
        /// </summary>
        public string ShortName;

        /// <summary>
        /// 全称
        /// </summary>
        public string FullName;

        /// <summary>
        /// 官网
        /// </summary>
        public string WebUrl;

        /// <summary>
        /// 完整地址
        /// </summary>
        public string LogoImag;

        /// <summary>
        /// 是否可以发送弹幕
        /// </summary>
        public bool CanSendDanmum;

        /// <summary>
        /// 默认货币
        /// </summary>
        public PlatformCurrency DefaultCurrency;

        /// <summary>
        /// 货币列表
        /// </summary>
        public List<PlatformCurrency> CurrencyList;

        /// <summary>
        /// 表情表
        /// </summary>
        public List<Face> FaceList;

        /// <summary>
        /// 表情替换标记
        /// </summary>
        public List<string> FaceTagStartWith;

        /// <summary>
        /// 等级列表
        /// </summary>
        public List<UserGrade> GradeList;

        /// <summary>
        /// 头衔列表
        /// </summary>
        public List<UserTitle> Titles;

        /// <summary>
        /// 头衔类型
        /// </summary>
        public List<string> TitleTypeList;

        /// <summary>
        /// 礼物表
        /// </summary>
        public List<Gift> GiftList;

        /// <summary>
        /// 可用礼物
        /// </summary>
        public List<Gift> RoomGiftList;

        /// <summary>
        /// 行为表
        /// </summary>
        public ActionMap ActionMap;

        /// <summary>
        /// 服务器列表
        /// </summary>
        public List<ServerEndpoint> EndpointList;

        /// <summary>
        /// 热度值字段
        /// </summary>
        public List<DisplayProperty> Properties;

        /// <summary>
        /// 弹幕发送频率（秒）
        /// </summary>
        public int SendDanmuInterval = 10;

        /// <summary>
        /// 不同的if弹幕模板
        /// </summary>
        public DanmuDisplayTemplate Template;

        /// <summary>
        /// 礼物Hit超时时间 (秒)
        /// </summary>
        public int GiftHitTimeout = 5;

        /// <summary>
        /// 主版本号
        /// </summary>
        public int MainVersion;

        /// <summary>
        /// 子版本
        /// </summary>
        public int SubVersion;

        /// <summary>
        /// Creates every collection, the action map and the template, so a descriptor built in code
        /// never lacks one. DefaultCurrency is not created and stays null. SendDanmuInterval
        /// defaults to 10 seconds and GiftHitTimeout to 5 seconds.
        /// </summary>
        public PlatformDescriptor()
        {
            // Nothing here adds DefaultCurrency to this list, so the two are kept separately.
            CurrencyList = new List<PlatformCurrency>();

            FaceList = new List<Face>();

            FaceTagStartWith = new List<string>();

            GradeList = new List<UserGrade>();

            Titles = new List<UserTitle>();

            TitleTypeList = new List<string>();

            GiftList = new List<Gift>();

            RoomGiftList = new List<Gift>();

            // The ActionMap constructor fills its own four lists, so every action list is non-null
            // as well.
            ActionMap = new ActionMap();

            EndpointList = new List<ServerEndpoint>();

            Properties = new List<DisplayProperty>();

            // The template object exists, but each of its strings stays null until assigned.
            Template = new DanmuDisplayTemplate();
        }
    }
}
