using System;
using Spring.Transaction.Interceptor;
using Spring.Transaction;
using System.Data;
using System.Collections.Generic;
using Zalribex.Dawn.Core.Server.Business;
using Zalribex.Dawn.Core.Context;
using Zalribex.Dawn.Core.Util;
using Zalribex.Dawn.Core.Exceptions;
using Zalribex.Dawn.Core.Common;
using Zalribex.HISFC.Injection.BizLogic;
using Zalribex.HISFC.Models.Base;
using Zalribex.FrameWork.Models;
using Zalribex.HISFC.BizLogic.Fee;
using Zalribex.HISFC.BizProcess.Integrate;
using Zalribex.HISFC.Models.Fee.Outpatient;
using Zalribex.HISFC.Models.Fee;
using Zalribex.HISFC.Models.Registration;
using Zalribex.Emss.Core.Bll.Adapter;
using Zalribex.HISFC.BizProcess.Integrate.Registration;
using Zalribex.HISFC.BizProcess.Integrate.EMRService;
using Zalribex.FrameWork.Management;

namespace Zalribex.Emss.Local.Bll.Adapter
{
    /// <summary>
    /// [功能描述: 定点医院适配器类]<br></br>
    /// </summary>
    [Transaction(TransactionPropagation.Required, ReadOnly = true, RollbackFor = new Type[] { typeof(Exception) })]
    public class DALSAVOAdapter : AdapterBase
    {
        private IBusinessDao _businessDao = null;

        /// <summary>
        /// 业务DAO
        /// </summary>
        public IBusinessDao BusinessDao
        {
            get
            {
                // The DAO is fetched from the container on first use and kept for later calls.
                if (_businessDao == null)
                {
                    _businessDao = ObjectContainer.GetObject<IBusinessDao>();
                }
                return _businessDao;
            }
        }

        #region 更新分诊挂号关联

        /// <summary>
        /// 更新分诊挂号关联
        /// </summary>
        /// <param name="triageID"></param>
        /// <param name="clinicNO"></param>
        /// <returns></returns>
        [Transaction(TransactionPropagation.Required, ReadOnly = false, RollbackFor = new Type[] { typeof(Exception) })]
        public override int SyncTriageToRegister(string triageID, string clinicNO)
        {
            // Only the valid registration row with trans type '1' is linked; the caller receives
            // the number of rows changed, 0 if none matched.
            string sql = @"
UPDATE FIN_OPR_REGISTER R
   SET R.EMERGENCY_NO = :TRIAGE_ID
 WHERE R.CLINIC_CODE = :CLINIC_NO
   AND R.TRANS_TYPE = '1'
   AND R.VALID_FLAG = '1'
";
            Dictionary<string, object> param = SqlParamUtils.Create();
            param.Add("TRIAGE_ID", triageID);
            param.Add("CLINIC_NO", clinicNO);

            return this.BusinessDao.SqlExecuteNonQueryWithParam(sql, param);
        }

        #endregion

        #region 查血打印

        /// <summary>
        /// 查血打印接口
        /// </summary>
        /// <param name="orderId"></param>
        /// <param name="recipeNo"></param>
        /// <param name="seq"></param>
        /// <param name="injectNum"></param>
        /// <returns></returns>
        [Transaction(TransactionPropagation.Required, ReadOnly = false, RollbackFor = new Type[] { typeof(Exception) })]
        public override int AfterConfirmInjection(string orderId, string recipeNo, string seq, int injectNum)
        {
            Zalribex.HISFC.Injection.BizLogic.Fee injectManager = new Zalribex.HISFC.Injection.BizLogic.Fee();

            //开启事物
            PublicTrans.BeginTransaction();
            //设置事务
            injectManager.SetTrans(PublicTrans.Trans);

            // A return of -1 signals failure; the error text of the manager is passed on in the
            // exception.
            if (injectManager.UpdateConfirmInject(orderId, recipeNo, seq, injectNum) == -1)
            {
                //回滚事务
                PublicTrans.RollBack();

                throw new Exception(injectManager.Err);
            }
            //提交事物
            PublicTrans.Commit();

            return 0;
        }

        #endregion

        #region 更新皮试结果

