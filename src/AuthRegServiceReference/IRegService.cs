namespace VALRELIO.Auth.Service.AuthRegServiceReference {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="AuthRegServiceReference.IRegService")]
    public interface IRegService {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IRegService/RegAuthItem", ReplyAction="http://tempuri.org/IRegService/RegAuthItemResponse")]
        void RegAuthItem(VALRELIO.Auth.Entity.FunctionInfo[] infos);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IRegService/GetRegAutItemScript", ReplyAction="http://tempuri.org/IRegService/GetRegAutItemScriptResponse")]
        System.Text.StringBuilder GetRegAutItemScript(VALRELIO.Auth.Entity.FunctionInfo[] infos);
    }
}
