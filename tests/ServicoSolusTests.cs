/*
 * Integration tests for the service that sends company, user and cash-closing data to the web
 * service. Each test creates its own database through Banco.Novo and seeds one cash closing with
 * Fechamento. The first test starts the web service and the service executable as separate
 * processes, calls the service over net.tcp and reads back the XML files the web service saved.
 * The other tests call blFechamentoCaixa directly to check the pending-closing rule and the
 * consolidated figures.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.Threading;
using Draberix.Database;
using Draberix.Solus.Service;
using Draberix.Solus.Service.Controle;
using Draberix.Solus.Service.Controllers;
using Xunit;

namespace Testes
{
    public class ServicoSolusTests
    {
        private const string Cnpj = "99888777000166";
        /// <summary>
        /// Each test instance gets its own connection to a database created for this class, so the
        /// inserts made by Fechamento start from the seeded data.
        /// </summary>
        private readonly DatabaseConnection db = Banco.Novo("teste_servico_solus");

        // Fechamento do PDV (abertura 08:00, fecha 18:00): venda de 31, sangria de 40, mesas 5 (duas vezes) e 7 pagas, mesa 9 paga depois.
        private int Fechamento(int pdv)
        {
            // Every '#' is replaced by the PDV number, so one call seeds a whole closing for that
            // PDV. The items come from a cross join with CDPRODUTOS: CODPROD 1 gets 10 and any
            // other product gets 21. The tests expect exactly two products, so 10 + 21 = 31, which
            // equals movement 100 and VLRTOTALVENDAS. Movement 102 (40) gets the observation and
            // matches VLRTOTALSANGRIA. Of the comandas, the ones with STATUS 2 closed before 18:00
            // are 30 + 20 + 25 + 15 = 90. The STATUS 0 row (6.5) is the cancelled product, and
            // table 9 closes at 19:00.
            Assert.True(db.ToModify(("INSERT INTO FECHAMENTOCAIXA (PDV, DTFECHAMENTO, DTMOVTO, VLRTOTALVENDAS, VLRTOTALSANGRIA, CODOPER) VALUES (#, '2024-03-15 18:00', '2024-03-15', 31, 40, 1);" +
                "INSERT INTO VDAPDV (CODPDV, CODOPER, CODMOVIMENTO, DHEMISSAO, DTMOVTO, VLRTOTAL) VALUES (#, 1, 101, '2024-03-15 08:00', '2024-03-15', 100), " +
                "(#, 1, 100, '2024-03-15 09:00', '2024-03-15', 31), (#, 1, 102, '2024-03-15 12:00', '2024-03-15', 40);" +
                "INSERT INTO VDAPDVITEM (IDVDAPDV, CODBARRA, CODGENERO, CODGRUPO, CODSUBGRUPO, CODVENDEDOR, QTDE, TOTALITEM) SELECT IDVDAPDV, CODBARRA, 1, 1, 1, 1, " +
                "IF(CODPROD = 1, 2, 3), IF(CODPROD = 1, 10, 21) FROM VDAPDV, CDPRODUTOS WHERE CODMOVIMENTO = 100 AND CODPDV = #;" +
                "INSERT INTO VDA_OBSERVACAO (IDVDAPDV, OBSERVACAO) SELECT IDVDAPDV, 'PAGAMENTO FORNECEDOR' FROM VDAPDV WHERE CODMOVIMENTO = 102 AND CODPDV = #;" +
                "INSERT INTO CMTCOMANDAVDA (CODPDV, CODCOMANDA, IDPDV, STATUS, NRPESSOAS, HRPERMANENCIA, VLRTOTAL, CODBARRA, CODVENDEDOR, DTFECHAMENTO, HRFECHAMENTO) VALUES " +
                "(#, 5, 11, 2, 2, '01:00', 30, '7891000000014', 1, '2024-03-15', '13:00'), (#, 5, 11, 2, 2, '01:00', 20, '7891000000021', 1, '2024-03-15', '13:00'), " +
                "(#, 7, 12, 2, 3, '00:30', 25, '7891000000014', 1, '2024-03-15', '14:00'), (#, 5, 13, 2, 1, '01:00', 15, '7891000000014', 1, '2024-03-15', '16:00'), " +
                "(#, 5, 13, 0, 1, NULL, 6.5, '7891000000021', 1, '2024-03-15', '16:00'), (#, 9, 14, 2, 4, '02:00', 99, '7891000000014', 1, '2024-03-15', '19:00')").Replace("#", pdv.ToString())), db.LastError);
            // The newest id is returned, which is the closing just inserted by this call.
            return db.SQL("SELECT MAX(IDFECHAMENTO) FROM FECHAMENTOCAIXA").ToInt();
        }

        [Fact]
        public void ServicoEnviaEmpresaUsuariosEFechamentoAoWebServiceEMarcaProcessado()
        {
            // Starts one second in the past so that files stamped within the starting second still
            // pass the >= filter in recebidos.
            DateTime inicio = DateTime.Now.AddSeconds(-1);
            string pasta = Environment.GetEnvironmentVariable("SOLUSWEBSERVICE_PASTA") ?? "/tmp/soluswebservice";
            // Matches files of one kind (the prefix) for this CNPJ, and only files written since
            // inicio, so files from earlier runs in the same folder are ignored.
            Func<string, string[]> recebidos = m => Directory.GetFiles(pasta, m + "*_" + Cnpj + "_*.xml").Where(a => File.GetLastWriteTime(a) >= inicio).ToArray();
            // Single throws if there is no file or more than one, so each kind must have been
            // received exactly once.
            Func<string, DataSet> ler = m => { var ds = new DataSet(); ds.ReadXml(recebidos(m).Single()); return ds; };
            bool subiu = false;
            // The WSDL request fails when nothing is listening yet. In that case subiu records
            // that this test brought the server up and must stop it in the finally block.
            try { new WebClient().DownloadString("http://127.0.0.1:8580/Service.asmx?wsdl"); } catch (WebException) { subiu = true; }
            // The start script is run every time and must exit with 0 before the test goes on.
            var standIn = Process.Start(new ProcessStartInfo("bash", Path.Combine(Banco.Raiz, "stubs/SolusWebService/start.sh")) { UseShellExecute = false });
            standIn.WaitForExit();
            Assert.Equal(0, standIn.ExitCode);
            // The CNPJ is set on the company so the file names produced by the web service can be
            // matched by recebidos.
            db.ToModify("UPDATE EMPRESA SET CNPJ = '" + Cnpj + "'");
            int id = Fechamento(1);
            var servico = Process.Start(new ProcessStartInfo("mono", "Draberix.Solus.Service.exe")
                { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = Path.Combine(Banco.Raiz, "002_Codigofonte/bin/Debug/net48") });
            try
            {
                // The first output line is read to wait until the service reports that it is
                // listening, before its address is used.
                Assert.Contains("atendendo em", servico.StandardOutput.ReadLine());
                string endereco = db.SQL("SELECT ENDERECO_HOST_SERVICO FROM PARAM_GERAL").ToString();
                Exception erro = null;
                // Numa thread só para a chamada: no mono o cliente WCF deixa na thread um TransactionScope concluído que faz o MySqlConnector falhar depois.
                var chamada = new Thread(() =>
                {
                    try
                    {
                        // The endpoint address is read from PARAM_GERAL, the same parameter the
                        // service uses.
                        var factory = new ChannelFactory<ISolusService>(new NetTcpBinding(), endereco);
                        // This TimeSpan is 10,000 ticks, that is one millisecond.
                        factory.Open(new TimeSpan(10000));
                        factory.CreateChannel().ExecutarComando(db.ConnectionParams, Cnpj, ComandoServico.FechamentoCaixa, id);
                        factory.Close();
                    }
                    catch (Exception ex) { erro = ex; }
                });
                chamada.Start();
                // Join waits for the call to finish; any exception inside the thread is kept in
                // erro and asserted here, because it would not reach the test otherwise.
                chamada.Join();
                Assert.Null(erro);
                // The processed flag is set asynchronously, so it is polled once per second for up
                // to 70 seconds.
                for (int i = 0; i < 70 && db.SQL("SELECT PROCESSADO_SOLUSWEBSERVICE FROM FECHAMENTOCAIXA WHERE IDFECHAMENTO = " + id).ToString() != "S"; i++) Thread.Sleep(1000);
                Assert.Equal("S", db.SQL("SELECT PROCESSADO_SOLUSWEBSERVICE FROM FECHAMENTOCAIXA WHERE IDFECHAMENTO = " + id).ToString());

                Assert.Equal("EMPRESA DEMONSTRACAO LTDA", ler("ProcessarDadosEmpresa").Tables["cad_empresa"].Rows.Cast<DataRow>().Single()["RAZAOSOCIAL"]);
                Assert.Equal(new object[] { "ADMIN" }, ler("ProcessarDadosUsuarios").Tables["cad_usuario"].Rows.Cast<DataRow>().Select(r => r["USER_NAME"]));
                DataSet f = ler("ProcessarDadosFechamentoCaixa");
                Assert.Equal(id, f.Tables["pdv_fechamento_caixa"].Rows[0]["IDFECHAMENTO"]);
                Assert.Equal("OPERADOR DE CAIXA", f.Tables["pdv_fechamento_caixa"].Rows[0]["NOMEOPER"]);
                // The expected opening time is the 08:00 emission of the earliest sale row,
                // movement 101.
                Assert.Equal(new DateTime(2024, 3, 15, 8, 0, 0), f.Tables["pdv_fechamento_caixa"].Rows[0]["DTABERTURA"]);
                Assert.Equal(new[] { "REFRIGERANTE LATA 350ML:10", "SALGADO ASSADO:21" }, f.Tables["pdv_fechamento_produto"].Rows.Cast<DataRow>()
                    .Select(r => r["DESCRICAO_PRODUTO"] + ":" + Convert.ToDecimal(r["TOTALITEM"]).ToString("0")).OrderBy(s => s));
                Assert.Equal(31m, Convert.ToDecimal(f.Tables["pdv_fechamento_venda_comissao"].Rows.Cast<DataRow>().Single()["TOTALITEM"]));
                Assert.Equal("PAGAMENTO FORNECEDOR", f.Tables["pdv_fechamento_sangria"].Rows.Cast<DataRow>().Single()["OBSERVACAO"]);
                Assert.Equal(40m, Convert.ToDecimal(f.Tables["pdv_fechamento_sangria"].Rows[0]["VLRTOTAL"]));
                // Three tables are paid in the period: IDPDV 11 (two rows of table 5), 12 and 13.
                // Table 9 at 19:00 falls after the 18:00 close.
                Assert.Equal(3, f.Tables["pdv_fechamento_comanda"].Rows[0]["qtd_total_mesas_pagas"]);
                // 30 + 20 + 25 + 15 = 90. The 99 of table 9 and the cancelled 6.5 are left out.
                Assert.Equal(90m, f.Tables["pdv_fechamento_comanda"].Rows[0]["vlr_total_mesas_pagas"]);
                Assert.Equal(6.5m, Convert.ToDecimal(f.Tables["pdv_fechamento_comanda_produto_cancelado"].Rows.Cast<DataRow>().Single()["VLRTOTAL"]));

                // Sem USA_SOLUS_SERVICE nada vai ao web service; com um id que não existe só empresa e usuários vão e nada é marcado.
                inicio = DateTime.Now;
                db.ToModify("UPDATE FECHAMENTOCAIXA SET PROCESSADO_SOLUSWEBSERVICE = 'N'; UPDATE PARAM_GERAL SET USA_SOLUS_SERVICE = 'N'");
                // Runs the command in-process, without the WCF channel, so the parameter change
                // takes effect on the same database.
                new InternalSolusService().ExecutarComandoGeral(new ServiceProcess(db.ConnectionParams, Cnpj, ComandoServico.FechamentoCaixa, id));
                Assert.Equal("N", db.SQL("SELECT PROCESSADO_SOLUSWEBSERVICE FROM FECHAMENTOCAIXA WHERE IDFECHAMENTO = " + id).ToString());
                // The common prefix covers all three kinds of file.
                Assert.Empty(recebidos("ProcessarDados"));
                db.ToModify("UPDATE PARAM_GERAL SET USA_SOLUS_SERVICE = 'S'");
                new InternalSolusService().ExecutarComandoGeral(new ServiceProcess(db.ConnectionParams, Cnpj, ComandoServico.FechamentoCaixa, id + 1));
                Assert.Equal("N", db.SQL("SELECT PROCESSADO_SOLUSWEBSERVICE FROM FECHAMENTOCAIXA WHERE IDFECHAMENTO = " + id).ToString());
                Assert.Single(recebidos("ProcessarDadosEmpresa"));
                Assert.Empty(recebidos("ProcessarDadosFechamentoCaixa"));
            }
            finally
            {
                // The service process is killed even if an assertion failed, so it does not keep
                // the port for the next run.
                servico.Kill();
                // The web server is stopped only when this test found it down and started it.
                if (subiu) Process.Start("bash", "-c \"kill $(cat /tmp/soluswebservice-nginx/nginx.pid /tmp/soluswebservice-nginx/fastcgi.pid)\"").WaitForExit();
            }
        }

        [Fact]
        public void TodosProcessadosSoQuandoOsPdvsInstaladosFecharamEOUnicoPendenteEEste()
        {
            // The business object works on this test's database through InternalSolusService,
            // without any network call.
            var bl = new blFechamentoCaixa(new InternalSolusService { Db = db, Dbu = new dbUtils(db) });
            int pdv1 = Fechamento(1);
            // With only PDV 1 closed, the result is false.
            Assert.False(bl.IsTodosFechamentosProcessados(pdv1));
            int pdv2 = Fechamento(2);
            // PDV 2 has closed but is still unprocessed, so the result stays false.
            Assert.False(bl.IsTodosFechamentosProcessados(pdv1));
            db.ToModify("UPDATE FECHAMENTOCAIXA SET PROCESSADO_SOLUSWEBSERVICE = 'S' WHERE IDFECHAMENTO = " + pdv2);
            // Once the other closing is processed, the one asked about is the only pending one,
            // and the result is true.
            Assert.True(bl.IsTodosFechamentosProcessados(pdv1));
            // For pdv2 the other closing, pdv1, is still pending, so the result is false.
            Assert.False(bl.IsTodosFechamentosProcessados(pdv2));
            // An id with no closing gives false.
            Assert.False(bl.IsTodosFechamentosProcessados(pdv2 + 1));
            // Moving the other closing to the previous day makes it no longer count as closed for
            // this date, so pdv1 is false again.
            db.ToModify("UPDATE FECHAMENTOCAIXA SET DTMOVTO = '2024-03-14' WHERE IDFECHAMENTO = " + pdv2);
            Assert.False(bl.IsTodosFechamentosProcessados(pdv1));
        }

        [Fact]
        public void ConsolidaTabelasRelacionadasTicketsMediosEPermanenciaDasMesasPagasNoPeriodo()
        {
            int id = Fechamento(1);
            // Adds one difference by payment form and one by product to this closing, so the
            // difference tables get one row each.
            db.ToModify("INSERT INTO FORMASFECHAMENTOCAIXA (IDFECHAMENTO, VLRFORMA, DESCRICAO) VALUES (" + id + ", 31, 'DINHEIRO');" +
                "INSERT INTO ITEMFECHAMENTOCAIXA (IDFECHAMENTO, TIPOFECHAMENTO, IDREF, QTDEVENDIDO) VALUES (" + id + ", 'P', 1, 2)");
            var bl = new blFechamentoCaixa(new InternalSolusService { Db = db, Dbu = new dbUtils(db) });
            DataSet ds = bl.ConsolidarDadosById(id);
            DataRow c = ds.Tables["pdv_fechamento_comanda"].Rows[0];

            // Every table after the first is expected to be the child of one relation, in the same
            // order as the tables.
            Assert.Equal(ds.Tables.Cast<DataTable>().Skip(1).Select(t => t.TableName), ds.Relations.Cast<DataRelation>().Select(r => r.ChildTable.TableName));
            Assert.Equal(3, c["qtd_total_mesas_pagas"]);
            // People at the paid tables: 2 (IDPDV 11, counted once) + 3 + 1 = 6.
            Assert.Equal(6, c["qtd_total_pessoas_mesas_pagas"]);
            Assert.Equal(90m, c["vlr_total_mesas_pagas"]);
            // 90 / 3 tables = 30, and 90 / 6 people = 15.
            Assert.Equal(30m, c["vlr_ticket_medio_mesas"]);
            Assert.Equal(15m, c["vlr_ticket_medio_clientes"]);
            // Stay times 01:00 + 00:30 + 01:00 = 02:30, and the average is 150 min / 3 = 50 min.
            Assert.Equal("02:30:00", c["tempo_total_permanencia_mesas"]);
            Assert.Equal("00:50:00", c["tempo_medio_permanencia_mesas"]);
            // As diferenças do fechamento por forma e por item, como lista e no pacote.
            Assert.Equal(db.SQL("SELECT IDFORMAFECHAMENTOCAIXA FROM FORMASFECHAMENTOCAIXA").ToInt(), bl.dadosFechamento.GetListStructDiferencaFormasByFechamento(id).Single().IDFORMAFECHAMENTOCAIXA);
            Assert.Equal(db.SQL("SELECT IDITEMFECHAMENTO FROM ITEMFECHAMENTOCAIXA").ToInt(), bl.dadosFechamento.GetListStructDiferencaProdutosByFechamento(id).Single().IDITEMFECHAMENTO);
            Assert.Single(ds.Tables["pdv_fechamento_diferenca_forma"].Rows);
            Assert.Single(ds.Tables["pdv_fechamento_diferenca_item"].Rows);
        }

        [Fact]
        public void SemMesasPagasTicketsEPermanenciaFicamZerados()
        {
            int id = Fechamento(1);
            // Removing every comanda leaves no paid table, which is the zero-divisor case for the
            // averages.
            db.ToModify("DELETE FROM CMTCOMANDAVDA");
            var bl = new blFechamentoCaixa(new InternalSolusService { Db = db, Dbu = new dbUtils(db) });
            // Loads the closing into dadosFechamento.fechamento before the ticket getters are
            // called directly, without going through ConsolidarDadosById.
            bl.dadosFechamento.fechamento = bl.dadosFechamento.GetStructFechamentoById(id);

            Assert.Equal(0m, bl.GetVlrTicketMedioMesasPagas());
            Assert.Equal(0m, bl.GetVlrTicketMedioClienteMesa());
            DataRow c = bl.ConsolidarDadosById(id).Tables["pdv_fechamento_comanda"].Rows[0];
            Assert.Equal(0, c["qtd_total_mesas_pagas"]);
            Assert.Equal("00:00:00", c["tempo_medio_permanencia_mesas"]);
        }
    }
}
