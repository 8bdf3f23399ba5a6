/*
 * Handles user registration, availability checks, updates, deletion and login against the local
 * user store, and mirrors each step to a remote user service through _ucAPI when the configuration
 * enables it. Public methods return int codes in which 0 or below means failure, passed through
 * unchanged from whichever check failed, and 1 or a positive id means success. Remote checks run
 * before local ones, so a remote rejection is returned first. CheckLogin combines CheckUserPass
 * with PassportApp.LogString to return the user data plus the script tags for the other
 * applications.
 */
using System;
using System.Web;

using LorvoRia.API.Data;
using LorvoRia.API.Model;
using LorvoRia.API.Common;

namespace LorvoRia.API
{
    public class PassportUser
    {
        /// <summary>
        /// Both fields are fixed when the instance is built. _ucAPI stays null when the remote
        /// service is disabled, and every method tests it to decide whether to call out.
        /// </summary>
        private ucApiConfig _uc_config = null;
        private ucAPI _ucAPI = null;
        public PassportUser()
        {
            _uc_config = this.UCconfig;
            if (_uc_config.uc_enable) _ucAPI = new ucAPI();
        }

        public ucApiConfig UCconfig
        {
            get
            {
                // Fetched again on every access; the constructor reads it once.
                return ucApiConfig.GetConfig();
            }
        }

        /// <summary>
        /// 用户注册接口
        /// </summary>
        /// <param name="username">用户名</param>
        /// <param name="password">密码</param>
        /// <param name="email">邮箱</param>
        /// <returns></returns>
        public int RegisterUser(string username, string password, string email)
        {
            int _uc_userid = 0;
            // The name and mail checks both run before any remote registration, so a rejected name
            // (-3 when it exists locally) or mail (-6) returns before anything is created.
            int _id_result = this.CheckUserName(username);
            if (_id_result <= 0)
            {
                return _id_result;
            }

            int _email_result = this.CheckUserMail(email);
            if (_email_result <= 0)
            {
                return _email_result;
            }
            //检查ucenter
            if (null != _ucAPI)
            {
                int _uc_result = _ucAPI.uc_user_register(username, password, email);
                //检查uc结果
                if (_uc_result <= 0)
                {
                    return _uc_result;
                }
                // A positive remote result is taken as the remote user id and stored with the
                // local record; without the remote service this stays 0.
                _uc_userid = _uc_result;
            }
            string _userid = null;
            // Returns whatever User.AddUser returns. The password is stored as Utils.MD5 in two
            // forms, the second with length argument 16, and the new user id that comes back in
            // _userid is not used.
            return User.AddUser(new UserInfo()
            {
                username = username,
                userpassword = Utils.MD5(password),
                userpassword16 = Utils.MD5(password, 16),
                useremail = email,
                regip = LorvoRia.API.Common.RequestUtils.GetIp(),
                regdate = DateTime.Now,
                uc_userid = _uc_userid
            }, out _userid);
        }

        /// <summary>
        /// 修改用户信息接口
        /// </summary>
        /// <param name="username">用户名</param>
        /// <param name="oldpass">旧密码</param>
        /// <param name="newpass">新密码</param>
        /// <param name="email">用户Email</param>
        /// <param name="ignoreoldpass">是否忽略旧密码</param>
        /// <returns></returns>
        public int UpdateUser(string username, string oldpass, string newpass, string email, bool ignoreoldpass)
        {
            //是否忽略密码
            if (!ignoreoldpass)
            {
                // -1 means the old password did not match; UpdateMail and UpdateUserPass skip this
                // check by passing true.
                if (!User.CheckUserPass(username, oldpass))
                    return -1;
            }

            // A null email skips the mail check by counting as a pass (1); a non-null email must
            // pass CheckUserMail.
            int _email_result = null == email ? 1 : this.CheckUserMail(email);
            if (_email_result <= 0)
            {
                return _email_result;
            }

            //判断是否都为空, 为空则不修改
            if (null == newpass)
            {
                // newpass and email both null changes nothing and returns 0. A single null picks
                // the update for the other field, and two values update both; e.g. a null newpass
                // with an email goes to User.UpdateMail.
                if (null == email) return 0;
                return User.UpdateMail(username, email);
            }
            else
            {
                if (null == email) return User.UpdatePass(username, newpass);
                return User.UpdateUser(username, newpass, email);
            }
        }

        /// <summary>
        /// 修改用邮箱
        /// </summary>
        /// <param name="username"></param>
        /// <param name="mail"></param>
        /// <returns></returns>
        public int UpdateMail(string username, string mail)
        {
            // Mail-only change, with no old password check.
            return this.UpdateUser(username, null, null, mail, true);
        }

