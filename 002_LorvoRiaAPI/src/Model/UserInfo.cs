/*
 * Carries one passport user's data: a Guid id, the name, the password hash in 32- and 16-character
 * MD5 forms, email, registration IP and date, last login time, and the matching remote user id. It
 * only holds values and checks nothing.
 */
using System;

namespace LorvoRia.API.Model
{
    /// <summary>
    /// 通行证用户实体类
    /// </summary>
    public class UserInfo
    {
        /// <summary>
        /// A Guid, unlike the int userid used in the ob_user site table.
        /// </summary>
        private Guid m_userid;
        private string m_username;
        private string m_userpassword;
        private string m_userpassword16;
        private string m_useremail;
        private string m_regip;
        /// <summary>
        /// DateTime fields hold DateTime.MinValue until they are assigned.
        /// </summary>
        private DateTime m_regdate;
        private DateTime m_lastlogin;
        /// <summary>
        /// Stays 0 until a remote id is assigned.
        /// </summary>
        private int m_uc_userid;

        public Guid userid
        {
            get { return m_userid; }
            set { m_userid = value; }
        }

        public string username
        {
            get { return m_username; }
            set { m_username = value; }
        }

        /// <summary>
        /// 32位MD5密码
        /// </summary>
        public string userpassword
        {
            get { return m_userpassword; }
            set { m_userpassword = value; }
        }

        /// <summary>
        /// 16位MD5密码
        /// </summary>
        public string userpassword16
        {
            get { return m_userpassword16; }
            set { m_userpassword16 = value; }
        }

        public string useremail
        {
            get { return m_useremail; }
            set { m_useremail = value; }
        }

        public string regip
        {
            get { return m_regip; }
            set { m_regip = value; }
        }

        public DateTime regdate
        {
            get { return m_regdate; }
            set { m_regdate = value; }
        }

        public DateTime lastlogin
        {
            get { return m_lastlogin; }
            set { m_lastlogin = value; }
        }

        /// <summary>
        /// UCenter用户id
        /// </summary>
        public int uc_userid
        {
            get { return m_uc_userid; }
            set { m_uc_userid = value; }
        }
    }
}
