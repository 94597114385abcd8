/*
 * Integration tests for the file import in the transfer cycle. Each test serializes sale,
 * cancellation, cash-closing or summary-map objects into a temporary server folder and runs
 * Functions2.ProcessoTransferencia once. It then checks the rows written to the database made by
 * Banco.Novo, where each file ended up (consumed, NaoProcessados or lixo) and the lines in
 * listaProcessos and listaErros. The constructor seeds configuration and a composite product, then
 * runs the start-up routine. Some tests rename tables or columns to force a database failure, then
 * restore them to check that the next pass recovers.
 */
using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using ClsSerializar;
using Draberix.Database;
using Draberix.Serialization;
using Draberix.Solus;
using Draberix.Solus.Service.Controle;
using Draberix.Solus.Service.Controllers;
using PdvSales;
using Xunit;

namespace Testes
{
    // Arquivos dos PDVs (.vda, .cnc, .fec, .map) deixados na ServerFiles e importados por um ciclo do STV.
    public class ImportacaoArquivosTests : IDisposable
    {
        /// <summary>
        /// Combo is registered in the constructor as a composition of one Refri and two Salgado, so
        /// selling Combo moves the stock of those two components.
        /// </summary>
        private const string Banco_ = "teste_importacao", Refri = "7891000000014", Salgado = "7891000000021", Combo = "7891000000038";
        /// <summary>
        /// Fixed base instant for every item and sale; Venda adds the COO in minutes, so COO 101 is
        /// stamped 10:41 and COO 102 is stamped 10:42.
        /// </summary>
        private static readonly DateTime Dia = new DateTime(2024, 3, 15, 9, 0, 0, 123);
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own connection from
        /// Banco.Novo and its own temporary folder.
        /// </summary>
        private readonly DatabaseConnection db = Banco.Novo(Banco_);
        /// <summary>
        /// A GUID suffix gives every instance a distinct server folder, so files left by one test
        /// never reach another.
        /// </summary>
        private readonly string pasta = Path.Combine(Path.GetTempPath(), "ServerFiles_" + Guid.NewGuid().ToString("N"));

        public ImportacaoArquivosTests()
        {
            Directory.CreateDirectory(pasta);
            // The seed points CFG_STV.PASTA_SERVER at the temporary folder, which the cycle then
            // scans for files. It sets the service host to a loopback address and enables
            // ALTER_LANC_FIN_PEDIDO. It also registers Combo with COMPOSICAO 'S' and its two
            // components. On failure, LastError becomes the assertion message.
            Assert.True(db.ToModify("INSERT INTO CFG_STV (DH_ANTERIOR, DH_ATUAL, PASTA_SERVER) VALUES (NOW(), NOW(), '" + pasta + "');" +
                "UPDATE PARAM_GERAL SET ENDERECO_HOST_SERVICO = 'net.tcp://127.0.0.1:1/SolusService'; UPDATE PARAM_PDV_GERAL SET ALTER_LANC_FIN_PEDIDO = 'S';" +
                "INSERT INTO CDPRODUTOS (CODBARRA, DESCRICAO, CODGENERO, CODGRUPO, CODSUBGRUPO, COMPOSICAO) VALUES ('" + Combo + "', 'COMBO', 1, 1, 1, 'S');" +
                "INSERT INTO CDCOMPOSICAO VALUES ('" + Combo + "', '" + Refri + "', 1), ('" + Combo + "', '" + Salgado + "', 2)"), db.LastError);
            // Functions2.Principal is static shared state; it is assigned here before Iniciar and
            // disposed in Dispose.
            Functions2.Principal = new frmPrincipal(false) { Parar = false };
            Iniciar();
        }

        /// <summary>
        /// Releases the static main database and form before the test connection, then deletes the
        /// folder with all its subfolders (NaoProcessados, lixo).
        /// </summary>
        public void Dispose()
        {
            DataManager.MainDatabase.Dispose();
            Functions2.Principal.Dispose();
            db.Dispose();
            Directory.Delete(pasta, true);
        }

