/*
 * Helper routines for processing PDV sales. They save closing-cash sold items and sale
 * observations, re-sync sale items with the product registry, undo a partly written sale table by
 * table, write and read a small INF file holding the sale, client and financial ids, and move
 * stock for sales, cancellations and auxiliary comanda rows. All writes go through DataManager's
 * main database or SqlAssistant. Most methods report failures through Functions2.Log and
 * Functions2.PreenchelstErros instead of throwing, and return a bool the caller must check.
 * Auxiliary stock walks composition rows recursively down to leaf barcodes before it updates
 * CDPRODUTOS. Nested helper classes carry coupon, map and payment data and answer multi-store
 * questions from MULTI_TAB_ATU and MULTI_GERAL.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Data;

using Draberix.Controls;
using Draberix.Functions;
using Draberix.Class;
using Draberix.Dialog;
using Draberix.Database;



using System.Drawing;
using ClsSerializar;
using Draberix.Sql_Assistant;
using Draberix.Serialization;
using Draberix.Solus;
using Draberix.Solus.Param;
using Draberix.Solus.EnviaCargaPDV;
using Draberix.Solus.Service.Controllers;
using System.ServiceModel;

using PdvSales.Properties;


namespace PdvSales
{
      public partial class _ProcTabPdv
      {
            /// <summary>
            /// Inserts one FECHAMENTOCAIXAITENSVENDIDOS row that ties a sold product, its quantity
            /// and its stock at closing to the closing id. Each call builds its own SqlAssistant
            /// bound to that table, so it shares no field list with DataManager.SqlAssistant. It
            /// returns the insert result, or false after logging an exception, so a caller that
            /// loops over items must check every call.
            /// </summary>
            private bool GravarItemVendidosFechamento(ClsSerializar._ItemVendidosFechamentoCaixa aItemFec, int oIdFechamento)
            {
                  try
                  {
                        SqlAssistant ast = new SqlAssistant(DataManager.MainDatabase, "FECHAMENTOCAIXAITENSVENDIDOS");


                        // The field list is cleared before the four columns are added, so the
                        // insert carries exactly these fields.
                        ast.Clear();
                        ast.AddField("IDFECHAMENTO", ConvertValue.ToInt(oIdFechamento));
                        ast.AddField("CODPROD", ConvertValue.ToInt(aItemFec.CODPROD));
                        // Quantity and closing stock are converted to decimal, so fractional
                        // amounts such as 1.25 are stored without truncation.
                        ast.AddField("QUANTIDADE", ConvertValue.ToDecimal(aItemFec.QUANTIDADE));
                        ast.AddField("ESTOQUEATUALFECHAMENTO", ConvertValue.ToDecimal(aItemFec.ESTOQUEATUALFECHAMENTO));

                        bool ok = ast.Insert();
                        // A failed insert is shown as an SQL error and also listed with the "[ FEC
                        // ]" tag, which groups it with the other closing errors.
                        if (!ok)
                        {
                              Functions2.Log.ExibeErroSQL();
                              Functions2.PreenchelstErros("[ FEC ] [ ERRO AO GRAVAR OS DADOS DOS ITENS VENDIDOS NO FECHAMENTO (TABELA " +
                               "FECHAMENTOCAIXAITENSVENDIDOS) ]  ");
                        }

                        return ok;
                  }
                  catch (Exception ex)
                  { Functions2.Log.ExibeErro(ex, "Erro ao gravar o itens vendidos no Fechamento do Caixa."); return false; }
            }


            /// <summary>
            /// Stores the sale's observation text in VDA_OBSERVACAO, upper-cased. It uses the
            /// shared DataManager.SqlAssistant, so the field list and table are reset first;
            /// otherwise fields left over from an earlier write would go into this insert. If the
            /// insert fails, the method tries to delete everything already written for IdPdv and
            /// then returns false.
            /// </summary>
            private bool GravarObservacoes(int IdPdv, string Observacao)
            {
                  try
                  {
                        // Clear must come before Table and AddField because the assistant is
                        // shared with the other sale writes.
                        DataManager.SqlAssistant.Clear();
                        DataManager.SqlAssistant.Table = "VDA_OBSERVACAO";
                        DataManager.SqlAssistant.AddField("IDVDAPDV", IdPdv);
                       
                        // A null Observacao throws here. The catch below turns that into a logged
                        // error and false, without the deletions that a failed insert triggers.
                        DataManager.SqlAssistant.AddField("OBSERVACAO", Observacao.ToUpper());

                        bool ok =DataManager.SqlAssistant.Insert("IDVDAOBSERVACAO");
                        if (!ok)
                        {
                              Functions2.Log.ExibeErroSQL();
                              Functions2.PreenchelstErros("[ VDA ] [ ERRO AO GRAVAR OS DADOS DA OBSERVACAO (TABELA " +
                               "VDA_OBSERVACAO) ]  ");

                              // This rollback uses the overload without financial ids, so
                              // LANC_FIN, LANC_CHEQUES and LANC_FIN_RATEIOS are not touched. Only
                              // the import, payment, item, observation and header rows of this
                              // sale are deleted.
                              apagaGravacaoParcialArquivo(IdPdv);
                              return false;
                        }

                        return ok;
                  }
                  catch (Exception ex)
                  { Functions2.Log.ExibeErro(ex, "Erro ao gravar a observação."); return false; }
            }

            /// <summary>
            /// Re-syncs each sale item with the product registry by barcode while keeping the
            /// values that belong to this sale. Every item is checked even after a failure. The
            /// result becomes false if any barcode is not found, and messages for each missing one
            /// are appended to msgErro. Items that are found are changed in place, so afterwards
            /// the caller's list holds registry data merged with the sale's own values.
            /// </summary>
            private bool ValidaItens(List<Prod> Itens, ref List<String> msgErro)
            {
                  bool result = true;
                  foreach (Prod _item in Itens)
                  {
                        // A new finder on the main database is created for each item.
                        Draberix.Solus.FindProd FndProd = new Draberix.Solus.FindProd(DataManager.MainDatabase, DataManager.DatabaseUtils, true);
                        // Snapshot of every value that must survive the overwrite by Assign below:
                        // quantities, prices, salesperson, commission, tax codes, descriptions and
                        // flags come from the sale, not the registry.
                        bool aAtivo = _item.Ativo;
                        string aCodBarra = _item.CodBarra;
                        int aCodVendedor = _item.CodVendedor;
                        DateTime aDtHrAtual = _item.DtHrAtual;
                        decimal aPercent = _item.Comissao.Percent;
                        decimal aQtde = _item.Qtde;
                        decimal aVlrTotal = _item.VlrTotal;
                        decimal aVlrVenda = _item.VlrVenda;
                        bool aImportado = _item.Importado;
                        string aCodBarraEmbalagem = _item.CodBarraEmbalagem;
                        string aNrSerie = _item.NrSerie;
                        string aReceita = _item.Receita;
                        string aUnidade = _item.Unidade;
                        int aCODPROD = _item.CODPROD;
                        int aCODTIPOPRODUTO = _item.CODTIPOPRODUTO;
                        int aCSTPIS = _item.CSTPIS;
                        int aCSTCOFINS = _item.CSTCOFINS;                        
                        int aCodCFOP = _item.CodCFOP;
                        string aEX_IPI = _item.EX_IPI;
                        decimal aPERCCOFINS = _item.PERCCOFINS;
                        decimal aPERCPIS = _item.PERCPIS;
                        int aIdNaturezaReceitaPIS = _item.IdNaturezaReceitaPIS;
                        int aIdNaturezaReceitaCOFINS = _item.IdNaturezaReceitaCOFINS;

                        string aDescricao = _item.Descricao;
                        string aDescricaoPDV = _item.DescricaoPDV;
                        int aidRef = _item.idRef;
                        decimal aPercentIcms = _item.ICMS.Percent;
                        string aAliquota = _item.Aliquota;
                        string aNcm = _item.Ncm;
                        // Tax totals, discount and surcharge are copied into fresh objects through
                        // Assign. The saved values therefore do not depend on instances that
                        // _item.Assign may change.
                        TotalImposto aImposto = new TotalImposto();
                        aImposto.Assign(_item.TotalImposto);

                        DecimalType aDesconto = new DecimalType();
                        aDesconto.Assign(_item.Desconto);
                        DecimalType aAcrescimo = new DecimalType();
                        aAcrescimo.Assign(_item.Acrescimo);

                        Prod FindProd = new Prod();
                        // BuscaProduto fills FindProd by barcode. An empty CodBarra after trimming
                        // is the only not-found signal checked here.
                        FndProd.BuscaProduto(ref FindProd, aCodBarra);
                        if (FindProd.CodBarra.Trim() == "")
                        {
                              // The last SQL run on the main database is recorded first, so the
                              // lookup that found nothing can be inspected.
                              msgErro.Add("SQL Servidor : " + DataManager.MainDatabase.LastSql);
                              msgErro.Add("Não foi possível sincronizar o produto : " + aCodBarra);
                              // The barcode is also appended to ItensNaoSincronizados.txt in the
                              // process's current working directory.
                              Files.Write(System.IO.Directory.GetCurrentDirectory() + @"\ItensNaoSincronizados.txt", aCodBarra);
                              msgErro.Add("[ VDA ] [ CÓD. BARRA INVÁLIDO --> " + aCodBarra + " ]");
                              // The loop goes on with the remaining items, and result never
                              // returns to true within this call.
                              result = false;
                        }
                        else
                        {
                              // Assign copies the registry product over the sale item. Any field
                              // not restored below keeps the registry value.
                              _item.Assign(FindProd);

                              _item.CodCFOP = aCodCFOP;
                              _item.Ativo = aAtivo;
                              _item.Qtde = aQtde;
                              _item.VlrVenda = aVlrVenda;
                              _item.VlrTotal = aVlrTotal;
                              _item.CodVendedor = aCodVendedor;
                              _item.Comissao.Percent = aPercent;
                              _item.DtHrAtual = aDtHrAtual;
                              _item.NrSerie = aNrSerie;
                              _item.Receita = aReceita;
                              _item.Importado = aImportado;
                              _item.CodBarraEmbalagem = aCodBarraEmbalagem;
                              // Unidade is restored only when the sale item had one, so a null or
                              // empty unit falls back to the registry unit. Every other saved
                              // field is restored even when empty.
                              if (!String.IsNullOrEmpty(aUnidade)) {
                                    _item.Unidade = aUnidade;
                              }

                              _item.CODPROD = aCODPROD;
                              _item.CODTIPOPRODUTO = aCODTIPOPRODUTO;
                              _item.CSTPIS = aCSTPIS;
                              _item.CSTCOFINS = aCSTCOFINS;
                              _item.EX_IPI = aEX_IPI;
                              _item.PERCCOFINS = aPERCCOFINS;
                              _item.PERCPIS = aPERCPIS;
                              _item.IdNaturezaReceitaPIS = aIdNaturezaReceitaPIS;
                              _item.IdNaturezaReceitaCOFINS = aIdNaturezaReceitaCOFINS;

                              _item.Descricao = aDescricao;
                              _item.DescricaoPDV = aDescricaoPDV;
                              _item.idRef = aidRef;
                              _item.Aliquota = aAliquota;
                              _item.ICMS.Percent = aPercentIcms;
                              // The separate copies made before Assign are attached back to the
                              // item here.
                              _item.TotalImposto = aImposto;
                              _item.Ncm = aNcm;
                              _item.Desconto = aDesconto;
                              _item.Acrescimo = aAcrescimo;
                        }
                  }
                  return result;
            }

            /// <summary>
            /// Rollback for a sale with no financial entry. The null ids make the financial step
            /// skip its deletions and return true.
            /// </summary>
            private bool apagaGravacaoParcialArquivo(int idVdaPDV)
            {
                  return apagaGravacaoParcialArquivo(idVdaPDV, null, null);
            }

            /// <summary>
            /// Deletes the rows written for a sale, child tables first and the VDAPDV header last.
            /// The &amp;&amp; chain stops at the first step that returns false, so later tables,
            /// including the header, keep their rows. For example, if deleting VDAPDVITEM fails,
            /// the financial, observation and header rows stay and the method returns false. Each
            /// step has already listed its own error.
            /// </summary>
            public bool apagaGravacaoParcialArquivo(int idVdaPDV, int? idFin, int? CodCli)
            {
                  try
                  {
                        bool result = apagaGravacaoParcialImportacao(idVdaPDV) &&
                                 apagaGravacaoParcialFormaPgto(idVdaPDV) &&
                                 apagaGravacaoParcialItens(idVdaPDV) &&
                                 apagaGravacaoParcialFinanceiro(idVdaPDV, CodCli, idFin) &&
                                 apagaGravacaoParcialObservacao(idVdaPDV) &&
                                 apagaGravacaoParcialCapa(idVdaPDV);

                        return result;
                  }
                  catch
                  {
                        // Each step catches its own exceptions, so this catch only sees something
                        // thrown outside them.
                        Functions2.Log.ExibeErroSQL();
                        return false;
                  }
            }

            private bool apagaGravacaoParcialImportacao(int idVdaPDV)
            {
                  try
                  {
                        bool ok = DataManager.MainDatabase.ToModify("DELETE FROM VDAIMPORTACAO WHERE IDVDAPDV = " + idVdaPDV.ToString());
                        if (!ok)
                        {
                              // A failed delete is only added to the error list under "[ VDA ]".
                              // The SQL error display appears only in the catch, unlike in the
                              // insert methods above.
                              Functions2.PreenchelstErros("[ VDA ] [ ERRO AO APAGAR GRAVAÇÃO PARCIAL DOS DADOS DA " +
                               "IMPORTACAO (TABELA VDAIMPORTACAO) ]  ");
                        }

                        return ok;
                  }
                  catch
                  {
                        Functions2.Log.ExibeErroSQL();
                        return false;
                  }
            }

            private bool apagaGravacaoParcialFormaPgto(int idVdaPDV)
            {
                  try
                  {
                        bool ok = DataManager.MainDatabase.ToModify("DELETE FROM VDAFORMAPGTO WHERE IDVDAPDV = " + idVdaPDV.ToString());
                        if (!ok)
                        {
                              Functions2.PreenchelstErros("[ VDA ] [ ERRO AO APAGAR GRAVAÇÃO PARCIAL DOS DADOS DAS FORMAS DE " +
                               "PAGAMENTO (TABELA VDAFORMAPGTO) ]  ");
                        }

                        return ok;
                  }
                  catch
                  {
                        Functions2.Log.ExibeErroSQL();
                        return false;
                  }
            }

            private bool apagaGravacaoParcialItens(int idVdaPDV)
            {
                  try
                  {
                        bool ok = DataManager.MainDatabase.ToModify("DELETE FROM VDAPDVITEM WHERE IDVDAPDV = " + idVdaPDV.ToString());
                        if (!ok)
                        {
                              Functions2.PreenchelstErros("[ VDA ] [ ERRO AO APAGAR GRAVAÇÃO PARCIAL DOS DADOS DOS ITENS " +
                               "(TABELA VDAPDVITEM) ]  ");
                        }

                        return ok;
                  }
                  catch
                  {
                        Functions2.Log.ExibeErroSQL();
                        return false;
                  }
            }

            /// <summary>
            /// Financial rows are removed only when both CodCli and idFin are given. If either is
            /// null nothing is deleted and true is returned, so the chain in
            /// apagaGravacaoParcialArquivo continues.
            /// </summary>
            private bool apagaGravacaoParcialFinanceiro(int idVdaPDV, int? CodCli, int? idFin)
            {
                  try
                  {
                        if ((CodCli != null) && (idFin != null))
                        {
                              // LANC_FIN rows are matched by the sale id in IDREF, IDLANCTELAS 'C'
                              // and the client code. Cheques and rateios below are matched by
                              // idFin instead.
                              bool ok = DataManager.MainDatabase.ToModify("DELETE FROM LANC_FIN WHERE IDREF = " + idVdaPDV.ToString() + " AND IDLANCTELAS = 'C' AND CODCLI = " + CodCli.ToString());
                              if (!ok)
                              {
                                    Functions2.PreenchelstErros("[ VDA ] [ ERRO AO APAGAR GRAVAÇÃO PARCIAL DO FINANCEIRO (TABELA " +
                                     "LANC_FIN) ]  ");
                              }

                              // &= does not short-circuit, so cheques and rateios are deleted even
                              // when the LANC_FIN delete failed. The result is true only if all
                              // three deletions succeed.
                              ok &= apagaGravacaoParcialCheques(idFin);
                              ok &= apagaGravacaoParcialRateios(idFin);

                              return ok;
                        }

                        return true;
                  }
                  catch
                  {
                        Functions2.Log.ExibeErroSQL();
                        return false;
                  }
            }

            private bool apagaGravacaoParcialCheques(int? IdFin)
            {
                  try
                  {
                        // Reached only from apagaGravacaoParcialFinanceiro, after idFin has been
                        // checked for null.
                        bool ok = DataManager.MainDatabase.ToModify("DELETE FROM LANC_CHEQUES WHERE IDLANCFIN = " + IdFin.ToString());
                        if (!ok)
                        {
                              Functions2.PreenchelstErros("[ VDA ] [ ERRO AO APAGAR GRAVAÇÃO PARCIAL DOS CHEQUES (TABELA " +
                               "LANC_CHEQUES) ]  ");
                        }

                        return ok;
                  }
                  catch
                  {
                        Functions2.Log.ExibeErroSQL();
                        return false;
                  }
            }

            private bool apagaGravacaoParcialRateios(int? IdFin)
            {
                  try
                  {
                        bool ok = DataManager.MainDatabase.ToModify("DELETE FROM LANC_FIN_RATEIOS WHERE IDLANCFIN = " + IdFin.ToString());
                        if (!ok)
                        {
                              Functions2.PreenchelstErros("[ VDA ] [ ERRO AO APAGAR GRAVAÇÃO PARCIAL DOS RATEIOS (TABELA " +
                               "LANC_FIN_RATEIOS) ]  ");
                        }

                        return ok;
                  }
                  catch
                  {
                        Functions2.Log.ExibeErroSQL();
                        return false;
                  }
            }

            private bool apagaGravacaoParcialObservacao(int idVdaPDV)
            {
                  try
                  {
                        // Observation rows go before the header, which the chain always deletes
                        // last.
                        bool ok = DataManager.MainDatabase.ToModify("DELETE FROM VDA_OBSERVACAO WHERE IDVDAPDV = " + idVdaPDV.ToString());
                        if (!ok)
                        {
                              Functions2.PreenchelstErros("[ VDA ] [ ERRO AO APAGAR GRAVAÇÃO PARCIAL DE OBSERVAÇÃO (TABELA " +
                               "VDA_OBSERVACAO) ]  ");
                        }

                        return ok;
                  }
                  catch
                  {
                        Functions2.Log.ExibeErroSQL();
                        return false;
                  }
            }

            private bool apagaGravacaoParcialCapa(int idVdaPDV)
            {
                  try
                  {
                        // Because the header is deleted last, it stays in VDAPDV whenever any
                        // earlier deletion in the chain failed.
                        bool ok = DataManager.MainDatabase.ToModify("DELETE FROM VDAPDV WHERE IDVDAPDV = " + idVdaPDV.ToString());
                        if (!ok)
                        {
                              Functions2.PreenchelstErros("[ VDA ] [ ERRO AO APAGAR GRAVAÇÃO PARCIAL DOS DADOS DA CAPA (TABELA " +
                               "VDAPDV) ]  ");
                        }

                        return ok;
                  }
                  catch
                  {
                        Functions2.Log.ExibeErroSQL();
                        return false;
                  }
            }

            /// <summary>
            /// Writes the three ids separated by single spaces. A null id formats as an empty
            /// string. For example, ids 15 and 7 with a null idFin give "15 7 ", which Ler_INF
            /// splits into three parts with an empty idFin. Success is judged only by the file
            /// existing afterwards, not by what it contains.
            /// </summary>
            public bool Gerar_INF(string filename, int? idVdaPDV, int? CodCli, int? idFin)
            {
                  string strToINF = idVdaPDV.ToString() + " "
                                           + CodCli.ToString() + " "
                                           + idFin.ToString();

                  Files.Write(filename, strToINF, false);

                  if (System.IO.File.Exists(filename))
                  {
                        return true;
                  }
                  else
                  {
                        Functions2.PreenchelstErros("[ INF ] [ ERRO AO GRAVAR ARQUIVO " + filename + " ]  ");
                        return false;
                  }
            }

            /// <summary>
            /// Reads back what Gerar_INF wrote. All outputs start as null and are set only on
            /// success. Text that is empty, has no space, or has more than three space-separated
            /// parts returns false. Two parts fill idVdaPDV and CodCli; three also fill idFin. For
            /// example, "15 7 9" gives "15", "7" and "9". The values stay strings for the caller to
            /// convert.
            /// </summary>
            public bool Ler_INF(string filename, out string idVdaPDV, out string CodCli, out string idFin)
            {
                  idVdaPDV = null; CodCli = null; idFin = null;

                  try
                  {
                        string tmpstr = "";

                        // Files.Read fills tmpstr by reference. If it stays empty, the method
                        // falls through to false.
                        Files.Read(filename, ref tmpstr);

                        if (tmpstr != "")
                        {
                              if (tmpstr.IndexOf(" ") != -1)
                              {
                                    string[] strArr = tmpstr.Split(' ');
                                    if (strArr.Length == 2)
                                    {
                                          idVdaPDV = strArr[0];
                                          CodCli = strArr[1];
                                          return true;
                                    }
                                    else if (strArr.Length == 3)
                                    {
                                          idVdaPDV = strArr[0];
                                          CodCli = strArr[1];
                                          idFin = strArr[2];
                                          return true;
                                    }
                              }
                        }

                        return false;
                  }
                  catch
                  {
                        // Read errors are only added to the error list, not displayed.
                        Functions2.PreenchelstErros("[ INF ] [ ERRO AO LER O ARQUIVO " + filename + " ]  ");
                        return false;
                  }
            }

            /// <summary>
            /// Posts a stock exit for each sold item through AlteradorEstoque. Each exit is tagged
            /// with table VDAPDVITEM, the operator and the emission date, plus an observation text
            /// built from the coupon number, the PDV and the movement date. Service items, inactive
            /// items and zero quantities are skipped. An exception on one item is logged and the
            /// loop continues, so stock can be moved for only some items and the caller is not
            /// told.
            /// </summary>
            private void movimentarEstoque(int COO, int PDV, DateTime DtMovto,DateTime DtEmissao ,List<Prod> itens, int CodOper, string nomeOper)
            {
                  // For COO 123 on PDV 2 this gives "Venda COO: 123 - PDV: 2 - Data Movto: "
                  // followed by the movement day in dd/MM/yyyy form.
                  string obs = "Venda COO: " + COO.ToString() + " - PDV: " + PDV.ToString() + " - Data Movto: " + DtMovto.ToString("dd/MM/yyyy");
                  
                  foreach (Prod fItem in itens)
                  {
                        try
                        {
                              if (!fItem.Flags.Servico && fItem.Ativo && (fItem.Qtde != 0)){
                                    // The quantity is passed as stored and TipoMovimentacao.Saida
                                    // sets the direction. DtEmissao, not DtMovto, is passed as the
                                    // movement date.
                                    Functions2.AlteradorEstoque.Alterar_Estoque(fItem.CodBarra, fItem.Qtde, obs, Draberix.Solus.MovEstoque.TipoMovimentacao.Saida, "VDAPDVITEM", CodOper, nomeOper, DtEmissao);                                    
                              }
                        }
                        catch
                        {
                              Functions2.Log.ExibeErro("Erro ao movimentar o estoque do produto " + fItem.CodBarra + " do COO " + COO.ToString() + " do PDV = " + PDV.ToString());
                        }
                  }
            }

            /// <summary>
            /// Lowers stock for the auxiliary comanda rows of a sale that have STATUS 2, then
            /// deletes that sale's auxiliary rows if PARAM_PDV says so. idPDV filters
            /// CMTCOMANDAVDAAUX, while codPDV selects the PARAM_PDV row. Any exception is logged
            /// and swallowed, and nothing is returned.
            /// </summary>
            private void movimentarEstoqueAux(int idPDV,int codPDV)
            {
                  try
                  {
                        string strAux = "SELECT CODBARRA, sum(QTDE) as QTDE FROM CMTCOMANDAVDAAUX WHERE STATUS  = 2 AND  IDPDV = " + idPDV.ToString() + " GROUP BY CODBARRA, QTDE";
                        DataSet DS = new DataSet();
                        DS = DataManager.MainDatabase.AsDataset(strAux, "CMTCOMANDAVDAAUX");
                        if (!DS.Tables.IsNull())
                        {
                              if (DS.Tables[0].Rows.Count > 0)
                              {
                                    for (int i = 0; i < DS.Tables[0].Rows.Count; i++)
                                    {
                                          string codBarra = ConvertValue.ToString("CODBARRA", i, DS);
                                          decimal qtdeRetirar = ConvertValue.ToDecimal("QTDE", i, DS);

                                          // The result of DiminuiEstoque is not checked. A failure
                                          // for one barcode stops neither the other barcodes nor
                                          // the deletion below.
                                          DiminuiEstoque(codBarra, qtdeRetirar);
                                    }
                                    // The delete runs only when ALTER_STATUS_CMD_AUX for this PDV
                                    // is exactly "N"; any other value keeps the rows. The delete
                                    // removes every row for idPDV, whatever its STATUS. When no
                                    // STATUS 2 row exists, this point is never reached and nothing
                                    // is deleted.
                                    string alter = DataManager.MainDatabase.SQL("SELECT ALTER_STATUS_CMD_AUX FROM PARAM_PDV WHERE PDV = " + codPDV.ToString()).ToString();
                                    if(alter == "N")
                                    DataManager.MainDatabase.ToModify("DELETE FROM CMTCOMANDAVDAAUX WHERE IDPDV = " + idPDV.ToString());
                              }
                        }
                  }
                  catch
                  {
                        Functions2.Log.ExibeErro("Erro ao movimentar o estoque produto auxiliar");
                  }
            }

            /// <summary>
            /// Takes qtdeRetirar off a barcode's stock by following CDCOMPOSICAO. Rows whose
            /// CODBARRA_COMP equals the barcode make the method recurse into each CODBARRA_PROD,
            /// with that row's QTDE multiplied by the requested quantity. With no such rows, the
            /// barcode itself is updated. For example, barcode X with rows (Y, 2) and (Z, 0.5) and
            /// qtdeRetirar 3 lowers Y by 6 and Z by 1.5, and each of those expands again if it has
            /// rows of its own.
            /// </summary>
            private bool DiminuiEstoque(string codBarra, decimal qtdeRetirar)
            {
                  try
                  {
                        bool ok = true;
                        string strSQL = " SELECT C.CODBARRA_PROD AS CODBARRA, C.QTDE,P.COMPOSICAO FROM CDCOMPOSICAO C "
                                              + "INNER JOIN CDPRODUTOS P ON P.CODBARRA = C.CODBARRA_PROD "
                                              + "WHERE C.CODBARRA_COMP = " + Functions2.QuotedStr(codBarra);
                        DataSet DS = new DataSet();
                        DS = DataManager.MainDatabase.AsDataset(strSQL, "COMPOSICAO");
                      
                        if(DS.Tables[0].Rows.Count > 0)
                        {
                              for (int i = 0; i < DS.Tables[0].Rows.Count; i++)
                              {
                                    string codBarraComp = ConvertValue.ToString("CODBARRA", i, DS);
                                    decimal qtdeComp = ConvertValue.ToDecimal("QTDE", i, DS) * qtdeRetirar;
                                    // ok is combined with &=, so every child is processed and the
                                    // result is true only if all of them succeeded.
                                    ok &= DiminuiEstoque(codBarraComp, qtdeComp);
                              }
                        }
                        else
                        {
                              // No composition rows: this barcode is a leaf and its own stock is
                              // lowered.
                              ok = AtualizaEstoque(codBarra, qtdeRetirar);
                        }
                        return ok;                       
                  }
                  catch (Exception ex)
                  {
                        Functions2.Log.ExibeErro(ex, "Erro ao Adicionar um Valor ao Estoque.");
                        return false;
                  }
            }

            /// <summary>
            /// Subtracts qtdeRetirar from CDPRODUTOS.ESTOATU inside the database. It reads the
            /// stock before and after, so GeraHistoricoDV receives the previous stock, the quantity
            /// and the resulting stock. The history is written only when the update succeeds.
            /// </summary>
            private bool AtualizaEstoque(string codBarra, decimal qtdeRetirar)
            {
                  try
                  {
                        bool inserido = true;
                        string strSql = "";
                        decimal estqAnt = 0;
                        estqAnt = RetornaEstoqueAtualProd(codBarra);

                        strSql = " UPDATE CDPRODUTOS SET "
                            + " ESTOATU = ( ESTOATU - (" + qtdeRetirar.ToString("0.0000").Replace(",", ".") + ") ) "
                            + " WHERE CODBARRA = " + Functions2.QuotedStr(codBarra);

                        inserido = DataManager.MainDatabase.ToModify(strSql);

                        if (inserido)
                        {
                              // Stock is re-read after the update so the history holds what the
                              // database now stores. For example, 10 before with 2.5 taken out
                              // records 7.5.
                              decimal estqAtual = RetornaEstoqueAtualProd(codBarra);
                              GeraHistoricoDV(codBarra, estqAnt, qtdeRetirar, estqAtual);
                        }
                        else
                        {
                              Functions2.Log.ExibeErro("Erro ao Atualizar o Estoque do Produto " + codBarra + " com - (" + qtdeRetirar.ToString() + ")");
                        }

                        return inserido;
                  }
                  catch (Exception ex)
                  {
                        Functions2.Log.ExibeErro(ex, "Erro ao atualizar estoque produto auxiliar.");
                        return false;
                  }
            }

            /// <summary>
            /// Returns ESTOATU for the barcode, or 0 when the query or the conversion throws. A
            /// history entry may therefore show 0 for stock that could not be read.
            /// </summary>
            private decimal RetornaEstoqueAtualProd(string CodBarra)
            {
                  try
                  {
                        return DataManager.MainDatabase.SQL("SELECT ESTOATU FROM CDPRODUTOS WHERE CODBARRA = " + DataManager.DatabaseUtils.QuotedStr(CodBarra)).ToDecimal();
                  }
                  catch
                  {
                        return 0;
                  }
            }            

            /// <summary>
            /// Reverses a sale's stock for a cancelled coupon. Each non-zero quantity is posted as
            /// an Entrada tagged VDAPDVITEM, with the operator and DtMovto as the movement date.
            /// Unlike movimentarEstoque there is no service or active check, so whatever the caller
            /// puts in lstItens is returned to stock. Per-item exceptions are logged and the loop
            /// continues.
            /// </summary>
            private void estornarEstoque(int COO, int PDV, DateTime DtMovto, List<itemEstornoEstoque> lstItens, int CodOper, string nomeOper)
            {
                  string obs = "Cancelamento COO: " + COO.ToString() + " - PDV: " + PDV.ToString() + " - Data Movto: " + DtMovto.ToString("dd/MM/yyyy");
                  
                  foreach (itemEstornoEstoque item in lstItens)
                  {
                        try
                        {
                              if (item.Qtde != 0)
                              {
                                    Functions2.AlteradorEstoque.Alterar_Estoque(item.CodBarra, item.Qtde, obs, Draberix.Solus.MovEstoque.TipoMovimentacao.Entrada, "VDAPDVITEM", CodOper, nomeOper,DtMovto);
                              }
                        }
                        catch
                        {
                              Functions2.Log.ExibeErro("Erro ao movimentar o estoque do produto " + item.CodBarra + " do COO " + COO.ToString() + " do PDV = " + PDV.ToString());
                        }
                  }
            }

        /// <summary>
        /// Coupon identification: COO, a timestamp taken when the instance is created, PDV, sale
        /// type and series. The numeric fields start at 0.
        /// </summary>
        private class DadosCupom
        {
            public int Coo = 0;
            public DateTime DhAtual = DateTime.Now;
            public int Pdv = 0;
            public int TipoVda = 0;
            public int Serie = 0;
        }

        /// <summary>
        /// Map date and PDV. DtMapa starts as DateTime's default value until it is set.
        /// </summary>
        private class DadosMapa
        {
            public DateTime DtMapa;
            public int Pdv = 0;
        }

////////////////////////
//////CLASSE ATUAL//////
///////////////////////

        private class _Atual
        {
            ClsSerializar._Serializar Serializar = new ClsSerializar._Serializar();

            /// <summary>
            /// Target path. While it is empty, File.Exists is false and Gravar writes nothing.
            /// </summary>
            public string NomeArquivo = "";

            /// <summary>
            /// Serializes Objeto in binary form over NomeArquivo, but only when that file already
            /// exists and Objeto is not null. Otherwise it does nothing without reporting it, so
            /// the file must be created before this call.
            /// </summary>
            public void Gravar(Object Objeto)
            {
                if (System.IO.File.Exists(NomeArquivo) && Objeto != null)
                {
                    Srl.Serialize(NomeArquivo, Objeto, SerializeFormats.Binary);
                }
            }
        }
        ////////////////////////////
        /////CLASSE MULTITABLOJA////
        ////////////////////////////

            //classe de componentes internos
            class MultiLoja
            {
                  /// <summary>
                  /// Cached STATUS from MULTI_GERAL, static and shared by every caller. IsMatriz
                  /// fills it once, and while it is empty the table is queried again on each call.
                  /// </summary>
                  public static string strMatriz = "";
                  //Verifica se a tabela é multi loja.
                  public static bool MultiLojaUsa(String Tabela)
                  {
                      // Returns true only when MULTI_TAB_ATU has a row for the table and its
                      // ATUALIZAR is exactly "S", with the same case. No row gives false. There is
                      // no catch, so a database exception reaches the caller after the DataSet is
                      // disposed.
                      bool ret = false;
                      DataSet dtSet = new DataSet();
                      try
                      {
                            // Procura a tabela na tabela de atualizações controladas pelo pdv
                            String SQL = "SELECT NOME, ATUALIZAR FROM MULTI_TAB_ATU WHERE NOME = " + Functions2.QuotedStr(Tabela);
                            dtSet = DataManager.MainDatabase.AsDataset(SQL, "MULTI_TAB_ATU");

                            // se ela existe então a variável ret recebe o parâmetro que está na coluna atualizar. Se ele for 'S' então a variável "ret" recebe TRUE caso contrário false
                            if (dtSet.Tables.Count > 0)
                            {
                                  if (dtSet.Tables[0].Rows.Count > 0)
                                  {
                                        ret = dtSet.Tables[0].Rows[0]["ATUALIZAR"].ToString() == "S";
                                  }
                                  else
                                  {
                                        ret = false;
                                  }
                            }
                            else
                            {
                                  ret = false;
                            }

                      }
                      finally
                      {
                            dtSet.Dispose();
                      }

                      return ret;
                  }

                  //verifica se a tabela está disponível
                  public static bool TabelaEmUso(String Tabela)
                  {
                        // Same check without ever showing the busy message.
                        return TabelaEmUso(Tabela, false);
                  }

                  /// <summary>
                  /// Returns true when the table is marked ATUALIZAR "S" and its ATUALIZANDO flag
                  /// is still set after waiting. The loop re-reads ATUALIZANDO until it reads false
                  /// or about five seconds have passed. The flag is then read once more, and that
                  /// last value becomes the result. With MostrarMensagem set, a busy result also
                  /// shows a message. Exceptions are not caught here.
                  /// </summary>
                  public static bool TabelaEmUso(String Tabela, bool MostrarMensagem)
                  {
                        //caso o PDV ainda não tenha aquisitado informações da multi-loja não verifica se a table está em uso
                        bool ret = false;
                        DataSet dtSet = new DataSet();
                        try
                        {
                              //Procura a tabela na tabela de atualizações controladas pelo pdv
                              String SQL = "SELECT NOME, ATUALIZAR FROM MULTI_TAB_ATU WHERE NOME = " + Functions2.QuotedStr(Tabela);
                              dtSet = DataManager.MainDatabase.AsDataset(SQL, "MULTI_TAB_ATU");

                              //se encontrou registro então...
                              if (dtSet.Tables.Count > 0)
                              {
                                    if (dtSet.Tables[0].Rows.Count > 0)
                                    {
                                          string aux_Tabela = dtSet.Tables[0].Rows[0]["NOME"].ToString();
                                          string aux_Atualizar = dtSet.Tables[0].Rows[0]["ATUALIZAR"].ToString();

                                          //se a tabela foi encontrada e o campo 'atualizar' for 'S' então aguarda o fim da atualização
                                          if (aux_Tabela == Tabela && aux_Atualizar == "S")
                                          {
                                                DateTime prazo = DateTime.Now.AddSeconds(5);

                                                while (DateTime.Now < prazo)
                                                {
                                                      string aux = DataManager.MainDatabase.SQL("SELECT ATUALIZANDO FROM MULTI_TAB_ATU WHERE NOME = " + Functions2.QuotedStr(Tabela)).ToString();
                                                      if (ConvertValue.ToBool(aux))
                                                      {
                                                            // continue re-reads immediately with no pause. Only
                                                            // the five-second deadline or a false reading ends
                                                            // the loop.
                                                            continue;
                                                      }
                                                      break;
                                                } 

                                                // This final read, not the loop's last reading,
                                                // decides the result, so a flag set again just after
                                                // the loop still counts as busy.
                                                ret = DataManager.MainDatabase.SQL("SELECT ATUALIZANDO FROM MULTI_TAB_ATU WHERE NOME = " + Functions2.QuotedStr(Tabela)).ToBool();
                                          }
                                          else
                                          {
                                                //caso contrário (ret recebe false)
                                                ret = false;
                                          }

                                    }
                                    else
                                    {
                                          //se não encontrar tabela, então FALSE
                                          ret = false;
                                    }
                              }
                              else
                              {
                                    //se não encontrar tabela, então FALSE
                                    ret = false;
                              }
                        }
                        finally
                        {
                              dtSet.Dispose();
                        }

                        if (ret && MostrarMensagem)
                        {
                              string strMsg = "O servidor está em processamento neste momento. Tente novamente daqui a pouco!";

                              Functions2.Log.ExibeErro(strMsg);
                        }

                        //retorna "ret".
                        return ret;
                  }

                  //verifica se é a matriz
                  public static bool IsMatriz()
                  {
                        // caso o pdv ainda não tenha adquirido informações da multi loja então considera como matriz
                        bool ret = false;
                        try
                        {

                              //busca informação no servidor se o status da loja é 'matriz'
                              try
                              {
                                    // The database is queried only while the cache is empty. A
                                    // failed query clears the cache, which leads to the branch
                                    // below.
                                    if (strMatriz == "")
                                    {
                                          strMatriz = DataManager.MainDatabase.SQL("SELECT STATUS FROM MULTI_GERAL").ToString();
                                    }
                              }
                              catch
                              {
                                    strMatriz = "";
                              }

                              if (strMatriz != "")
                              {
                                    //então a variável ret recebe TRUE caso contrário recebe false
                                    ret = (strMatriz == "M");
                              }
                              else
                              {
                                    //caso não encontre ou esteja vazio então considera que este é o primeiro acesso a matriz e ret 
                                    //recebe TRUE e seta na tabela que esta loja é matriz.

                                    try
                                    {
                                          // An empty or unreadable STATUS makes this store write
                                          // "M" into MULTI_GERAL and return true. strMatriz is not
                                          // updated, so the next call reads the table again. Any
                                          // exception in this path also yields true, so an
                                          // unreachable database makes the PDV behave as the
                                          // matrix.
                                          string SQLAux = "UPDATE MULTI_GERAL SET STATUS = " + Functions2.QuotedStr("M") + ";";
                                          DataManager.MainDatabase.ToModify(SQLAux);
                                          ret = true;
                                    }
                                    catch
                                    {
                                          ret = true;
                                          //Ret recebe TRUE;
                                    }
                              }

                        }
                        catch
                        {
                              ret = true;
                              //Ret recebe TRUE;
                        }

                        //retorna "ret".
                        return ret;
                  }

                  //Verifica se os ID's da tabela serão pegos pela matriz ou por um id estimado.
                  public static bool PreencheID(String Tabela)
                  {
                        // Tables outside multi-store control always get true without querying
                        // MULTI_GERAL; a table with ATUALIZAR "N", for example, gives true.
                        // Controlled tables get true only when this store is the matrix.
                        bool ret = false;
                        if (MultiLojaUsa(Tabela) == false)
                        {
                              ret = true;
                        }
                        else
                        {
                              ret = IsMatriz();
                        }

                        return ret;
                  }
            }

        /// <summary>
        /// Payment data for an order: order code, payment form, condition and administrator ids,
        /// and the amount paid with that form.
        /// </summary>
        private class DadosFormasPedido
        {
            public int CodPedido = 0;
            public int IdFormaPgto = 0;
            public int IdCondPgto = 0;
            public int IdAdministradora = 0;
            public decimal VlrForma_pgto = 0;
        }
      }

        /// <summary>
        /// Barcode and quantity pair consumed by estornarEstoque. It is public at namespace level,
        /// so it can be built outside _ProcTabPdv.
        /// </summary>
        public class itemEstornoEstoque
        {
            public string CodBarra;
            public decimal Qtde;

            /// <summary>
            /// Stores both values as given. Zero quantities are accepted here and skipped later by
            /// estornarEstoque.
            /// </summary>
            public itemEstornoEstoque(string aCodBarra, decimal aQtde)
            {
                CodBarra = aCodBarra;
                Qtde = aQtde;
            }
        }
}
