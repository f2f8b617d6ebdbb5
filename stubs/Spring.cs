// Stand-in for Spring.NET's declarative transactions (not served by NuGet): the [Transaction] attribute and the
// advice that runs a method in one transaction of the business DAO, here as a Castle DynamicProxy interceptor.
using System;
using System.Reflection;
using Castle.DynamicProxy;
using Zalribex.Dawn.Core.Server.Business;

namespace Spring.Transaction
{
    /// <summary>
    /// 事务传播方式
    /// </summary>
    public enum TransactionPropagation
    {
        Required
    }
}

namespace Spring.Transaction.Interceptor
{
    /// <summary>
    /// 声明事务的特性
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class TransactionAttribute : Attribute
    {
        /// <summary>
        /// 声明事务
        /// </summary>
        public TransactionAttribute(TransactionPropagation propagation)
        {
        }

        /// <summary>
        /// 只读时不开启事务
        /// </summary>
        public bool ReadOnly { get; set; }

        /// <summary>
        /// 引起回滚的异常类型
        /// </summary>
        public Type[] RollbackFor { get; set; }
    }

    /// <summary>
    /// 事务拦截器：方法自身的特性 ReadOnly = false 时，在业务DAO的一个事务中执行，返回时提交，抛出时回滚
    /// </summary>
    public class TransactionInterceptor : IInterceptor
    {
        private readonly BusinessDao dao;

        /// <summary>
        /// 以业务DAO创建拦截器
        /// </summary>
        public TransactionInterceptor(BusinessDao dao)
        {
            this.dao = dao;
        }

        /// <summary>
        /// 拦截调用
        /// </summary>
        public void Intercept(IInvocation invocation)
        {
            TransactionAttribute attribute = invocation.MethodInvocationTarget.GetCustomAttribute<TransactionAttribute>(false);
            if (attribute == null || attribute.ReadOnly)
            {
                invocation.Proceed();
                return;
            }

            this.dao.BeginTransaction();
            try
            {
                invocation.Proceed();
            }
            catch
            {
                this.dao.RollBack();
                throw;
            }
            this.dao.Commit();
        }
    }
}