        // Como ao abrir o STV: conecta, carrega parâmetros e o cache de cupons do banco.
        private static void Iniciar()
        {
            // Arguments are host, database name and the port read from DatabaseConnection.Config.
            Start.Args = new[] { "127.0.0.1", Banco_, DatabaseConnection.Config("Porta") };
            // Nulling MainDatabase makes ProcessoInicio connect again, so calling Iniciar in the
            // middle of a test reloads what is kept from the database.
            DataManager.MainDatabase = null;
            Assert.True(Functions2.ProcessoInicio(true));
            // The supervisor tests assign their own database here; these tests leave it null after
            // start-up.
            DataManager.dbSupervisorPdv = null;
        }

        private static void Ciclo()
        {
            // The cycle returns true even when some files fail; the failures show up only in file
            // locations and in listaErros, which is why every test checks those as well.
            Assert.True(Functions2.ProcessoTransferencia());
        }

        private static Prod Item(string codBarra, decimal qtde, decimal preco)
        {
            // VlrTotal is computed, e.g. Item(Refri, 2, 5) gives 10.
            return new Prod { Ativo = true, CodBarra = codBarra, Qtde = qtde, VlrVenda = preco, VlrTotal = qtde * preco, DtHrAtual = Dia, CodVendedor = 1 };
        }

        private static _VendaPDV Venda(int coo, params Prod[] itens)
        {
            var v = new _VendaPDV();
            // LastUpdateSql is the package version checked on import; a sale built with 2 is
            // rejected as incompatible with version 1.
            v.InfoVenda.TipoVda = 1; v.InfoVenda.ModeloDoc = "59"; v.InfoVenda.LastUpdateSql = 1;
            v.InfoCaixa.Coo = coo; v.InfoCaixa.PDV = 1; v.InfoCaixa.CodLoja = 1; v.InfoCaixa.CodOper = 1; v.InfoCaixa.CodMovimento = 100;
            v.InfoCaixa.DtHrAtual = Dia.AddMinutes(coo); v.InfoCaixa.DtMovto = Dia.Date; v.InfoCaixa.NumeroSerieEcf = "900000001";
            v.ItensCupom.AddRange(itens);
            // Amount due and amount paid both equal the item sum, e.g. 2×5 + 1×6.5 = 16.5 for
            // VendaAPrazo.
            v.Valores.Pagar = v.Valores.Pago = itens.Sum(i => i.VlrTotal);
            return v;
        }

        // Cliente 1: 2 refrigerantes e 1 salgado, 10 em dinheiro e 6,50 a prazo.
        private static _VendaPDV VendaAPrazo(int coo)
        {
            var v = Venda(coo, Item(Refri, 2, 5), Item(Salgado, 1, 6.5m));
            v.InfoVenda.DadosCliente.CodCli = 1;
            v.FormasList.Add(new _FormaPGTO { CodForma = 1, ValorForma = 10 });
            v.FormasList.Add(new _FormaPGTO { CodForma = 4, ValorForma = 6.5m });
            v.FinancList.Add(new _Financeiro { Aberto = true, CodFormaPgto = 4, VlrTit = 6.5m, DtVenc = Dia.AddDays(30) });
            v.Observacoes.Observacao = "entregar no balcao";
            return v;
        }

        /// <summary>
        /// Closing for PDV 1 whose totals match VendaAPrazo: 16.5 in sales, split into 10 in form 1
        /// and 6.5 in form 4.
        /// </summary>
        private static _FechamentoCaixa Fechamento()
        {
            var f = new _FechamentoCaixa { idPDV = 1, dtFechamento = Dia.Date.AddHours(18), dtMovto = Dia.Date, CodOperador = 1, TotalVendas = 16.5m };
            f.Formas.Add(new _FormasFechamento { CodForma = 1, Descricao = "DINHEIRO", VlrForma = 10, VlrInformado = 10 });
            f.Formas.Add(new _FormasFechamento { CodForma = 4, Descricao = "A PRAZO", VlrForma = 6.5m, VlrInformado = 6.5m });
            f.ItensFechamento.Add(new _ItemFechamentoCaixa { IDRef = 1, Tipo = "P", QtdVendido = 2, QtdInformado = 2 });
            f.ItemVendidosFechamento.Add(new _ItemVendidosFechamentoCaixa { CODPROD = 1, QUANTIDADE = 2, ESTOQUEATUALFECHAMENTO = 98 });
            return f;
        }

        private void Gravar(string arquivo, object obj)
        {
            // Files go to the folder root, where the cycle picks them up by extension (.vda, .cnc,
            // .fec, .map).
            Srl.Serialize(Path.Combine(pasta, arquivo), obj, SerializeFormats.Binary);
        }