        /// <summary>
        /// 更新皮试阴阳性
        /// </summary>
        /// <param name="recipeNo">取药号</param>
        /// <param name="sequenceNo">医嘱流水号</param>
        /// <param name="clinicCode">挂号号</param>
        /// <param name="intHytoResult">皮试结果</param>
        public override void AfterModifyHytoResult(string recipeNo, int sequenceNo, string clinicCode, int intHytoResult)
        {
            //开启事务
            PublicTrans.BeginTransaction();

            //费用综合业务类
            Zalribex.HISFC.BizProcess.Integrate.Fee feeIntegrate = new Zalribex.HISFC.BizProcess.Integrate.Fee();
            //挂号综合业务类
            Zalribex.HISFC.BizProcess.Integrate.Registration.Registration regIntegrate =
                new Zalribex.HISFC.BizProcess.Integrate.Registration.Registration();
            //门诊费用数据逻辑
            Zalribex.HISFC.BizLogic.Fee.Outpatient outpatientManager = new Zalribex.HISFC.BizLogic.Fee.Outpatient();
            //查询费用明细表，获得要更新的数据
            FeeItemList feeItem = feeIntegrate.QueryFeeItemList(recipeNo, sequenceNo, true);

            // A null fee item is reported as possibly refunded; the transaction is rolled back
            // before throwing so nothing stays open.
            if (null == feeItem)
            {
                PublicTrans.RollBack();
                throw new Exception("查询费用明细出错，可能已经退费！");
            }

            //查询挂号信息
            Register regObj = regIntegrate.GetByClinic(clinicCode);

            if (null == regObj)
            {
                PublicTrans.RollBack();
                throw new Exception("找不到患者信息！");
            }

            // The time comes from the database server, not the local clock, so all workstations
            // stamp the same time.
            DateTime dtnow = DateTime.Parse(outpatientManager.GetSysDateTime());
            string strOper = SysParams.CurrentSession.User.EmployeeName;

            //更新费用明细表
            feeItem.HypoTest = intHytoResult;
            int intReturn = outpatientManager.UpdateFeeItemListHypoTest(feeItem, dtnow, strOper);

            if (intReturn < 0)
            {
                PublicTrans.RollBack();
                throw new Exception("更新门诊费用明细出错！");
            }

            #region EMRService

            // Only results above 2 are sent to the order record; lower values change the fee item
            // alone.
            if (intHytoResult > 2)
            {
                EMRServiceOutpatient emrService = new EMRServiceOutpatient();

                if (null == emrService)
                {
                    PublicTrans.RollBack();
                    throw new Exception("创建EMR接口服务失败！");
                }

                // An empty order ID becomes "0" so that Convert.ToInt64 below does not throw.
                if (string.IsNullOrEmpty(feeItem.Order.ID))
                    feeItem.Order.ID = "0";
                int result = 0;
                // Results 5 map to 1 and results 6 or 3 map to 2 for the order record; 4 leaves 0.
                if (intHytoResult == 5)
                {
                    result = 1;
                }
                if (intHytoResult == 6 || intHytoResult == 3)
                {
                    result = 2;
                }

                int intEMRReturn = emrService.UpdateHypoTestResult(Convert.ToInt64(feeItem.Order.ID), 2, result);
                if (intEMRReturn < 0)
                {
                    PublicTrans.RollBack();
                    throw new Exception("更新医嘱皮试结果失败！");
                }
            }
            #endregion

            //提交
            PublicTrans.Commit();
        }

        #endregion

        #region 留观业务

        #region 患者出院

