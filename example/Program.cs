// The host's part: what the emergency system's core does to run the site adapter, as a console program.
// Usage: example METHOD ARG...   (METHOD is one of AdapterBase's jobs; prints what it returns, "OK" for void)
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Castle.DynamicProxy;
using Spring.Transaction.Interceptor;
using Zalribex.Dawn.Core.Context;
using Zalribex.Dawn.Core.Server.Business;
using Zalribex.Emss.Core.Bll.Adapter;
using Zalribex.Emss.Local.Bll.Adapter;

namespace Zalribex.Emss.Example
{
    /// <summary>
    /// 宿主
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Creates the adapter as the core does: the DAO registered, the session's employee set, and the adapter
        /// made a class proxy with the transaction advice.
        /// </summary>
        public static AdapterBase CreateAdapter()
        {
            BusinessDao dao = new BusinessDao();
            ObjectContainer.Register<IBusinessDao>(dao);
            SysParams.CurrentSession.User.EmployeeName = Environment.UserName;
            return (AdapterBase)new ProxyGenerator().CreateClassProxy(typeof(DALSAVOAdapter), new TransactionInterceptor(dao));
        }

        /// <summary>
        /// Calls the job named by the first argument with the others converted to its parameter types.
        /// </summary>
        public static int Main(string[] args)
        {
            MethodInfo method = typeof(AdapterBase).GetMethod(args[0]);
            object[] values = method.GetParameters()
                .Select((p, i) => Convert.ChangeType(args[i + 1], p.ParameterType, CultureInfo.InvariantCulture)).ToArray();
            try
            {
                object result = method.Invoke(CreateAdapter(), values);
                Console.WriteLine(method.ReturnType == typeof(void) ? "OK" : result);
                return 0;
            }
            catch (TargetInvocationException e)
            {
                Console.WriteLine(e.InnerException.Message);
                return 1;
            }
        }
    }
}