        private string[] Arquivos(string subpasta)
        {
            // Names are sorted so the arrays compare in the same order on every run.
            return Directory.GetFiles(Path.Combine(pasta, subpasta)).Select(Path.GetFileName).OrderBy(a => a).ToArray();
        }

        private string Linhas(string sql)
        {
            // Rows are joined by "|" and columns by ":". Dates are cut to the minute and other
            // values use invariant culture, so a decimal prints as 6.5000 rather than with a
            // comma.
            return string.Join("|", db.AsDataset(sql).Tables[0].Rows.Cast<DataRow>().Select(r => string.Join(":",
                r.ItemArray.Select(c => c is DateTime ? ((DateTime)c).ToString("yyyy-MM-dd HH:mm") : Convert.ToString(c, CultureInfo.InvariantCulture)))));
        }

        [Fact]
        public void VendasGravamItensPagamentosFinanceiroObservacaoPedidoEBaixamEstoqueComComposicao()
        {
            // Order-linked sale: 2 Combo at 10 plus 1 Refri at 5 gives 25, all paid in form 2 with
            // a cheque title.
            var pedido = Venda(102, Item(Combo, 2, 10), Item(Refri, 1, 5));
            pedido.ItensCupom[1].CodComanda = 12; pedido.ItensCupom[1].CodPedido = 55; pedido.ItensCupom[1].Flags.CartaoPromocao = true;
            pedido.InfoVenda.CodPedidos.Add(new Pedido { CodPedido = 55 });
            pedido.FormasList.Add(new _FormaPGTO { CodForma = 2, ValorForma = 25 });
            pedido.FinancList.Add(new _Financeiro { CodFormaPgto = 2, VlrTit = 25, DtVenc = Dia, Banco = 1, NrCheque = "000123" });
            // Crédito de consórcio (plano da administradora com SUP_ID 594): plano e centro da administradora, operação da forma.
            pedido.FinancList.Add(new _Financeiro { TipoTrans = _Financeiro._TipoTrans.Credito, IDAdministradora = 1, Aberto = true, CodFormaPgto = 3, VlrTit = 2, DtVenc = Dia });
            Assert.True(db.ToModify("INSERT INTO PLANO_CONTAS VALUES (2, 'CONSORCIO', 594); INSERT INTO CDADMINISTRADORAS (CODADMINISTRADORA, NOME, CODPLANOCONTAPAGAR, CODCENTROCUSTOPAGAR) VALUES (1, 'CONSORCIO', 2, 1)"), db.LastError);
            Gravar("pdv1_101.vda", VendaAPrazo(101));
            Gravar("pdv1_102.vda", pedido);
            Ciclo();

            // GetFiles does not recurse, so this checks that every file at the root was consumed;
            // files kept aside sit in subfolders.
            Assert.Empty(Directory.GetFiles(pasta));
            Assert.Contains(Functions2.listaProcessos, l => l.EndsWith("[ VDA ] [ PROCESSADO ]  pdv1_101.vda"));
            Assert.Contains(Functions2.listaProcessos, l => l.EndsWith("[ VDA ] [ PROCESSADO ]  pdv1_102.vda"));
            // Sale 102 has no client, so CODCLI reads 0; the totals are 16.5 and 25.
            Assert.Equal("101:1:2024-03-15 10:41:16.5000|102:0:2024-03-15 10:42:25.0000", Linhas("SELECT COO, CODCLI, DHEMISSAO, VLRTOTAL FROM VDAPDV ORDER BY COO"));
            Assert.Equal("7891000000014:1:2.5000:060|7891000000021:1:3.0000:000", Linhas("SELECT CODBARRA, CODGENERO, PRECOCUSTO, CSTICMS FROM VDAPDVITEM I JOIN VDAPDV V USING (IDVDAPDV) WHERE COO = 101 ORDER BY 1"));
            // Order, command and promotion-card flags are stored only on the Refri item that
            // carried them; the Combo item gets 0, 0 and N.
            Assert.Equal("7891000000014:55:12:S|7891000000038:0:0:N", Linhas("SELECT CODBARRA, COD_PEDIDO, COD_COMANDA, CARTAO_PROMOCAO FROM VDAPDVITEM I JOIN VDAPDV V USING (IDVDAPDV) WHERE COO = 102 ORDER BY 1"));
            Assert.Equal("101:1:10.0000|101:4:6.5000|102:2:25.0000", Linhas("SELECT COO, CODFORMA, VLRFORMAPGTO FROM VDAFORMAPGTO JOIN VDAPDV USING (IDVDAPDV) ORDER BY 1, 2"));
            // Sale 101 leaves its open 6.5 title; sale 102 leaves the open consortium credit of 2
            // (AB) and the 25 cheque title, which was not flagged Aberto and is stored as BT.
            Assert.Equal("101:1:AB:6.5000|102:0:AB:2.0000|102:0:BT:25.0000", Linhas("SELECT COO, L.CODCLI, STATUS, VLRTITULO FROM LANC_FIN L JOIN VDAPDV V ON V.IDVDAPDV = L.IDREF AND IDLANCTELAS = 'C' ORDER BY 1, 3"));
            Assert.Equal("1:2", Linhas("SELECT CODOPERACAO, IDPLANOCONTAS FROM LANC_FIN JOIN LANC_FIN_RATEIOS USING (IDLANCFIN) WHERE TIPOTRANS = 'D'"));
            Assert.Equal("186.5000", Linhas("SELECT SALDO FROM CDCLIENTES WHERE CODCLI = 1"));
            Assert.Equal("000123:25.0000", Linhas("SELECT NRCHEQUE, SALDO FROM LANC_CHEQUES, CDCONTACORR"));
            // The observation is stored upper-cased, and VDAIMPORTACAO links sale 102 to order 55.
            Assert.Equal("101:ENTREGAR NO BALCAO|102:1:55", Linhas("SELECT COO, OBSERVACAO FROM VDA_OBSERVACAO JOIN VDAPDV USING (IDVDAPDV)") + "|" +
                                                            Linhas("SELECT COO, IDTELAS, IDREF FROM VDAIMPORTACAO JOIN VDAPDV USING (IDVDAPDV)"));
            // Stock starts at 100 and 50 (see the cancellation test). Refri loses 2 + 1 + 2 Combo
            // × 1 = 5, giving 95. Salgado loses 1 + 2 Combo × 2 = 5, giving 45. Combo itself stays
            // at 0.
            Assert.Equal("7891000000014:95.0000|7891000000021:45.0000|7891000000038:0.0000", Linhas("SELECT CODBARRA, ESTOATU FROM CDPRODUTOS ORDER BY 1"));
            // The exits (S) are recorded against the components only, each summing to the 5 units
            // above.
            Assert.Equal("7891000000014:S:5.0000|7891000000021:S:5.0000", Linhas("SELECT CODBARRA, TIPO, SUM(QTDE) FROM MOVESTOQUE GROUP BY 1, 2 ORDER BY 1"));
        }

