/*
 * Returns a new UserProvider on every call; no instance is cached or shared.
 */
namespace NorvoNix.Data
{
    public class DbFactory
    {
        /// <summary>
        /// 创建站点用户数据提供者
        /// </summary>
        /// <returns></returns>
        public static UserProvider CreateUserProvider()
        {
            return new UserProvider();
        }
    }
}