        /// <summary>
        /// [功能描述：更新留观患者状态为出院状态，并转一条床位到变动表中，更新床位信息位未使用状态]<br></br>
        /// </summary>
        /// <param name="clinicNo">挂号流水号</param>
        /// <param name="bedNo">床号</param>
        /// <param name="deptCode">转出科室编码</param>
        /// <param name="deptName">转出科室名称</param>
        /// <param name="outTime">转出时间</param>
        /// <param name="oper">操作人工号</param>
        /// <returns></returns>
        [Transaction(TransactionPropagation.Required, ReadOnly = false, RollbackFor = new Type[] { typeof(Exception) })]
        public override bool OutPatient(string clinicNo, string bedNo, string deptCode, string deptName, DateTime outTime, string oper)
        {
            // Discharge moves the state from "P" to "B" and stamps the out time; the old-state
            // filter makes a repeated or stale request update zero rows and fail here.
            int result = UpdateRegisterState(clinicNo, "P", "B", outTime);
            if (result <= 0)
            {
                throw new Exception("更新患者留观状态失败，患者状态可能已更新，请刷新后重试！");
            }

            // Release the bed: it matches only while this clinic number holds it as occupied
            // ("O"), then resets the owner to "N" and the state to "U".
            result = UpdateBedStatus(clinicNo, "N", bedNo, "O", "U");
            if (result <= 0)
            {
                throw new Exception("更新更新床位状态失败，床位信息可能已更新，请刷新后重试！");
            }

            // Each ward action writes its own shift type: EO discharge, EB admission, RB bed
            // change, EK reception, EC recall.
            const string shiftType = "EO";

            const string shiftCause = "出院登记";

            result = SetShiftData(clinicNo, shiftType, deptCode, deptName, deptCode, deptName, shiftCause, oper);
            if (result <= 0)
            {
                throw new Exception("插入变动信息失败！");
            }

            return true;
        }

        #endregion

        #region 患者留观登记

        /// <summary>
        /// [功能描述：更新患者留观状态，并转一条床位到变动表中，更新床位信息]<br></br>
        /// </summary>
        /// <param name="clinicNo">挂号流水号</param>
        /// <param name="deptCode">转出科室编码</param>
        /// <param name="deptName">转出科室名称</param>
        /// <param name="oper">操作人工号</param>
        /// <returns></returns>
        [Transaction(TransactionPropagation.Required, ReadOnly = false, RollbackFor = new Type[] { typeof(Exception) })]
        public override bool RegisterObserve(string clinicNo, string deptCode, string deptName, string oper)
        {
            // Admission to observation moves "N" to "R"; no bed is touched until the patient is
            // received.
            int result = UpdateRegisterState(clinicNo, "N", "R", DateTime.MinValue);
            if (result <= 0)
            {
                throw new Exception("更新患者留观登记状态失败，患者状态可能已更新，请刷新后重试！");
            }

            const string shiftType = "EB";

            const string shiftCause = "留观登记";

            result = SetShiftData(clinicNo, shiftType, deptCode, deptName, deptCode, deptName, shiftCause, oper);
            if (result <= 0)
            {
                throw new Exception("插入变动信息失败！");
            }

            return true;
        }

        #endregion

        #region 换床

        /// <summary>
        /// [功能描述：转床，更新新床位的状态为已使用，更新原床位的状态为未使用，并添加转床记录到变动表]<br></br>
        /// </summary>
        /// <param name="clinicNo">挂号表的挂号流水号</param>
        /// <param name="oldBedNo">原床号</param>
        /// <param name="newBedNo">新床号</param>
        /// <param name="oper">操作人工号</param>
        /// <returns></returns>
        [Transaction(TransactionPropagation.Required, ReadOnly = false, RollbackFor = new Type[] { typeof(Exception) })]
        public override bool PatientToBed(string clinicNo, string oldBedNo, string newBedNo, string oper)
        {
            int result = UpdateBedStatus(clinicNo, "N", oldBedNo, "O", "U");
            if (result <= 0)
            {
                throw new Exception("更新更新床位状态失败，床位信息可能已更新，请刷新后重试！");
            }

            // The bed is claimed only if it is still free ("U") with clinic "N"; the earlier
            // release of the old bed rolls back with this if another patient took the new bed
            // first.
            result = UpdateBedStatus("N", clinicNo, newBedNo, "U", "O");
            if (result <= 0)
            {
                throw new Exception("换床失败，床位信息可能已更新，请刷新后重试！");
            }
            const string shiftType = "RB";

            const string shiftCause = "转床";

            // For a bed change both the code and name columns hold the bed numbers, old and new.
            result = SetShiftData(clinicNo, shiftType, oldBedNo, oldBedNo, newBedNo, newBedNo, shiftCause, oper);
            if (result <= 0)
            {
                throw new Exception("插入变动信息失败！");
            }

            return true;
        }

        #endregion

        #region 患者留观并接诊