        [Fact]
        public void CancelamentoMarcaVendaCanceladaDevolveEstoqueETiraFinanceiro()
        {
            Gravar("pdv1_101.vda", VendaAPrazo(101));
            // Cancellation of COO 101 from PDV 1; both files are written before one cycle handles
            // them.
            Gravar("pdv1_101.cnc", new CancelRecord { Coo = 101, PDV = 1, Tipo = 1, codOper = 1, DtMovto = Dia.Date, DataHoraCanc = Dia.AddHours(2) });
            Ciclo();

            Assert.Empty(Directory.GetFiles(pasta));
            Assert.Contains(Functions2.listaProcessos, l => l.EndsWith("[ CNC ] [ PROCESSADO ] pdv1_101.cnc"));
            // The sale header and both of its items are flagged as cancelled.
            Assert.Equal("S:S|S", Linhas("SELECT CANCELADO FROM VDAPDV") + ":" + Linhas("SELECT CANCELADO FROM VDAPDVITEM"));
            // Stock returns to 100 and 50, undoing the 2 Refri and 1 Salgado of the sale through
            // entry (E) movements.
            Assert.Equal("7891000000014:100.0000|7891000000021:50.0000", Linhas("SELECT CODBARRA, ESTOATU FROM CDPRODUTOS WHERE CODBARRA <> '" + Combo + "' ORDER BY 1"));
            Assert.Equal("7891000000014:E:2.0000|7891000000021:E:1.0000", Linhas("SELECT CODBARRA, TIPO, QTDE FROM MOVESTOQUE WHERE TIPO = 'E' ORDER BY 1"));
            Assert.Equal("0", Linhas("SELECT COUNT(*) FROM LANC_FIN WHERE IDLANCTELAS = 'C'"));
        }

