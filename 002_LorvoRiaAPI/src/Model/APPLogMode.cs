namespace LorvoRia.API.Model
{
    /// <summary>
    /// 应用登陆同步方式
    /// </summary>
    public enum APPLogMode
    {
        Login,
        Logout
    }
}
