// Stand-in for the HIS's business layer: the public transaction, the fee, registration and injection managers, the
// EMR system's service, and their models, on the HIS connection (MariaDB in Oracle mode, through HIS_DB).
using System;
using System.Data;
using MySqlConnector;
using Zalribex.FrameWork.Management;
using Zalribex.HISFC.Models.Fee.Outpatient;
using Zalribex.HISFC.Models.Registration;

namespace Zalribex.FrameWork.Management
{
    /// <summary>
    /// 公共事务：HIS连接上的事务
    /// </summary>
    public static class PublicTrans
    {
        private static readonly MySqlConnection connection = new MySqlConnection(Environment.GetEnvironmentVariable("HIS_DB"));

        /// <summary>
        /// 当前事务
        /// </summary>
        public static IDbTransaction Trans { get; private set; }

        /// <summary>
        /// 开启事务
        /// </summary>
        public static void BeginTransaction()
        {
            if (connection.State != ConnectionState.Open)
            {
                connection.Open();
            }
            Trans = connection.BeginTransaction();
        }

        /// <summary>
        /// 提交事务
        /// </summary>
        public static void Commit()
        {
            Trans.Commit();
        }

        /// <summary>
        /// 回滚事务
        /// </summary>
        public static void RollBack()
        {
            Trans.Rollback();
        }
    }

    /// <summary>
    /// 管理类基类：在设置的事务（默认为公共事务）中执行带参数的SQL
    /// </summary>
    public class ManagerBase
    {
        private IDbTransaction trans = PublicTrans.Trans;

        /// <summary>
        /// 错误信息
        /// </summary>
        public string Err { get; protected set; }

        /// <summary>
        /// 设置事务
        /// </summary>
        public void SetTrans(IDbTransaction trans)
        {
            this.trans = trans;
        }

        /// <summary>
        /// 数据库系统时间
        /// </summary>
        public string GetSysDateTime()
        {
            return ((DateTime)this.Command("SELECT SYSDATE FROM DUAL").ExecuteScalar()).ToString("yyyy-MM-dd HH:mm:ss");
        }

        /// <summary>
        /// 以参数 @p0、@p1… 创建命令
        /// </summary>
        protected MySqlCommand Command(string sql, params object[] values)
        {
            MySqlCommand command = new MySqlCommand(sql, (MySqlConnection)this.trans.Connection, (MySqlTransaction)this.trans);
            for (int i = 0; i < values.Length; i++)
            {
                command.Parameters.AddWithValue("@p" + i, values[i]);
            }
            return command;
        }

        /// <summary>
        /// 执行SQL，返回匹配的行数，出错返回-1并设置Err
        /// </summary>
        protected int Execute(string sql, params object[] values)
        {
            try
            {
                return this.Command(sql, values).ExecuteNonQuery();
            }
            catch (Exception e)
            {
                this.Err = e.Message;
                return -1;
            }
        }
    }
}

namespace Zalribex.HISFC.Injection.BizLogic
{
    /// <summary>
    /// 注射费用管理
    /// </summary>
    public class Fee : ManagerBase
    {
        /// <summary>
        /// 记录确认的注射次数；没有匹配的费用明细时返回-1
        /// </summary>
        public int UpdateConfirmInject(string orderId, string recipeNo, string seq, int injectNum)
        {
            int rows = this.Execute("UPDATE FEE_ITEM_LIST SET INJECT_NUM = @p0 WHERE ORDER_ID = @p1 AND RECIPE_NO = @p2 AND SEQUENCE_NO = @p3",
                injectNum, orderId, recipeNo, seq);
            if (rows == 0)
            {
                this.Err = "没有找到医嘱" + orderId + "的费用明细！";
                return -1;
            }
            return rows;
        }
    }
}