        [Fact]
        public void FechamentoGravaTabelasConsolidaComAsVendasERepetidoEDuplicidade()
        {
            Gravar("pdv1_101.vda", VendaAPrazo(101));
            Gravar("pdv1.fec", Fechamento());
            Ciclo();

            Assert.Contains(Functions2.listaProcessos, l => l.EndsWith("[ FEC ] [ PROCESSADO ] pdv1.fec"));
            Assert.Equal("1:2024-03-15 18:00:2024-03-15 00:00:16.5000", Linhas("SELECT PDV, DTFECHAMENTO, DTMOVTO, VLRTOTALVENDAS FROM FECHAMENTOCAIXA"));
            Assert.Equal("A PRAZO:6.5000|DINHEIRO:10.0000", Linhas("SELECT DESCRICAO, VLRFORMA FROM FORMASFECHAMENTOCAIXA ORDER BY 1"));
            Assert.Equal("P:1:2.0000|1:2.0000:98.0000", Linhas("SELECT TIPOFECHAMENTO, IDREF, QTDEVENDIDO FROM ITEMFECHAMENTOCAIXA") + "|" +
                                                       Linhas("SELECT CODPROD, QUANTIDADE, ESTOQUEATUALFECHAMENTO FROM FECHAMENTOCAIXAITENSVENDIDOS"));

            int id = db.SQL("SELECT IDFECHAMENTO FROM FECHAMENTOCAIXA").ToInt();
            // Consolidation by closing id joins the closing with the sales of that day and PDV,
            // giving per-product quantities 2 for Refri and 1 for Salgado from sale 101.
            DataSet ds = new blFechamentoCaixa(new InternalSolusService { Db = db, Dbu = new dbUtils(db) }).ConsolidarDadosById(id);
            Assert.Equal(new[] { Refri + " 2.0000", Salgado + " 1.0000" }, ds.Tables["pdv_fechamento_produto"].Rows.Cast<DataRow>()
                .Select(r => string.Format(CultureInfo.InvariantCulture, "{0} {1}", r["CODBARRA"], r["TOTALQTDE"])).OrderBy(s => s).ToArray());

            // Sending the same closing again is rejected as a duplicate keyed by PDV, closing time
            // and operator; the file is moved to NaoProcessados and the table still holds one row.
            Gravar("pdv1.fec", Fechamento());
            Ciclo();
            Assert.Equal(new[] { "pdv1.fec" }, Arquivos("NaoProcessados"));
            Assert.Contains(Functions2.listaErros, l => l.EndsWith("[ FEC ] [ DUPLICIDADE => PDV 1 DTFECHAMENTO 15/03/2024 18:00:00 OPERADOR 1 ]"));
            Assert.Equal("1", Linhas("SELECT COUNT(*) FROM FECHAMENTOCAIXA"));
        }

        [Fact]
        public void MapaResumoGravaERepetidoEDuplicidade()
        {
            var mapa = new MapaResumo { PDV = 1, Data = Dia.Date, NrECF = 1, NrReducoes = 7, CoInicial = 101, CoFinal = 102, GTTotal = 1041.5m };
            mapa.Total.Bruto = mapa.Total.Liquido = 41.5m;
            Gravar("pdv1.map", mapa);
            Ciclo();
            Assert.Contains(Functions2.listaProcessos, l => l.EndsWith("[ MP ] [ PROCESSADO ] pdv1.map"));
            Assert.Equal("2024-03-15 00:00:1:1:7:101:102:41.5000:N", Linhas("SELECT DTMAPA, PDV, NRECF, NRREDUC, COOINICIAL, COOFINAL, TOTLIQ, ENVIADO FROM CDMAPARESUMO"));

            // Restarting reloads from the database before the resend, so the duplicate below is
            // caught against the stored map rather than only what the first pass kept.
            Iniciar();
            Gravar("pdv1.map", mapa);
            Ciclo();
            Assert.Equal(new[] { "pdv1.map" }, Arquivos("NaoProcessados"));
            // A map duplicate is keyed by PDV, map date and ECF number.
            Assert.Contains(Functions2.listaErros, l => l.EndsWith("[ MAP ] [ DUPLICIDADE => PDV 1 DTMAPA 2024-03-15 NRECF 1 ]"));
            Assert.Equal("1", Linhas("SELECT COUNT(*) FROM CDMAPARESUMO"));
        }

