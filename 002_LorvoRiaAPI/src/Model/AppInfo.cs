/*
 * Plain data holder for one registered application, each property reading and writing its private
 * field. PassportApp reads it when building script URLs for each application. AppId identifies the
 * calling application so it can be skipped, AppKey feeds the encryption key, and AppUrl and
 * AppUrlPath form the address.
 */
namespace LorvoRia.API.Model

{
    public class AppInfo
    {
        private int m_appid;
        private string m_appname;
        private string m_appurl;
        private string m_appkey;
        private int m_apptype;
        private string m_appurlpath;
        /// <summary>
        /// 应用Id
        /// </summary>
        public int AppId
        {
            get { return m_appid; }
            set { m_appid = value; }
        }
        /// <summary>
        /// 应用名
        /// </summary>
        public string AppName
        {
            get { return m_appname; }
            set { m_appname = value; }
        }
        /// <summary>
        /// 应用连接URL
        /// </summary>
        public string AppUrl
        {
            // PassportApp puts this directly in front of "api/", so it must end with a slash for
            // the path to join.
            get { return m_appurl; }
            set { m_appurl = value; }
        }
        /// <summary>
        /// 应用KEY
        /// </summary>
        public string AppKey
        {
            get { return m_appkey; }
            set { m_appkey = value; }
        }
        /// <summary>
        /// 应用类型
        /// </summary>
        public int AppType
        {
            get { return m_apptype; }
            set { m_apptype = value; }
        }
        /// <summary>
        /// 通讯地址
        /// </summary>
        public string AppUrlPath
        {
            // Placed after "api/" in the script address built by PassportApp.
            get { return m_appurlpath; }
            set { m_appurlpath = value; }
        }

    }
}
