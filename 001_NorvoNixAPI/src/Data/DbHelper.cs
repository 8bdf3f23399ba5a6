namespace NorvoNix.Data
{
    /// <summary>
    /// 站点数据访问, 与通行证使用同一实现和同一连接(op_ConnString)
    /// </summary>
    public class DbHelper : LorvoRia.API.Data.DbHelper
    {
    }
}