        [Fact]
        public void VendaRepetidaCodigoDesconhecidoVersaoNovaOuIlegivelNaoEntram()
        {
            Gravar("pdv1_101.vda", VendaAPrazo(101));
            Ciclo();
            // Restart, then one pass with four bad files: a repeat of 101, an unknown barcode, a
            // newer package version and a text file that does not deserialize.
            Iniciar();
            Gravar("pdv1_101.vda", VendaAPrazo(101));
            Gravar("pdv1_103.vda", Venda(103, Item(Refri, 1, 5), Item("7890000009999", 1, 3)));
            var nova = Venda(104, Item(Refri, 1, 5));
            nova.InfoVenda.LastUpdateSql = 2;
            Gravar("pdv1_104.vda", nova);
            File.WriteAllText(Path.Combine(pasta, "pdv1_105.vda"), "isto não é uma venda");
            string naoSincronizados = Path.Combine(Directory.GetCurrentDirectory(), "ItensNaoSincronizados.txt");
            // The report file is removed first so its content after the cycle reflects this pass
            // only.
            File.Delete(naoSincronizados);
            Ciclo();

            // Rejected but readable sales go to NaoProcessados; the unreadable one goes to lixo
            // with the NULO message.
            Assert.Equal(new[] { "pdv1_101.vda", "pdv1_103.vda", "pdv1_104.vda" }, Arquivos("NaoProcessados"));
            Assert.Equal(new[] { "pdv1_105.vda" }, Arquivos("lixo"));
            Assert.Equal("7890000009999", File.ReadAllText(naoSincronizados).Trim());
            Assert.Contains(Functions2.listaErros, l => l.EndsWith("[ VDA ] [ DUPLICIDADE => PDV 1 DTEMISSAO 2024-03-15 10:41:00 COO 101 TIPO 1 ECF 900000001 ]"));
            Assert.Contains(Functions2.listaErros, l => l.EndsWith("[ VDA ] [ CÓD. BARRA INVÁLIDO --> 7890000009999 ]"));
            Assert.Contains(Functions2.listaErros, l => l.EndsWith("[ VDA ] [ VERSÃO DO PACOTE (2) INCOMPATÍVEL COM ESTA VERSÃO DO STV (1) ]"));
            Assert.Contains(Functions2.listaErros, l => l.EndsWith("[ VDA ] [ NULO ]  pdv1_105.vda"));
            // Only sale 101 with its two items exists; sale 103 was refused as a whole even though
            // its Refri item was valid.
            Assert.Equal("1:2", Linhas("SELECT COUNT(DISTINCT V.IDVDAPDV), COUNT(*) FROM VDAPDV V JOIN VDAPDVITEM USING (IDVDAPDV)"));
            // 98 = 100 − 2 from sale 101 only, so no rejected sale moved stock.
            Assert.Equal("98.0000", Linhas("SELECT ESTOATU FROM CDPRODUTOS WHERE CODBARRA = '" + Refri + "'"));

            // Erro do banco ao validar os itens: a venda fica na pasta para a próxima passada e o erro aparece.
            db.ToModify("ALTER TABLE CDPRODUTOS RENAME COLUMN SERVICO TO SERVICO_FORA");
            Gravar("pdv1_106.vda", Venda(106, Item(Refri, 1, 5)));
            Ciclo();
            // On a database error the file stays at the root, unlike the rejections above, which
            // move it to a subfolder.
            Assert.True(File.Exists(Path.Combine(pasta, "pdv1_106.vda")));
            Assert.Contains(Functions2.listaErros, l => l.EndsWith("[ VDA ] [ NÃO PROCESSADO ]  pdv1_106.vda"));
        }

