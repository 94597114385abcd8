/*
 * Reads company records from the EMPRESA table, either by CNPJ or by numeric code, through the
 * inherited Db helper. Both lookups return the query's DataSet with its first table renamed.
 * GetStructEmpresa builds on the lookup by code and copies each column into an mlEmpresa field by
 * name. Errors there are logged, not thrown.
 */
using System;
using System.Data;
using System.Data.Common;
using Draberix.Class;
using Draberix.Solus.Service.Interfaces;
using Draberix.Solus.Service.Abstratas;
using Draberix.Solus.Service.Models;
using System.Diagnostics;

namespace Draberix.Solus.Service.Models {
    internal class dlEmpresa : ServiceBase {
        public dlEmpresa(IServiceAttributes att) : base(att) {
        }

        public DataSet GetEmpresaByCNPJ(string cnpj) {
            DataSet data = Db.AsDataset("SELECT * FROM EMPRESA WHERE CNPJ = " + Dbu.QuotedStr(cnpj));
            // Callers get the result table under the name cad_empresa instead of the default name
            // given by AsDataset.
            data.Tables[0].TableName = "cad_empresa";
            return data;
        }

        public DataSet GetEmpresaById(int codLoja) {
            // The int is appended as its decimal digits, so codLoja 7 produces "... WHERE
            // CODEMPRESA = 7".
            DataSet data = Db.AsDataset("SELECT * FROM EMPRESA WHERE CODEMPRESA = " + codLoja);
            data.Tables[0].TableName = "cad_empresa";
            return data;
        }

        /// <summary>
        /// Always returns an mlEmpresa; when no row matches or the query fails, its fields keep
        /// whatever values a new mlEmpresa has.
        /// </summary>
        public mlEmpresa GetStructEmpresa(int codLoja) {
            mlEmpresa empresa = new mlEmpresa();
            try {
                DataSet data = GetEmpresaById(codLoja);
                // With zero tables or zero rows nothing is copied, so an unknown code yields the
                // fresh object, not an exception.
                if (data.Tables.Count > 0 && data.Tables[0].Rows.Count > 0) {
                    // Each field is read by column name from the same DataSet through
                    // ConvertValue.ToString, in the same order as the assignments below.
                    empresa.BAIRRO = ConvertValue.ToString("BAIRRO", data);
                    empresa.CEP = ConvertValue.ToString("CEP", data);
                    empresa.CIDADE = ConvertValue.ToString("CIDADE", data);
                    empresa.CNPJ = ConvertValue.ToString("CNPJ", data);
                    empresa.CODLOJA = ConvertValue.ToString("CODLOJA", data);
                    empresa.COMPLEMENTO = ConvertValue.ToString("COMPLEMENTO", data);
                    empresa.EMAIL = ConvertValue.ToString("EMAIL", data);
                    empresa.ENDERECO = ConvertValue.ToString("ENDERECO", data);
                    empresa.ESTADO = ConvertValue.ToString("ESTADO", data);
                    empresa.FANTASIA = ConvertValue.ToString("FANTASIA", data);
                    empresa.FAX = ConvertValue.ToString("FAX", data);
                    empresa.FONE = ConvertValue.ToString("FONE", data);
                    empresa.IE = ConvertValue.ToString("IE", data);
                    empresa.NOME_CONTATO = ConvertValue.ToString("NOME_CONTATO", data);
                    empresa.NRCASA = ConvertValue.ToString("NRCASA", data);
                    empresa.NRREGISTRO = ConvertValue.ToString("NRREGISTRO", data);
                    empresa.RAZAOSOCIAL = ConvertValue.ToString("RAZAOSOCIAL", data);
                    empresa.WEBSITE = ConvertValue.ToString("WEBSITE", data);
                }
            }
            catch (Exception ex) {                
                // Any exception, from the query or from a column read, is written to the event log
                // as an error. The object is still returned, possibly partly filled.
                Log.WriteEntry(ex.Message, EventLogEntryType.Error);               
            }
            return empresa;
        }
    }
}
