// Stand-in for the framework's server side: the business DAO (on MariaDB in Oracle mode, through HIS_DB), the object
// container, the SQL parameter helper and the signed-in session.
using System;
using System.Collections.Generic;
using System.Data;
using System.Text.RegularExpressions;
using MySqlConnector;

namespace Zalribex.Dawn.Core.Server.Business
{
    /// <summary>
    /// 业务DAO
    /// </summary>
    public interface IBusinessDao
    {
        /// <summary>
        /// 执行带参数的SQL，返回匹配的行数
        /// </summary>
        int SqlExecuteNonQueryWithParam(string sql, Dictionary<string, object> param);

        /// <summary>
        /// 查询
        /// </summary>
        DataSet SqlQuery(string sql);
    }

    /// <summary>
    /// 业务DAO：一个连接，事务由事务拦截器开启、提交和回滚
    /// </summary>
    public class BusinessDao : IBusinessDao
    {
        private readonly MySqlConnection connection = new MySqlConnection(Environment.GetEnvironmentVariable("HIS_DB"));
        private MySqlTransaction transaction;

        /// <summary>
        /// 开启事务
        /// </summary>
        public void BeginTransaction()
        {
            this.transaction = this.Connection.BeginTransaction();
        }

        /// <summary>
        /// 提交事务
        /// </summary>
        public void Commit()
        {
            this.transaction.Commit();
            this.transaction = null;
        }

        /// <summary>
        /// 回滚事务
        /// </summary>
        public void RollBack()
        {
            this.transaction.Rollback();
            this.transaction = null;
        }

        /// <summary>
        /// 执行带参数的SQL：去掉 -- 注释，参数 :KEY 改为 @KEY
        /// </summary>
        public int SqlExecuteNonQueryWithParam(string sql, Dictionary<string, object> param)
        {
            sql = Regex.Replace(Regex.Replace(sql, "--[^\n]*", ""), @":(\w+)",
                m => param.ContainsKey(m.Groups[1].Value) ? "@" + m.Groups[1].Value : m.Value);
            MySqlCommand command = this.Command(sql);
            foreach (KeyValuePair<string, object> pair in param)
            {
                command.Parameters.AddWithValue("@" + pair.Key, pair.Value);
            }
            return command.ExecuteNonQuery();
        }

        /// <summary>
        /// 查询
        /// </summary>
        public DataSet SqlQuery(string sql)
        {
            DataSet dataSet = new DataSet();
            new MySqlDataAdapter(this.Command(sql)).Fill(dataSet);
            return dataSet;
        }

        private MySqlConnection Connection
        {
            get
            {
                if (this.connection.State != ConnectionState.Open)
                {
                    this.connection.Open();
                }
                return this.connection;
            }
        }

        private MySqlCommand Command(string sql)
        {
            return new MySqlCommand(sql, this.Connection, this.transaction);
        }
    }
}

namespace Zalribex.Dawn.Core.Context
{
    /// <summary>
    /// 对象容器：返回宿主为类型注册的对象
    /// </summary>
    public static class ObjectContainer
    {
        private static readonly Dictionary<Type, object> objects = new Dictionary<Type, object>();

        /// <summary>
        /// 注册对象
        /// </summary>
        public static void Register<T>(T obj)
        {
            objects[typeof(T)] = obj;
        }

        /// <summary>
        /// 取对象
        /// </summary>
        public static T GetObject<T>()
        {
            return (T)objects[typeof(T)];
        }
    }

    /// <summary>
    /// 系统参数
    /// </summary>
    public static class SysParams
    {
        /// <summary>
        /// 当前会话
        /// </summary>
        public static Session CurrentSession { get; } = new Session();

        /// <summary>
        /// 会话
        /// </summary>
        public class Session
        {
            /// <summary>
            /// 登录用户
            /// </summary>
            public Employee User { get; } = new Employee();
        }

        /// <summary>
        /// 用户
        /// </summary>
        public class Employee
        {
            /// <summary>
            /// 姓名
            /// </summary>
            public string EmployeeName { get; set; }
        }
    }
}

namespace Zalribex.Dawn.Core.Util
{
    /// <summary>
    /// SQL参数工具
    /// </summary>
    public static class SqlParamUtils
    {
        /// <summary>
        /// 新的空参数表
        /// </summary>
        public static Dictionary<string, object> Create()
        {
            return new Dictionary<string, object>();
        }
    }
}
