/*
 * Integration tests of the STV transfer cycle. Each test builds a fresh teste_envio_pdv database
 * and an empty temp folder, then points CFG_STV at that folder. Ciclo runs the application's
 * startup and transfer. The tests then check the per-PDV files written there (prod, carga and
 * fix_bkp_rst) and the dates and flags left in CFG_STV and PARAM_PDV. Ciclo resets static state in
 * Start, DataManager and Functions2, so the tests rely on running one at a time.
 */
using System;
using System.IO;
using System.Linq;
using Draberix.Database;
using PdvSales;
using Xunit;

namespace Testes
{
    public class EnvioPdvTests
    {
        private const string Nome = "teste_envio_pdv";
        private readonly DatabaseConnection db = Banco.Novo(Nome);
        private readonly string pasta = Path.Combine(Path.GetTempPath(), Nome);

        // Cadastro alterado há dois dias e enviado ontem; os PDVs 1 e 2 estão instalados, o 3 não.
        public EnvioPdvTests()
        {
            // Deleting the folder first makes every file-existence check reflect only this test's
            // cycles.
            if (Directory.Exists(pasta)) Directory.Delete(pasta, true);
            Directory.CreateDirectory(pasta);
            // The last-send dates are yesterday, and the closing UPDATEs age every listed table,
            // including the product and client inserted just before, to two days ago. So only rows
            // later given a newer DTALTER count as changed. DTMANUTDBPDV at today keeps
            // maintenance from being due. With NO_BACKSLASH_ESCAPES, backslashes in the folder
            // path stay literal.
            Assert.True(db.ToModify("DELETE FROM CFG_STV; INSERT INTO CFG_STV (PASTA_SERVER, PROCESSAPROD, PROCESSADADO, DTMANUTDBPDV, DTULTIMOENVIOPROD, DTULTIMOENVIODADO) " +
                "VALUES ('" + pasta + "', 'S', 'S', CURDATE(), NOW() - INTERVAL 1 DAY, NOW() - INTERVAL 1 DAY);" +
                "INSERT INTO CDPRODUTOS (CODPROD, CODBARRA, DESCRICAO, UNIDADE, PRECOVENDA) VALUES (3, '7891000000038', 'AGUA MINERAL', 'UN', 3);" +
                "INSERT INTO CDCLIENTES (CODCLI, RAZAOSOCIAL, CPF) VALUES (2, 'CLIENTE ANTIGO', '98765432100');" +
                string.Concat(new[] { "CDPRODUTOS", "CDCLIENTES", "CDVENDEDORES", "CDOPERADORES", "CDFORMAPGTO", "CDCONDPGTO", "CDADMINISTRADORAS", "EMPRESA", "PARAM_PDV" }
                    .Select(t => "UPDATE " + t + " SET DTALTER = NOW() - INTERVAL 2 DAY;"))), db.LastError);
        }

        // Um ciclo como o STV faz ao conectar (sem supervisor: só os arquivos).
        private bool Ciclo()
        {
            // These serve as the application's arguments: server, database and port.
            Start.Args = new[] { "127.0.0.1", Nome, DatabaseConnection.Config("Porta") };
            // Clearing the cached connection makes ProcessoInicio connect to this test's database.
            DataManager.MainDatabase = null;
            // The form is created once and reused by later cycles.
            Functions2.Principal = Functions2.Principal ?? new frmPrincipal(false);
            Assert.True(Functions2.ProcessoInicio(true));
            // Cleared after startup so the transfer runs without a supervisor.
            DataManager.dbSupervisorPdv = null;
            return Functions2.ProcessoTransferencia();
        }

        private void AlteraDoisProdutosEUmCliente()
        {
            // A DTALTER one minute ago is later than yesterday's send, so products 1 and 2 (price
            // +1) and client 1 count as changed.
            Assert.True(db.ToModify("UPDATE CDPRODUTOS SET PRECOVENDA = PRECOVENDA + 1, DTALTER = NOW() - INTERVAL 1 MINUTE WHERE CODPROD IN (1, 2);" +
                "UPDATE CDCLIENTES SET RAZAOSOCIAL = 'CLIENTE NOVO', DTALTER = NOW() - INTERVAL 1 MINUTE WHERE CODCLI = 1"), db.LastError);
        }

        private string Arquivo(string nome) { return Path.Combine(pasta, nome); }

        /// <summary>
        /// DatabaseConnection.SQL turns a null column into DateTime.MinValue.
        /// </summary>
        private DateTime Data(string coluna) { return db.SQL("SELECT " + coluna + " FROM CFG_STV").ToDateTime(); }

        [Fact]
        public void ProdutosAlteradosVaoSoParaOsPdvsInstaladosUmaVez()
        {
            AlteraDoisProdutosEUmCliente();
            DateTime inicio = DateTime.Now.AddSeconds(-1);

            Assert.True(Ciclo());

            foreach (int pdv in new[] { 1, 2 })
                Assert.Equal(new[] { "1|7891000000014|REFRIGERANTE LATA 350ML|UN|6.0000|S", "2|7891000000021|SALGADO ASSADO|UN|7.5000|S" },
                    File.ReadAllLines(Arquivo("prod.pdv" + pdv)));
            Assert.False(File.Exists(Arquivo("prod.pdv3")));
            Assert.True(Data("DTULTIMOENVIOPROD") >= inicio);

            Assert.True(Ciclo());
            // Only the line count is checked, so this holds whether the second cycle leaves the
            // file alone or rewrites the same two rows.
            Assert.Equal(2, File.ReadAllLines(Arquivo("prod.pdv1")).Length);
        }

