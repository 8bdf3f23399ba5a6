namespace NorvoNix.Common
{
    /// <summary>
    /// 站点Cookie, 与通行证使用同一实现
    /// </summary>
    public class Cookies : LorvoRia.API.Common.Cookies
    {
    }
}
