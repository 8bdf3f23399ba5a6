/*
 * Passport operations for one calling application, fixed by the appid passed to the constructor.
 * Checks and logins go straight to PassportUser. Registration, password change and deletion do
 * too, and when they report a positive result, they also queue a log entry for every other
 * application through App.AddAppLog so those applications can apply the change. Log reads and
 * updates go to PassportApp with this appid.
 */
using System;
using System.Data;

using LorvoRia.API.Common;
using LorvoRia.API.Data;
using LorvoRia.API.Model;

namespace LorvoRia.API
{
    /// <summary>
    /// 应用以DLL方式调用的通行证接口
    /// </summary>
    public class opAPI
    {
        private int _appid;
        private string _appkey;
        /// <summary>
        /// Each opAPI instance creates its own PassportUser.
        /// </summary>
        private PassportUser _passportUser = new PassportUser();

        public opAPI(int appid, string appkey)
        {
            _appid = appid;
            _appkey = appkey;
        }

        public int CheckUserRegister(string username, string email)
        {
            return _passportUser.CheckUserRegister(username, email);
        }

        public int CheckUserName(string username)
        {
            return _passportUser.CheckUserName(username);
        }

        public int CheckUserMail(string email)
        {
            return _passportUser.CheckUserMail(email);
        }

        /// <summary>
        /// 用户注册, 成功后通知其他应用
        /// </summary>
        public int RegisterUser(string username, string password, string email)
        {
            int result = _passportUser.RegisterUser(username, password, email);
            // Only a positive result counts as success and triggers the notification to other
            // applications.
            if (result > 0)
            {
                // Each value is URL-encoded so the entry can later be read as a query string. For
                // example, a name a&b is stored as a%26b.
                AddAppLog(string.Format("action=reguser&username={0}&password={1}&email={2}",
                    Utils.UrlEncode(username), Utils.UrlEncode(password), Utils.UrlEncode(email)));
            }
            return result;
        }

        /// <summary>
        /// 用户登陆
        /// </summary>
        /// <returns>失败返回null, 否则返回userid&email和其他应用的登陆脚本</returns>
        public string UserLogin(string username, string password)
        {
            return _passportUser.CheckLogin(username, password, _appid);
        }

        /// <summary>
        /// 用户登出
        /// </summary>
        /// <returns>其他应用的登出脚本</returns>
        public string UserLogout(string username)
        {
            // Passes an empty password, this appid and APPLogMode.Logout to PassportApp.LogString.
            return PassportApp.LogString(username, "", _appid, APPLogMode.Logout);
        }

        /// <summary>
        /// 修改密码, 成功后通知其他应用
        /// </summary>
        public int UpdatePass(string username, string password)
        {
            int result = _passportUser.UpdateUserPass(username, password);
            if (result > 0)
            {
                AddAppLog(string.Format("action=updateuserpwd&username={0}&password={1}",
                    Utils.UrlEncode(username), Utils.UrlEncode(password)));
            }
            return result;
        }

        /// <summary>
        /// 删除用户, 成功后通知其他应用
        /// </summary>
        public int DeleteUser(string username)
        {
            int result = _passportUser.DeleteUser(username);
            if (result > 0)
            {
                AddAppLog(string.Format("action=deleteuser&username={0}", Utils.UrlEncode(username)));
            }
            return result;
        }

        public int UpdateAppLog(string ids)
        {
            // Passes the id list together with this instance's appid.
            return PassportApp.UpdateLog(ids, _appid);
        }

        public DataSet AppLog()
        {
            return PassportApp.GetLogDataSet(_appid);
        }

        /// <summary>
        /// 为其他每个应用添加一条待处理的日志
        /// </summary>
        /// <param name="getdata"></param>
        private void AddAppLog(string getdata)
        {
            foreach (AppInfo ai in App.GetList())
            {
                // The calling application is skipped, since it made the change itself. Every other
                // application gets one pending row with appstate 0.
                if (ai.AppId == _appid) continue;
                // The stamp here goes to the second (yyyyMMddHHmmss), unlike the minute format of
                // Utils.GetTimeSpan.
                App.AddAppLog(new LogInfo()
                {
                    GetData = getdata,
                    PostData = string.Empty,
                    AppState = 0,
                    AppId = ai.AppId,
                    TimeSpan = DateTime.Now.ToString("yyyyMMddHHmmss")
                });
            }
        }
    }
}