        [Fact]
        public void CargaDeDadosLevaSoOAlteradoAosPdvsInstaladosERodaNoSupervisor()
        {
            AlteraDoisProdutosEUmCliente();
            DateTime inicio = DateTime.Now.AddSeconds(-1);

            Assert.True(Ciclo());

            string carga = File.ReadAllText(Arquivo("carga.pdv1"));
            Assert.Equal(carga, File.ReadAllText(Arquivo("carga.pdv2")));
            Assert.False(File.Exists(Arquivo("carga.pdv3")));
            // Three REPLACE INTO lines, one for each changed row: two products and one client.
            Assert.Equal(3, carga.Split('\n').Count(l => l.StartsWith("REPLACE INTO")));
            // An incremental load deletes nothing, unlike the full reload checked later.
            Assert.DoesNotContain("DELETE", carga);
            Assert.True(Data("DTULTIMOENVIODADO") >= inicio);

            var sup = Banco.Novo(Nome + "_sup", "supervisor.sql");
            // The load runs unchanged on a raw connection, so it does not go through Traduzir.
            Banco.Executar("USE " + Nome + "_sup;" + carga);
            Assert.Equal("6.0000|7.5000", sup.SQL("SELECT GROUP_CONCAT(vlr_venda ORDER BY id_produto SEPARATOR '|') FROM imp_cad_produto").ToString());
            Assert.Equal("CLIENTE NOVO", sup.SQL("SELECT nome FROM imp_cad_cliente WHERE id_cliente = 1").ToString());

            Assert.True(Ciclo());
            // A second cycle with no new changes leaves carga.pdv1 identical.
            Assert.Equal(carga, File.ReadAllText(Arquivo("carga.pdv1")));
        }

        [Fact]
        public void CargaCompletaParaPdvSemArquivoOuRefazerAtualizacao()
        {
            Assert.True(db.ToModify("UPDATE PARAM_PDV SET CARGA_SEM_ARQUIVO = 'S' WHERE PDV IN (2, 3)"), db.LastError);

            Assert.True(Ciclo());

            // Only PDV 2 is both installed and flagged. PDV 1 has no changes since the last send,
            // and PDV 3 is not installed, so its flag stays S while PDV 2's returns to N.
            Assert.False(File.Exists(Arquivo("carga.pdv1")));
            Assert.False(File.Exists(Arquivo("carga.pdv3")));
            Assert.Equal("N|S", db.SQL("SELECT GROUP_CONCAT(CARGA_SEM_ARQUIVO ORDER BY PDV SEPARATOR '|') FROM PARAM_PDV WHERE PDV IN (2, 3)").ToString());
            Assert.False(Functions2.VerificaCargaSupervisorPdvs());
            var sup = Banco.Novo(Nome + "_sup", "supervisor.sql");
            Banco.Executar("USE " + Nome + "_sup;" + File.ReadAllText(Arquivo("carga.pdv2")));
            // A full load carries all three products, three PDV rows and the single company.
            Assert.Equal(3, sup.SQL("SELECT COUNT(*) FROM imp_cad_produto").ToInt());
            Assert.Equal(3, sup.SQL("SELECT COUNT(*) FROM imp_cad_pdv").ToInt());
            Assert.Equal(1, sup.SQL("SELECT COUNT(*) FROM imp_cad_empresa").ToInt());

            File.Delete(Arquivo("carga.pdv2"));
            Assert.True(db.ToModify("UPDATE CFG_STV SET REFAZERATU = 'S'; UPDATE PARAM_PDV SET CARGA_SEM_ARQUIVO = 'S' WHERE PDV = 1"), db.LastError);
            // With the file removed and REFAZERATU and PDV 1's flag set, a load is reported as
            // pending before the cycle runs.
            Assert.True(Functions2.VerificaCargaSupervisorPdvs());
            Assert.True(Ciclo());
            // Refazer makes a full reload that clears the client table first.
            Assert.Contains("DELETE FROM imp_cad_cliente;", File.ReadAllText(Arquivo("carga.pdv1")));
            Assert.True(File.Exists(Arquivo("carga.pdv2")));
            Assert.Equal("N", db.SQL("SELECT REFAZERATU FROM CFG_STV").ToString());
            Assert.False(Functions2.VerificaCargaSupervisorPdvs());
        }

        [Fact]
        public void ManutencaoDoBancoDosPdvsACadaDiasManutDbPdv()
        {
            // Last maintenance six days ago with a five-day interval, so maintenance is due.
            Assert.True(db.ToModify("UPDATE CFG_STV SET DIASMANUTDBPDV = 5, DTMANUTDBPDV = CURDATE() - INTERVAL 6 DAY"), db.LastError);

            Assert.True(Ciclo());

            foreach (int pdv in new[] { 1, 2, 3 })
            {
                // Every PDV, including the uninstalled 3, gets the file; deleting it lets the
                // second cycle prove that none is rewritten.
                Assert.True(File.Exists(Arquivo("fix_bkp_rst.pdv" + pdv)));
                File.Delete(Arquivo("fix_bkp_rst.pdv" + pdv));
            }
            // The maintenance date moves to today, so the next cycle is not due.
            Assert.Equal(DateTime.Today, Data("DTMANUTDBPDV"));

            Assert.True(Ciclo());
            Assert.Empty(Directory.GetFiles(pasta, "fix_bkp_rst.*"));
        }
    }
}
