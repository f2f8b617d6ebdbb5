// Stand-in for the emergency system's core: the adapter base class that the core calls a site adapter through.
using System;

namespace Zalribex.Emss.Core.Bll.Adapter
{
    /// <summary>
    /// 定点医院适配器基类
    /// </summary>
    public abstract class AdapterBase
    {
        /// <summary>
        /// 更新分诊挂号关联
        /// </summary>
        public abstract int SyncTriageToRegister(string triageID, string clinicNO);

        /// <summary>
        /// 注射确认之后
        /// </summary>
        public abstract int AfterConfirmInjection(string orderId, string recipeNo, string seq, int injectNum);

        /// <summary>
        /// 更新皮试结果之后
        /// </summary>
        public abstract void AfterModifyHytoResult(string recipeNo, int sequenceNo, string clinicCode, int intHytoResult);

        /// <summary>
        /// 患者留观登记
        /// </summary>
        public abstract bool RegisterObserve(string clinicNo, string deptCode, string deptName, string oper);

        /// <summary>
        /// 患者留观并接诊
        /// </summary>
        public abstract bool ArrivePatient(string clinicNo, string deptCode, string deptName, string bedNo, string oper);

        /// <summary>
        /// 换床
        /// </summary>
        public abstract bool PatientToBed(string clinicNo, string oldBedNo, string newBedNo, string oper);

        /// <summary>
        /// 患者出院
        /// </summary>
        public abstract bool OutPatient(string clinicNo, string bedNo, string deptCode, string deptName, DateTime outTime, string oper);

        /// <summary>
        /// 留观召回
        /// </summary>
        public abstract bool CallBack(string clinicNo, string deptCode, string deptName, string bedNo, string oper);
    }
}
