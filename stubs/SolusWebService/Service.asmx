<%@ WebService Language="C#" Class="SolusWebService.Service" %>
// Stand-in for the Solus web service (the real one is not available): it keeps every DataSet it receives as XML
// in the folder $SOLUSWEBSERVICE_PASTA (default /tmp/soluswebservice) and answers from what it received.
using System;
using System.Data;
using System.IO;
using System.Web.Services;

namespace SolusWebService
{
    [WebService(Namespace = "http://draberix.com.br/SolusWebService/")]
    public class Service : WebService
    {
        [WebMethod]
        public bool ProcessarDadosEmpresa(string cnpjEmpresa, DataSet dados)
        {
            return Gravar("ProcessarDadosEmpresa", cnpjEmpresa, dados);
        }

        [WebMethod]
        public bool ProcessarDadosUsuarios(string cnpjEmpresa, DataSet dados)
        {
            return Gravar("ProcessarDadosUsuarios", cnpjEmpresa, dados);
        }

        [WebMethod]
        public bool ProcessarDadosFechamentoCaixa(string cnpjEmpresa, DataSet dados, bool todosFechamentosProcessados)
        {
            return Gravar("ProcessarDadosFechamentoCaixa", cnpjEmpresa, dados);
        }

        static bool Gravar(string metodo, string cnpj, DataSet dados)
        {
            string pasta = Environment.GetEnvironmentVariable("SOLUSWEBSERVICE_PASTA") ?? "/tmp/soluswebservice";
            Directory.CreateDirectory(pasta);
            if (dados == null) return false;
            dados.WriteXml(Path.Combine(pasta, metodo + "_" + cnpj + "_" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".xml"), XmlWriteMode.WriteSchema);
            if (string.IsNullOrEmpty(cnpj)) return false;
            foreach (DataTable tabela in dados.Tables)
                if (tabela.Rows.Count > 0) return true;
            return false;
        }
    }
}