namespace Zalribex.HISFC.BizLogic.Fee
{
    /// <summary>
    /// 门诊费用数据逻辑
    /// </summary>
    public class Outpatient : ManagerBase
    {
        /// <summary>
        /// 更新费用明细的皮试结果、操作时间和操作人
        /// </summary>
        public int UpdateFeeItemListHypoTest(FeeItemList feeItem, DateTime operDate, string operName)
        {
            return this.Execute("UPDATE FEE_ITEM_LIST SET HYPO_TEST = @p0, OPER_DATE = @p1, OPER_NAME = @p2 WHERE RECIPE_NO = @p3 AND SEQUENCE_NO = @p4",
                feeItem.HypoTest, operDate, operName, feeItem.RecipeNO, feeItem.SequenceNO);
        }
    }
}

namespace Zalribex.HISFC.BizProcess.Integrate
{
    /// <summary>
    /// 费用综合业务
    /// </summary>
    public class Fee : ManagerBase
    {
        /// <summary>
        /// 查询费用明细，没有时返回null；validOnly 时已退费的（VALID_FLAG '0'）视为没有
        /// </summary>
        public FeeItemList QueryFeeItemList(string recipeNo, int sequenceNo, bool validOnly)
        {
            using MySqlDataReader reader = this.Command(
                "SELECT HYPO_TEST, ORDER_ID FROM FEE_ITEM_LIST WHERE RECIPE_NO = @p0 AND SEQUENCE_NO = @p1 AND (@p2 = 0 OR VALID_FLAG <> '0')",
                recipeNo, sequenceNo, validOnly).ExecuteReader();
            if (!reader.Read())
            {
                return null;
            }
            FeeItemList feeItem = new FeeItemList { RecipeNO = recipeNo, SequenceNO = sequenceNo };
            feeItem.HypoTest = reader.IsDBNull(0) ? 0 : reader.GetInt32(0);
            feeItem.Order.ID = reader.IsDBNull(1) ? null : reader.GetString(1);
            return feeItem;
        }
    }
}

namespace Zalribex.HISFC.BizProcess.Integrate.Registration
{
    /// <summary>
    /// 挂号综合业务
    /// </summary>
    public class Registration : ManagerBase
    {
        /// <summary>
        /// 按挂号流水号取有效挂号，没有时返回null
        /// </summary>
        public Register GetByClinic(string clinicCode)
        {
            object count = this.Command("SELECT COUNT(*) FROM FIN_OPR_REGISTER WHERE CLINIC_CODE = @p0 AND VALID_FLAG = '1'", clinicCode).ExecuteScalar();
            return Convert.ToInt32(count) > 0 ? new Register() : null;
        }
    }
}

namespace Zalribex.HISFC.BizProcess.Integrate.EMRService
{
    /// <summary>
    /// Stand-in for the EMR system's outpatient service: writes the order's skin-test result into EMR_ORDER.
    /// </summary>
    public class EMRServiceOutpatient : ManagerBase
    {
        /// <summary>
        /// 更新医嘱皮试结果，返回行数，出错返回-1
        /// </summary>
        public int UpdateHypoTestResult(long orderId, int patientType, long result)
        {
            return this.Execute("UPDATE EMR_ORDER SET HYPO_TEST_RESULT = @p0 WHERE ORDER_ID = @p1 AND PATIENT_TYPE = @p2", result, orderId, patientType);
        }
    }
}

namespace Zalribex.HISFC.Models.Fee.Outpatient
{
    /// <summary>
    /// 门诊费用明细
    /// </summary>
    public class FeeItemList
    {
        /// <summary>
        /// 处方号
        /// </summary>
        public string RecipeNO { get; set; }

        /// <summary>
        /// 处方内流水号
        /// </summary>
        public int SequenceNO { get; set; }

        /// <summary>
        /// 皮试结果
        /// </summary>
        public int HypoTest { get; set; }

        /// <summary>
        /// 医嘱
        /// </summary>
        public OrderInfo Order { get; } = new OrderInfo();

        /// <summary>
        /// 医嘱
        /// </summary>
        public class OrderInfo
        {
            /// <summary>
            /// 医嘱号
            /// </summary>
            public string ID { get; set; }
        }
    }
}

namespace Zalribex.HISFC.Models.Registration
{
    /// <summary>
    /// 挂号信息
    /// </summary>
    public class Register
    {
    }
}
