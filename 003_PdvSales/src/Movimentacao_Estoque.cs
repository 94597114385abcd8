/*
 * Applies a stock movement for a barcode through the shared AlteradorEstoque. Composition and
 * packaging products are not moved themselves: the method calls itself for each component with a
 * scaled quantity, so nested composites expand until plain products are reached. AlteradorEstoque
 * must already have been created by ProcessoInicio.
 */
using System;
using System.Data;
using Draberix.Class;
using Draberix.Solus.MovEstoque;

namespace PdvSales
{
    public static partial class Functions2
    {
        public static void alterar_Estoque(string aCodBarra, decimal aQtde, string aObs, TipoMovimentacao aTipoMovimentacao, int codUser, string nomeUser, DateTime? dataMovimento)
        {
            // The screen id for VDAPDVITEM is looked up on every call, including each recursive
            // one.
            int idTela = DataManager.MainDatabase.SQL("SELECT IDTELAS FROM CDTELAS WHERE NOME_TABELA = " + DataManager.DatabaseUtils.QuotedStr("VDAPDVITEM")).ToInt();
            DataSet ds = DataManager.MainDatabase.AsDataset("SELECT COMPOSICAO, EMBALAGEM FROM CDPRODUTOS WHERE CODBARRA = " + DataManager.DatabaseUtils.QuotedStr(aCodBarra));
            if (ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
            {
                if (ConvertValue.ToBool("COMPOSICAO", ds) || ConvertValue.ToBool("EMBALAGEM", ds))
                {
                    //altera o estoque de todos os itens da composição/embalagem
                    string sqlsel = string.Empty;
                    // When a product is flagged as both, its composition table is used.
                    if (ConvertValue.ToBool("COMPOSICAO", ds))
                    {
                        sqlsel = "SELECT CODBARRA_PROD, QTDE FROM CDCOMPOSICAO WHERE CODBARRA_COMP = " + DataManager.DatabaseUtils.QuotedStr(aCodBarra);
                    }
                    else
                    {
                        sqlsel = "SELECT CODBARRA_PROD, QTDE FROM CDEMBALAGEM WHERE CODBARRA_EMBAL = " + DataManager.DatabaseUtils.QuotedStr(aCodBarra);
                    }

                    DataSet dsComp = DataManager.MainDatabase.AsDataset(sqlsel);
                    if (dsComp != null && dsComp.Tables.Count > 0 && dsComp.Tables[0].Rows.Count > 0)
                    {
                        for (int ci = 0; ci <= dsComp.Tables[0].Rows.Count - 1; ci++)
                        {
                            AlteradorEstoque.CodigoUsuario = codUser;
                            AlteradorEstoque.LoginUsuario = nomeUser;

                            // Component quantity is scaled by the parent quantity: a component
                            // QTDE of 2 in a composite moved by 3 changes the component by 6.
                            alterar_Estoque(ConvertValue.ToString("CODBARRA_PROD", ci, dsComp), ConvertValue.ToDecimal("QTDE", ci, dsComp) * aQtde, aObs, aTipoMovimentacao
                                , codUser, nomeUser, dataMovimento);
                        }
                    }
                    else
                    {
                        // With no component rows the error is logged and nothing is moved.
                        Functions2.Log.ExibeErro("O produto composto (embalagem / composição) não possui itens");
                    }
                    return;
                }
            }

            // Products not found in CDPRODUTOS also reach here and are moved directly by their
            // barcode.
            AlteradorEstoque.CodigoUsuario = codUser;
            AlteradorEstoque.LoginUsuario = nomeUser;

            AlteradorEstoque.Start(aCodBarra, aQtde, aObs, aTipoMovimentacao, idTela, dataMovimento, 0);
        }
    }
}