        /// <summary>
        /// [功能描述：更新患者留观状态为在院接诊，保存床位信息，并插入变动数据，插入一条接诊信息]<br></br>
        /// </summary>
        /// <param name="clinicNo">挂号流水号</param>
        /// <param name="deptCode">转出科室编码</param>
        /// <param name="deptName">转出科室名称</param>
        /// <param name="bedNo">床号</param>
        /// <param name="oper">操作人工号</param>
        /// <returns></returns>
        [Transaction(TransactionPropagation.Required, ReadOnly = false, RollbackFor = new Type[] { typeof(Exception) })]
        public override bool ArrivePatient(string clinicNo, string deptCode, string deptName, string bedNo, string oper)
        {
            // Only a patient in state "R" can be received; this moves them to "I".
            int result = UpdateRegisterState(clinicNo, "R", "I", DateTime.MinValue);
            if (result <= 0)
            {
                throw new Exception("更新患者留观状态失败，患者状态可能已更新，请刷新后重试！");
            }

            // Claim the bed: the update hits a row only if the bed is free ("U") and owned by "N",
            // so two nurses assigning the same bed cannot both succeed.
            result = UpdateBedStatus("N", clinicNo, bedNo, "U", "O");
            if (result <= 0)
            {
                throw new Exception("更新更新床位状态失败，床位信息可能已更新，请刷新后重试！");
            }

            string shiftType = "EK";

            const string shiftCause = "接诊";

            // The new-name column gets the bed number without its first four characters; a bed
            // number shorter than four characters throws here and rolls back the state and bed
            // changes.
            result = SetShiftData(clinicNo, shiftType, deptCode, deptName, bedNo, bedNo.Substring(4), shiftCause, oper);
            if (result <= 0)
            {
                throw new Exception("插入变动信息失败！");
            }

            result = ReceivePatient(clinicNo, deptCode, deptName, oper);
            if (result <= 0)
            {
                throw new Exception("患者接诊失败！");
            }

            return true;
        }

        #endregion

        [Transaction(TransactionPropagation.Required, ReadOnly = false, RollbackFor = new Type[] { typeof(Exception) })]
        public override bool CallBack(string clinicNo, string deptCode, string deptName, string bedNo, string oper)
        {
            // Looks up the card number of this visit so all visits of the same card can be checked
            // for an open stay.
            string sql = "select a.card_no   from  fin_opr_register a where a.clinic_code = '" + (clinicNo ?? "").Replace("'", "''") + "' and rownum = 1";
            DataSet dtGetMedicalRecordID = this.BusinessDao.SqlQuery(sql);//获取病历号

            //增加判断，如果一个病历号有多条在院记录，则说明该记录处于在院状态
            //不能使该病患召回。
            //可能出现场景。召回病人，病人转到住院，结果病人一直处于留观科室
            //当前科室的留观池中。完成科室的入科转科出科过程后，病上肯定还是
            //处于留观科室，此时在召回病人，不会去更新留观科室的在院状态。
            //导致病人同一时间有两次入科处理留观池中
            string cardNo = "";
            if (dtGetMedicalRecordID != null )
            {
                // If the lookup returns no rows this indexing throws, and the recall is rejected
                // before any state changes.
                cardNo = dtGetMedicalRecordID.Tables[0].Rows[0][0].ToString();

                // Any visit of the same card still in state "I" blocks the recall, so the patient
                // cannot be in the observation pool twice.
                string sqlCheckInState = "select COUNT(1) NUM  from  fin_opr_register a where a.in_state = 'I' AND A.CARD_NO = '" + cardNo.Replace("'", "''") + "' ";

                DataSet dtGetRegCount = this.BusinessDao.SqlQuery(sqlCheckInState);        //获取在院记录条数
                int regCount = 0;
                if (dtGetRegCount != null)
                {

                    regCount = Convert.ToInt32(dtGetRegCount.Tables[0].Rows[0][0]);

                    if (regCount > 0)
                    {
                        throw new Exception("改患者正在留观中，不能再次留观");
                    }
                }
            }
            

            // Recall only works from the discharged state "B" and returns the patient to "I" with
            // the out date reset to the minimum value.
            int result = UpdateRegisterState(clinicNo, "B", "I", DateTime.MinValue);
            if (result <= 0)
            {
                throw new Exception("更新患者留观状态失败，患者状态可能已更新，请刷新后重试！");
            }

            result = UpdateBedStatus("N", clinicNo, bedNo, "U", "O");
            if (result <= 0)
            {
                throw new Exception("更新更新床位状态失败，床位信息可能已更新，请刷新后重试！");
            }

            const string shiftType = "EC";

            const string shiftCause = "留观召回";

            // Same bed-name rule as on receiving: the first four characters of the bed number are
            // dropped.
            result = SetShiftData(clinicNo, shiftType, deptCode, deptName, bedNo, bedNo.Substring(4), shiftCause, oper);
            if (result <= 0)
            {
                throw new Exception("插入变动信息失败！");
            }

            result = ReceivePatient(clinicNo, deptCode, deptName, oper);


            if (result <= 0)
            {
                throw new Exception("患者接诊失败！");
            }

            return true;
        }

