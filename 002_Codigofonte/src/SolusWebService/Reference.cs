namespace Draberix.Solus.Service.SolusWebService {
    using System;
    using System.ComponentModel;
    using System.Data;
    using System.Web.Services;
    using System.Web.Services.Protocols;


    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.0.30319.17929")]
    [WebServiceBindingAttribute(Name="ServiceSoap", Namespace=Service.Ns)]
    public partial class Service : SoapHttpClientProtocol {
        internal const string Ns = "http://draberix.com.br/SolusWebService/";

        [SoapDocumentMethodAttribute(Ns + "ProcessarDadosEmpresa", RequestNamespace=Ns, ResponseNamespace=Ns)]
        public bool ProcessarDadosEmpresa(string cnpjEmpresa, DataSet dados) {
            return (bool)Invoke("ProcessarDadosEmpresa", new object[] { cnpjEmpresa, dados })[0];
        }

        [SoapDocumentMethodAttribute(Ns + "ProcessarDadosUsuarios", RequestNamespace=Ns, ResponseNamespace=Ns)]
        public bool ProcessarDadosUsuarios(string cnpjEmpresa, DataSet dados) {
            return (bool)Invoke("ProcessarDadosUsuarios", new object[] { cnpjEmpresa, dados })[0];
        }

        [SoapDocumentMethodAttribute(Ns + "ProcessarDadosFechamentoCaixa", RequestNamespace=Ns, ResponseNamespace=Ns)]
        public bool ProcessarDadosFechamentoCaixa(string cnpjEmpresa, DataSet dados, bool todosFechamentosProcessados) {
            return (bool)Invoke("ProcessarDadosFechamentoCaixa", new object[] { cnpjEmpresa, dados, todosFechamentosProcessados })[0];
        }
    }

    public partial class ProcessarDadosEmpresaCompletedEventArgs : AsyncCompletedEventArgs {
        object[] results;
        internal ProcessarDadosEmpresaCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) { this.results = results; }
        public bool Result { get { RaiseExceptionIfNecessary(); return (bool)results[0]; } }
    }

    public partial class ProcessarDadosUsuariosCompletedEventArgs : AsyncCompletedEventArgs {
        object[] results;
        internal ProcessarDadosUsuariosCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) { this.results = results; }
        public bool Result { get { RaiseExceptionIfNecessary(); return (bool)results[0]; } }
    }

    public partial class ProcessarDadosFechamentoCaixaCompletedEventArgs : AsyncCompletedEventArgs {
        object[] results;
        internal ProcessarDadosFechamentoCaixaCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) { this.results = results; }
        public bool Result { get { RaiseExceptionIfNecessary(); return (bool)results[0]; } }
    }

    public partial class ProcessarDadosRelacionaisCompletedEventArgs : AsyncCompletedEventArgs {
        object[] results;
        internal ProcessarDadosRelacionaisCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) { this.results = results; }
        public bool Result { get { RaiseExceptionIfNecessary(); return (bool)results[0]; } }
    }
}
