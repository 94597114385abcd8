/*
 * Looks up one product by bar code in CDPRODUTOS and copies its columns onto a Prod that the
 * caller supplies. Rows not flagged active are skipped unless the instance was built to include
 * them.
 */
using System.Data;
using Draberix.Class;
using Draberix.Database;

namespace Draberix.Solus
{
    public class FindProd
    {
        private DatabaseConnection db;
        private dbUtils dbu;
        private bool incluirInativos;

        /// <summary>
        /// incluirInativos is fixed for the life of the instance. When it is false, every lookup
        /// adds the ATIVO = 'S' filter.
        /// </summary>
        public FindProd(DatabaseConnection db, dbUtils dbu, bool incluirInativos)
        {
            this.db = db;
            this.dbu = dbu;
            this.incluirInativos = incluirInativos;
        }

        // Produto não encontrado: CodBarra fica "".
        public void BuscaProduto(ref Prod prod, string codBarra)
        {
            // The code is cleared first so that a miss leaves an empty CodBarra for the caller to
            // test. The other fields keep whatever the Prod already held.
            prod.CodBarra = "";
            DataSet ds = db.AsDataset("SELECT CODBARRA, CODPROD, DESCRICAO, UNIDADE, PRECOCUSTO, CODGENERO, CODGRUPO, CODSUBGRUPO, PERCIPI, CSTICMS, ORIGEM, COD_CEST, PONTOS, SERVICO FROM CDPRODUTOS WHERE CODBARRA = " +
                                      dbu.QuotedStr(codBarra) + (incluirInativos ? "" : " AND ATIVO = 'S'"));
            if (ds.Tables[0].Rows.Count == 0)
                return;
            // Only these fields are overwritten. Quantity, sale price, discounts and tax totals
            // already on prod stay as they were.
            prod.CodBarra = ConvertValue.ToString("CODBARRA", ds);
            prod.CODPROD = ConvertValue.ToInt("CODPROD", ds);
            prod.Descricao = ConvertValue.ToString("DESCRICAO", ds);
            prod.Unidade = ConvertValue.ToString("UNIDADE", ds);
            prod.Custo = ConvertValue.ToDecimal("PRECOCUSTO", ds);
            prod.CodGenero = ConvertValue.ToInt("CODGENERO", ds);
            prod.CodGrupo = ConvertValue.ToInt("CODGRUPO", ds);
            prod.CodSubGrupo = ConvertValue.ToInt("CODSUBGRUPO", ds);
            prod.IPI.Percent = ConvertValue.ToDecimal("PERCIPI", ds);
            prod.SitTrib = ConvertValue.ToString("CSTICMS", ds);
            prod.Origem = ConvertValue.ToString("ORIGEM", ds);
            prod.Cest = ConvertValue.ToString("COD_CEST", ds);
            prod.Pontos = ConvertValue.ToInt("PONTOS", ds);
            prod.Flags.Servico = ConvertValue.ToBool("SERVICO", ds);
        }
    }
}