        #endregion

        #region 方法

        /// <summary>
        /// [功能描述：更新挂号表状态]<br></br>
        /// </summary>
        /// <param name="clinicNo">需要更新的挂号流水号</param>
        /// <param name="oldStatus">需要变更的原状态</param>
        /// <param name="newStatus">变更后的状态</param>
        /// <param name="outDate">患者离院时间，如果是等于最小值，会原大院内</param>
        /// <returns></returns>
        private int UpdateRegisterState(string clinicNo, string oldStatus, string newStatus, DateTime outDate)
        {
            // The OLD_STATE condition makes this a guarded transition: it changes one row only
            // when the patient is still in the expected state, else it returns 0.
            const string sql = @"
UPDATE FIN_OPR_REGISTER R
   SET R.IN_STATE = :IN_STATE,
       R.OUT_DATE = TO_DATE(:OUT_DATE,'YYYY-MM-DD HH24:MI:SS')
 WHERE R.CLINIC_CODE = :CLINIC_NO
   AND R.TRANS_TYPE = '1'
   AND R.VALID_FLAG = '1'
   AND R.IN_STATE = :OLD_STATE
";
            Dictionary<string, object> param = SqlParamUtils.Create();
            param.Add("IN_STATE", newStatus);
            param.Add("CLINIC_NO", clinicNo);
            // DateTime.MinValue is written as "0001-01-01 00:00:00", which marks the patient as
            // not having left.
            param.Add("OUT_DATE", outDate.ToString("yyyy-MM-dd HH:mm:ss"));
            param.Add("OLD_STATE", oldStatus);
            return this.BusinessDao.SqlExecuteNonQueryWithParam(sql, param);
        }

        /// <summary>
        /// [功能描述：更新床位状态]<br></br>
        /// </summary>
        /// <param name="oldClinicNo">需要更新床位的挂号流水号</param>
        /// <param name="newClinicNo">更改后床位对应的挂号流水号</param>
        /// <param name="bedNo">需要更改的床位号</param>
        /// <param name="oldStatus">原床位状态</param>
        /// <param name="newStatus">床位更改后的床位状态</param>
        /// <returns></returns>
        private int UpdateBedStatus(string oldClinicNo, string newClinicNo, string bedNo, string oldStatus, string newStatus)
        {
            // All three WHERE conditions must match the current row, so a stale owner or state
            // yields 0 rows and the caller throws.
            const string sql = @"  
UPDATE  COM_BEDINFO 
      SET CLINIC_NO = :CLINIC_NO,        --更新后的患者流水号
          BED_STATE = :BED_STATE        --更新后的床位状态
    WHERE BED_NO = :BED_NO     --更新前的床号
      AND CLINIC_NO = :OLD_CLINIC_NO     --更新前的患者流水号
      AND BED_STATE = :OLD_BED_STATE     --更新前的床位状态";

            Dictionary<string, object> param = SqlParamUtils.Create();
            param.Add("OLD_CLINIC_NO", oldClinicNo);
            param.Add("CLINIC_NO", newClinicNo);
            param.Add("BED_NO", bedNo);
            param.Add("OLD_BED_STATE", oldStatus);
            param.Add("BED_STATE", newStatus);
            return this.BusinessDao.SqlExecuteNonQueryWithParam(sql, param);
        }

