namespace VALRELIO.Auth.Service.AuthRegServiceReference
{
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using System.Text;
    using VALRELIO.Auth.Entity;

    /// <summary>
    /// 权限项注册服务的客户端
    /// </summary>
    [System.Diagnostics.DebuggerStepThrough]
    [System.CodeDom.Compiler.GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public class RegServiceClient : ClientBase<IRegService>, IRegService
    {
        public RegServiceClient()
        {
        }

        public RegServiceClient(string endpointConfigurationName)
            : base(endpointConfigurationName)
        {
        }

        public RegServiceClient(string endpointConfigurationName, string remoteAddress)
            : base(endpointConfigurationName, remoteAddress)
        {
        }

        public RegServiceClient(string endpointConfigurationName, EndpointAddress remoteAddress)
            : base(endpointConfigurationName, remoteAddress)
        {
        }

        public RegServiceClient(Binding binding, EndpointAddress remoteAddress)
            : base(binding, remoteAddress)
        {
        }

        /// <summary>
        /// 注册权限项，注册前合并相同数据项的模块代码
        /// </summary>
        /// <param name="infos"></param>
        public void RegAuthItem(FunctionInfo[] infos)
        {
            RegAuthItemServiceProxy.SetAuthDataItemModuleCodes(infos);
            Channel.RegAuthItem(infos);
        }

        /// <summary>
        /// 获取权限项注册脚本
        /// </summary>
        /// <param name="infos"></param>
        /// <returns></returns>
        public StringBuilder GetRegAutItemScript(FunctionInfo[] infos)
        {
            return Channel.GetRegAutItemScript(infos);
        }
    }
}