        /// <summary>
        /// 更新密码
        /// </summary>
        /// <param name="username"></param>
        /// <param name="newpass"></param>
        /// <returns></returns>
        public int UpdateUserPass(string username, string newpass)
        {
            // Password-only change, with no old password check.
            return this.UpdateUser(username, null, newpass, null, true);
        }

        /// <summary>
        /// 删除用户
        /// </summary>
        /// <param name="username"></param>
        /// <returns></returns>
        public int DeleteUser(string username)
        {
            //uc同步
            if (null != _ucAPI)
            {
                //获取UCID
                int ucid = User.GetUCid(username);
                // The remote delete runs first, and only for a positive remote id. If it fails,
                // its code is returned and the local user is kept.
                if (ucid > 0)
                {
                    int _d_result = _ucAPI.uc_user_delete(ucid);
                    if (_d_result <= 0)
                    {
                        return _d_result;
                    }
                }
            }
            return User.DeleteUser(username);
        }

        /// <summary>
        /// 检查是否可注册
        /// </summary>
        /// <param name="username"></param>
        /// <param name="mail"></param>
        /// <returns></returns>
        public int CheckUserRegister(string username, string mail)
        {   
            int _uc_result = this.CheckUserName(username);
            // The mail is checked only when the name check returned exactly 1, so the first
            // failure decides the code.
            if (_uc_result == 1)
            {
                return this.CheckUserMail(mail);
            }
            return _uc_result;
        }

        /// <summary>
        /// 检查可用用户名
        /// </summary>
        /// <param name="username"></param>
        /// <returns></returns>
        public int CheckUserName(string username)
        {
            if (null != _ucAPI)    // UCenter Open
            {
                // A positive remote result falls through to the local check; 0 or below is
                // returned as it is.
                int _uc_result = _ucAPI.uc_user_checkname(username);
                if (_uc_result <= 0)
                {
                    return _uc_result;
                }
            }
            if (User.CheckExistByName(username))
            {
                return -3;  //用户名已存在
            }
            return 1;
        }

        /// <summary>
        /// 检查可用邮箱
        /// </summary>
        /// <param name="mail"></param>
        /// <returns></returns>
        public int CheckUserMail(string mail)
        {
            if (null != _ucAPI)    // UCenter Open
            {
                int _uc_result = _ucAPI.uc_user_checkemail(mail);
                if (_uc_result <= 0)
                {
                    return _uc_result;
                }
            }
            if (User.CheckExistByEmail(mail))
            {
                return -6;  //Email已存在
            }
            return 1;
        }

        public bool CheckUserPass(string username, string password, out string userid, out string useremail)
        {
            if (null != _ucAPI)    // UCenter Open
            {
                // The remote reply is read by position: element 0 is a status parsed by
                // TypeParse.ToInt, element 1 is the user id and element 3 is the email.
                string[] _uc_arr = _ucAPI.uc_user_login(username, password);
                if (null != _uc_arr)
                {
                    // A positive status logs the user in from the remote data alone, without
                    // calling User.UpdateLogin; a status of 0 or below falls through to the local
                    // check below.
                    if (TypeParse.ToInt(_uc_arr[0]) > 0)
                    {
                        userid = _uc_arr[1];
                        useremail = _uc_arr[3];
                        return true;
                    }
                }
                else
                {
                    // A null reply fails at once with user id "0" and an empty email, skipping the
                    // local check.
                    userid = "0";
                    useremail = "";
                    return false;
                }
            }
            bool _result = User.CheckUserPass(username, password, out userid, out useremail);
            if (_result)
            {
                // Only a local success records the login.
                User.UpdateLogin(userid);
            }
            return _result;
        }

        /// <summary>
        /// 检查用户是否已登陆
        /// </summary>
        /// <param name="username">用户名</param>
        /// <param name="password">密码</param>
        /// <returns>失败返回null, 否则返回userid&email或其他自定义数据</returns>
        public string CheckLogin(string username, string password, int _appid)
        {
            string _userid = null, _useremail = null;
            if (this.CheckUserPass(username, password, out _userid, out _useremail))
            {
                string _app_jscript = PassportApp.LogString(username, password, _appid, APPLogMode.Login);
                // On success the result is "userid=...&email=...", then "$$", then the script tags
                // from LogString, so a caller splits the text on "$$"; e.g. user id 5 gives text
                // starting "userid=5&email=".
                string _userinfo = string.Format("userid={0}&email={1}$$", _userid, _useremail);
                return _userinfo + _app_jscript;
            }
            // Null means CheckUserPass rejected the name and password.
            return null;
        }

    }

}