        /// <summary>
        /// [功能描述：插入数据变动表]<br></br>
        /// </summary>
        /// <param name="clinicNo">挂号流水号</param>
        /// <param name="shiftType">变动类型,EB ：留观登记表  EK：接诊 EO：出院登记 EC：留观招回 RB：转床 RL：留观登记表</param>
        /// <param name="oldCode">需要变更的编码</param>
        /// <param name="oldName">需要变更的名称</param>
        /// <param name="newCode">变更后的编码</param>
        /// <param name="newName">变更后的名称</param>
        /// <param name="shiftCause">变更原因</param>
        /// <param name="oper">操作人工号</param>
        /// <returns></returns>
        private int SetShiftData(string clinicNo, string shiftType, string oldCode, string oldName, string newCode, string newName,
            string shiftCause, string oper)
        {
            // HAPPEN_NO is the next number per clinic, starting at 1 for the first shift record of
            // that visit.
            const string sql = @"
INSERT  INTO COM_SHIFTDATA  
          (
          CLINIC_NO,          --0 患者ID
          HAPPEN_NO,          --发生序号
          SHIFT_TYPE,         --1 变更类型
          OLD_DATA_CODE,          --2 变更前编码
          OLD_DATA_NAME,          --3 变更前名称
          NEW_DATA_CODE,          --4 更新后编码
          NEW_DATA_NAME,          --5 更新后名称
          SHIFT_CAUSE,            --6 变更原因
          OPER_CODE,          --7 操作员编码
          OPER_DATE,          --操作日期
          OPER_DEPTCODE,        --8 操作员所在科室
          MARK )                  --9,10 备注
        VALUES  
          ( 
          :CLINIC_NO,                  --患者ID
          (SELECT NVL(MAX(HAPPEN_NO),0)+1 FROM COM_SHIFTDATA WHERE  CLINIC_NO=:CLINIC_NO),
          :SHIFT_TYPE,      --变更类型
          :DATA_CODE,      --变更前编码
          :DATA_NAME,      --变更前名称
          :DATA_CODE_NEW,      --更新后编码
          :DATA_NAME_NEW,      --更新后名称
          :SHIFT_CAUSE,      --变更原因
          :OPER_CODE,      --操作员编码
          SYSDATE,    --操作日期
          '',      --操作员所在科室
          '|'  --备注
          ) ";
            Dictionary<string, object> param = SqlParamUtils.Create();
            param.Add("CLINIC_NO", clinicNo);
            param.Add("SHIFT_TYPE", shiftType);
            param.Add("DATA_CODE", oldCode);
            param.Add("DATA_NAME", oldName);
            param.Add("DATA_CODE_NEW", newCode);
            param.Add("DATA_NAME_NEW", newName);
            param.Add("SHIFT_CAUSE", shiftCause);
            param.Add("OPER_CODE", oper);
            return this.BusinessDao.SqlExecuteNonQueryWithParam(sql, param);
        }

        /// <summary>
        /// [功能描述：患者接诊]<br></br>
        /// </summary>
        /// <param name="clinicCode">需要接诊的病患的挂号流水号</param>
        /// <param name="nurseCellCode">接诊科室</param>
        /// <param name="nurseCellName">接诊科室名称</param>
        /// <param name="operCode">操作人工号</param>
        /// <returns></returns>
        private int ReceivePatient(string clinicCode, string nurseCellCode, string nurseCellName, string operCode)
        {
            // The happen number counts receptions per clinic number, starting at 1; the clinic
            // number is stored in the inpatient number column.
            const string sql = @"
insert into fin_ipr_receiveinfo --接诊信息表
  (inpatient_no, --住院流水号
   happen_no, --发生序号
   nurse_cell_code, --护理单元代码
   nurse_cell_name, --护理单元名称
   oper_code, --操作员
   oper_date) --操作日期
values
  (:clinic_code, --住院流水号
   (select nvl(max(happen_no), 0) + 1
      from fin_ipr_receiveinfo
     where inpatient_no = :clinic_code), --发生序号
   :nurse_cell_code, --护理单元代码
   :nurse_cell_name, --护理单元名称
   :oper_code, --操作员
   sysdate)";
            Dictionary<string, object> param = SqlParamUtils.Create();
            param.Add("clinic_code", clinicCode);
            param.Add("nurse_cell_code", nurseCellCode);
            param.Add("nurse_cell_name", nurseCellName);
            param.Add("oper_code", operCode);
            return this.BusinessDao.SqlExecuteNonQueryWithParam(sql, param);
        }
        #endregion

    }
}
