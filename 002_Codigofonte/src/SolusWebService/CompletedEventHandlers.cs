namespace Draberix.Solus.Service.SolusWebService {
    using System.Web.Services;
    using System.Xml.Serialization;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.0.30319.17929")]
    public delegate void ProcessarDadosEmpresaCompletedEventHandler(object sender, ProcessarDadosEmpresaCompletedEventArgs e);

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.0.30319.17929")]
    public delegate void ProcessarDadosUsuariosCompletedEventHandler(object sender, ProcessarDadosUsuariosCompletedEventArgs e);

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.0.30319.17929")]
    public delegate void ProcessarDadosFechamentoCaixaCompletedEventHandler(object sender, ProcessarDadosFechamentoCaixaCompletedEventArgs e);

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.0.30319.17929")]
    public delegate void ProcessarDadosRelacionaisCompletedEventHandler(object sender, ProcessarDadosRelacionaisCompletedEventArgs e);
}
