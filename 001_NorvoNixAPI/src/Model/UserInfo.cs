/*
 * Holds one site user's registration data for Users.Register: the username, the plain-text
 * password that Register hashes, the random password used in the login cookie, and the email.
 */
namespace NorvoNix.Model
{
    /// <summary>
    /// 站点用户实体类
    /// </summary>
    public class UserInfo
    {
        private string m_username;
        private string m_password;
        /// <summary>
        /// Written to the Char(32) randompassword column exactly as given.
        /// </summary>
        private string m_randompassword;
        private string m_useremail;

        public string username
        {
            get { return m_username; }
            set { m_username = value; }
        }

        /// <summary>
        /// 明文密码
        /// </summary>
        public string password
        {
            get { return m_password; }
            set { m_password = value; }
        }

        /// <summary>
        /// 登陆Cookie中的随机密码
        /// </summary>
        public string randompassword
        {
            get { return m_randompassword; }
            set { m_randompassword = value; }
        }

        public string useremail
        {
            get { return m_useremail; }
            set { m_useremail = value; }
        }
    }
}