        [Fact]
        public void GravacaoQueFalhaDeixaInfEReprocessarDesfazAParcialEImporta()
        {
            // With the apportionment table missing, writing the sale fails part-way.
            db.ToModify("RENAME TABLE LANC_FIN_RATEIOS TO RATEIOS_FORA");
            Gravar("pdv1_101.vda", VendaAPrazo(101));
            Ciclo();
            // The failed write leaves an .inf file next to the sale in NaoProcessados, while the
            // VDAPDV header already inserted remains.
            Assert.Equal(new[] { "pdv1_101.inf", "pdv1_101.vda" }, Arquivos("NaoProcessados"));
            Assert.Contains(Functions2.listaErros, l => l.EndsWith("[ VDA ] [ ERRO AO GRAVAR AS INFORMAÇÕES ]"));
            Assert.Equal("1", Linhas("SELECT COUNT(*) FROM VDAPDV"));

            db.ToModify("RENAME TABLE RATEIOS_FORA TO LANC_FIN_RATEIOS");
            // MoverArquivosNaoProcessados removes the partial header (count back to 0) and puts
            // the .vda back at the root for the next cycle.
            Functions2.MoverArquivosNaoProcessados();
            Assert.Equal("0", Linhas("SELECT COUNT(*) FROM VDAPDV"));
            Assert.True(File.Exists(Path.Combine(pasta, "pdv1_101.vda")));

            Ciclo();
            Assert.Contains(Functions2.listaProcessos, l => l.EndsWith("[ VDA ] [ PROCESSADO ]  pdv1_101.vda"));
            // After the retry: one sale, two items, one observation, one apportionment and one
            // client title, with no leftovers from the failed attempt.
            Assert.Equal("1:2:1:1:1", string.Join(":", new[] { "VDAPDV", "VDAPDVITEM", "VDA_OBSERVACAO", "LANC_FIN_RATEIOS" }.Select(t => Linhas("SELECT COUNT(*) FROM " + t)))
                + ":" + Linhas("SELECT COUNT(*) FROM LANC_FIN WHERE IDLANCTELAS = 'C'"));

            // Título pago cujo movimento da conta corrente não grava: a venda não entra e não sobra financeiro.
            db.ToModify("RENAME TABLE LANC_CONTAS TO CONTAS_FORA");
            var paga = Venda(102, Item(Refri, 1, 5));
            paga.FinancList.Add(new _Financeiro { CodFormaPgto = 1, VlrTit = 5, DtVenc = Dia });
            Gravar("pdv1_102.vda", paga);
            Ciclo();
            Assert.Equal(new[] { "pdv1_102.inf", "pdv1_102.vda" }, Arquivos("NaoProcessados"));
            // Sale 102 writes nothing, and the counts stay at sale 101's single header and single
            // title.
            Assert.Equal("1:1", Linhas("SELECT COUNT(*) FROM VDAPDV") + ":" + Linhas("SELECT COUNT(*) FROM LANC_FIN WHERE IDLANCTELAS = 'C'"));
        }

        [Fact]
        public void VendaDeTreinamentoQueNaoAtualizaVaiParaNaoProcessadosEDepoisAtualiza()
        {
            // A training row with COO 0, TIPO 0 and ID_EXTERNO 7 exists beforehand. Renaming
            // AMBIENTE makes the import of the matching sale fail.
            Assert.True(db.ToModify("INSERT INTO VDAPDV (CODPDV, COO, TIPO, ID_EXTERNO, DTMOVTO) VALUES (1, 0, 0, 7, '2024-03-15');" +
                "ALTER TABLE VDAPDV RENAME COLUMN AMBIENTE TO AMBIENTE_FORA"), db.LastError);
            var treino = Venda(101, Item(Refri, 1, 5));
            // The incoming sale carries the same external id 7, so it is matched to the existing
            // training row.
            treino.InfoVenda.Id_Externo = 7;
            Gravar("pdv1_101.vda", treino);
            Ciclo();
            Assert.Equal(new[] { "pdv1_101.vda" }, Arquivos("NaoProcessados"));
            Assert.Contains(Functions2.listaErros, l => l.EndsWith("[ VDA ] [ NÃO PROCESSADO ]  pdv1_101.vda"));

            db.ToModify("ALTER TABLE VDAPDV RENAME COLUMN AMBIENTE_FORA TO AMBIENTE");
            Functions2.MoverArquivosNaoProcessados();
            Ciclo();
            Assert.Empty(Directory.GetFiles(pasta));
            // The training row was updated in place to COO 101 and TIPO 1 instead of a second row
            // being inserted.
            Assert.Equal("101:1:7", Linhas("SELECT COO, TIPO, ID_EXTERNO FROM VDAPDV"));
        }
    }
}
