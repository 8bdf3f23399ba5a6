namespace NorvoNix.Model
{
    /// <summary>
    /// 密码加密方式
    /// </summary>
    public enum PasswordFormat
    {
        /// <summary>
        /// 32位MD5
        /// </summary>
        MD5,
        /// <summary>
        /// UCenter的16位MD5
        /// </summary>
        UCenter
    }
}
