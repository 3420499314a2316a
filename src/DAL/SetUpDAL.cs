/*
 * Reads and replaces the server address and port kept in the local SetUp table through the shared
 * SQLite helper. Saving leaves at most one row.
 */
using System.Collections.Generic;
using VELLENO.Model;
using Db = VELLENO.DAL.SqliteHelper;

namespace VELLENO.DAL
{
    /// <summary>
    /// 服务器设置（表 SetUp，登录前使用，不分用户）
    /// </summary>
    public static class SetUpDAL
    {
        /// <summary>设置的服务器，最近保存的在前；没有时为空表（登录改用 app.config）</summary>
        public static List<Servicer> GetAllServicer()
        {
            return Db.Query<Servicer>("SELECT Id, Address, Port FROM SetUp ORDER BY Id DESC");
        }

        /// <summary>保存服务器设置（替换原有的）</summary>
        public static void SaveServicer(string address, string port)
        {
            // The delete and insert share one transaction, so if the insert fails the old row is
            // rolled back into place; the bool that Tran returns is not passed on to the caller.
            Db.Tran(c =>
            {
                Db.Run(c, "DELETE FROM SetUp");
                Db.Run(c, "INSERT INTO SetUp (Address, Port) VALUES (@p0, @p1)", address, port);
            });
        }
    }
}
