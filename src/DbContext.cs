using LiteDB;

namespace SaaS.BrateZo.WinLocal
{
    /// <summary>
    /// 待办数据访问入口，与 NoteBridge 共用同一个 biji.db
    /// </summary>
    public static class DbContext
    {
        /// <summary>
        /// 获取共享的数据库实例（由 NoteBridge.Shutdown 在退出时释放）
        /// </summary>
        public static LiteDatabase GetDb()
        {
            return NoteBridge.SharedDatabase;
        }
    }
}
