/*
 * Integration tests for importing a supervisor database's export tables (exp_pdv_*,
 * exp_lanc_fin_*), with imp_cad_* registrations, into the main database during the transfer cycle.
 * Each test writes supervisor rows, runs one cycle and checks the movements, sale, closing and
 * summary rows in the main database. It also checks the processado flags the import writes back,
 * read through Processados in the fixed order of Tabelas. NadaNovoNoSegundoCiclo runs an extra
 * cycle to show that already imported rows are not imported again. The last test blocks every
 * update on the export tables to show that a failed flag write undoes the import.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using Draberix.Database;
using PdvSales;
using Xunit;

namespace Testes
{
    // Importação do banco supervisor dos PDVs (_ProcTabPdv.Processa) pelo ciclo do STV, com dois bancos próprios.
    public class ImportacaoSupervisorTests
    {
        /// <summary>
        /// Two databases per test instance: the main one and a supervisor one created from the
        /// supervisor.sql script.
        /// </summary>
        private readonly DatabaseConnection main = Banco.Novo("sup_main");
        private readonly DatabaseConnection sup = Banco.Novo("sup_sup", "supervisor.sql");

        /// <summary>
        /// Shared registrations: one company, PDVs 1 and 2, one operator, one seller, two products
        /// with cost and price, payment forms 1 to 3, two payment conditions and client 1.
        /// </summary>
        private const string Cadastros =
            "INSERT INTO imp_cad_empresa VALUES (1, '11222333000181', 'EMPRESA DEMONSTRACAO LTDA', 'DEMONSTRACAO');" +
            "INSERT INTO imp_cad_pdv VALUES (1, 1, 1, 'PDV 1'), (2, 2, 1, 'PDV 2');" +
            "INSERT INTO imp_cad_operador_caixa VALUES (1, 'OPERADOR DE CAIXA', '');" +
            "INSERT INTO imp_cad_vendedor VALUES (1, 'VENDEDOR BALCAO', 2);" +
            "INSERT INTO imp_cad_produto (id_produto, cod_barra, descricao, und_venda, id_genero, id_grupo, id_subgrupo, vlr_custo, vlr_venda, perc_comissao, pontos, cod_ncm) VALUES " +
            "(1, '7891000000014', 'REFRIGERANTE LATA', 'UN', 1, 1, 1, 2.5, 5, 3, 1, '22021000'), (2, '7891000000021', 'SALGADO ASSADO', 'UN', 1, 1, 1, 3, 6.5, 3, 0, '19059090');" +
            "INSERT INTO imp_cad_forma_pgto VALUES (1, 'DINHEIRO', 0), (2, 'CHEQUE', 0), (3, 'CARTAO', 0);" +
            "INSERT INTO imp_cad_cond_pgto VALUES (1, 1, 'A VISTA', 1), (2, 2, 'CHEQUE 30 DIAS', 1);" +
            "INSERT INTO imp_cad_cliente VALUES (1, 'CLIENTE DEMONSTRACAO', '12345678909', 10);";

        // Aberturas dos PDVs 1 e 2, cada uma com seu suprimento.
        private const string Abertura =
            "INSERT INTO exp_pdv_suprimento (cod_pdv, id_operador_caixa, datahora_emissao, data_movto, vlr_total) VALUES (1, 1, '2024-03-15 08:00', '2024-03-15', 100), (2, 1, '2024-03-15 08:05', '2024-03-15', 50);" +
            "INSERT INTO exp_pdv_suprimento_pgto (id_pdv_suprimento, id_forma_pgto, valor) VALUES (1, 1, 100), (2, 1, 50);" +
            "INSERT INTO exp_pdv_abertura_caixa (id_pdv_suprimento, cod_pdv, id_operador_caixa, datahora_emissao, data_movto) VALUES (1, 1, 1, '2024-03-15 08:00', '2024-03-15'), (2, 2, 1, '2024-03-15 08:05', '2024-03-15');";

        /// <summary>
        /// The explicit id 3 keeps this supply apart from the two created by Abertura, since
        /// several tests insert both strings together.
        /// </summary>
        private const string Suprimento =
            "INSERT INTO exp_pdv_suprimento (id_pdv_suprimento, cod_pdv, id_operador_caixa, datahora_emissao, data_movto, vlr_total) VALUES (3, 1, 1, '2024-03-15 10:00', '2024-03-15', 30);" +
            "INSERT INTO exp_pdv_suprimento_pgto (id_pdv_suprimento, id_forma_pgto, valor) VALUES (3, 1, 30);";

        /// <summary>
        /// Withdrawal of 40 in cash from PDV 2 with a free-text note.
        /// </summary>
        private const string Sangria =
            "INSERT INTO exp_pdv_sangria (cod_pdv, id_operador_caixa, datahora_emissao, data_movto, vlr_total, obs) VALUES (2, 1, '2024-03-15 12:00', '2024-03-15', 40, 'Pagamento fornecedor');" +
            "INSERT INTO exp_pdv_sangria_pgto (id_pdv_sangria, id_forma_pgto, valor) VALUES (1, 1, 40);";

        /// <summary>
        /// Non-fiscal sale with a single RECARGA totalizer of 20, paid in form 3 with condition 1.
        /// </summary>
        private const string Recarga =
            "INSERT INTO exp_pdv_venda_cnf (id_empresa, cod_pdv, id_operador_caixa, id_cliente, coo, num_serie_ecf, datahora_emissao, data_movto, vlr_subtotal, vlr_acrescimo, vlr_total) VALUES " +
            "(1, 1, 1, 1, 20, '900000001', '2024-03-15 11:00', '2024-03-15', 20, 0, 20);" +
            "INSERT INTO exp_pdv_venda_cnf_item (id_pdv_venda_cnf, totalizador, valor) VALUES (1, 'RECARGA', 20);" +
            "INSERT INTO exp_pdv_venda_cnf_pgto (id_pdv_venda_cnf, id_forma_pgto, id_cond_pgto, vlr_pago, vlr_recebido, vlr_troco) VALUES (1, 3, 1, 20, 20, 0);" +
            "INSERT INTO exp_pdv_venda_cnf_pgto_cond (id_pdv_venda_cnf_pgto_cond, id_pdv_venda_cnf, data_vcto, vlr_parcela) VALUES (2, 1, '2024-03-15', 20);";

        // Venda 1: SAT no PDV 1, dinheiro, pedido 7 com pagamento renegociado (# = treinamento). Venda 2: NFC-e no PDV 2, cheque para 30 dias.
        private const string Vendas =
            "INSERT INTO exp_pdv_venda_cf (id_empresa, cod_pdv, id_operador_caixa, id_cliente, doc_cliente, nome_cliente, modelo_doc, coo, datahora_emissao, datahora_alteracao, data_movto, vlr_subtotal, vlr_total, vlr_total_tributos, treinamento) VALUES " +
            "(1, 1, 1, 1, '12345678909', 'CLIENTE DEMONSTRACAO', '59', 30, '2024-03-15 09:00', '2024-03-15 09:00', '2024-03-15', 16.5, 16.5, 4.2, #), " +
            "(1, 2, 1, NULL, '', '', '65', 31, '2024-03-15 09:30', '2024-03-15 09:30', '2024-03-15', 10, 10, 2.5, 0);" +
            "INSERT INTO exp_pdv_venda_cf_item (id_pdv_venda_cf, numero_item, cod_barra, id_produto, id_genero, id_grupo, id_subgrupo, id_vendedor, datahora_emissao, qtde, vlr_custo, vlr_unit, vlr_bruto, vlr_liquido) VALUES " +
            "(1, 1, '7891000000014', 1, 1, 1, 1, 1, '2024-03-15 09:00', 2, 2.5, 5, 10, 10), (1, 2, '7891000000021', 2, 1, 1, 1, 1, '2024-03-15 09:00', 1, 3, 6.5, 6.5, 6.5), " +
            "(2, 1, '7891000000014', 1, 1, 1, 1, 1, '2024-03-15 09:30', 2, 2.5, 5, 10, 10);" +
            "INSERT INTO exp_pdv_venda_cf_item_tributacao (id_pdv_venda_cf_item, id_pdv_venda_cf, cod_cst_pis, cod_cst_cofins, cod_ncm, cod_cfop, cod_tot_parcial, cod_origem_icms, cod_tributacao, perc_aliquota_icms, vlr_total_tributos) VALUES " +
            "(1, 1, 49, 49, '22021000', 5405, 'FI01', '0', '60', 0, 2.5), (2, 1, 49, 49, '19059090', 5102, 'TI01', '0', '00', 18, 1.7), (3, 2, 49, 49, '22021000', 5405, 'FI01', '0', '60', 0, 2.5);" +
            "INSERT INTO exp_pdv_venda_cf_pgto (id_pdv_venda_cf, id_forma_pgto, id_cond_pgto, vlr_pago, vlr_recebido, vlr_troco) VALUES (1, 1, 1, 16.5, 20, 3.5), (2, 2, 2, 10, 10, 0);" +
            "INSERT INTO exp_pdv_venda_cf_sat VALUES (1, '900000001', 123, 'CFe35240311222333000181590000000011231234567890', 'QRSAT', NULL, NULL, NULL);" +
            "INSERT INTO exp_pdv_venda_cf_nfce VALUES (2, '35240311222333000181650010000000551234567890', 55, 1, '135240000000001', '2024-03-15 09:31', 2);" +
            "INSERT INTO venda_nfce VALUES (55, 1, 'https://nfce/qrcode?p=55');" +
            "INSERT INTO exp_lanc_fin_titulo (cod_status, tipo_pgto, vlr_titulo, vlr_sem_tx_adm, id_forma_pgto) VALUES ('AB', 'C', 10, 10, 2);" +
            "INSERT INTO exp_lanc_fin_cheque (id_lanc_fin_titulo, cod_banco, cod_agencia, cod_conta, cod_cheque) VALUES (1, 1, '1234', '56789', '000123');" +
            "INSERT INTO exp_pdv_venda_cf_pgto_cond (id_pdv_venda_cf, id_lanc_fin_titulo, data_vcto, vlr_parcela) VALUES (2, 1, '2024-04-15', 10);" +
            "INSERT INTO exp_pdv_venda_cf_pedido VALUES (1, 7);" +
            "INSERT INTO exp_pdv_venda_cf_pedido_pgto_renegociado VALUES (1, 7, 1, 1, 0, 16.5);";

        // Fechamento do PDV 1 com contagem por produto.
        private const string Fechamento =
            "INSERT INTO exp_pdv_fech_caixa (cod_pdv, id_operador_caixa, datahora_emissao, data_movto, vlr_total_venda, vlr_total_suprimento, vlr_abertura, vlr_informado_caixa, vlr_total_recarga_celular, vlr_troco) VALUES " +
            "(1, 1, '2024-03-15 18:00', '2024-03-15', 16.5, 30, 100, 166.5, 20, 3.5);" +
            "INSERT INTO exp_pdv_fech_caixa_pgto (id_pdv_fech_caixa, id_forma_pgto, descricao, datahora_emissao, vlr_calculado, vlr_informado, vlr_recarga, vlr_suprimento, vlr_total_venda_forma) VALUES " +
            "(1, 1, 'DINHEIRO', '2024-03-15 18:00', 166.5, 166.5, 20, 30, 16.5);" +
            "INSERT INTO exp_pdv_fech_caixa_produto VALUES (1, 1, 2, 2);" +
            "INSERT INTO exp_pdv_fech_caixa_itens_vendidos VALUES (1, 1, 2, 98);";

        /// <summary>
        /// Reduction from PDV 2's ECF with tax totalizers TI01 6.5, FI01 2, FI02 1.5, II01 4 and
        /// OPNF 99.
        /// </summary>
        private const string Reducao =
            "INSERT INTO exp_pdv_rz (cod_pdv, num_serie_ecf, datahora_emissao, data_movto, vlr_gt_inicio, vlr_gt_final, vlr_venda_bruto, vlr_venda_liquido, vlr_icms_canc) VALUES (2, '900000002', '2024-03-15 23:00', '2024-03-15', 1000, 1010, 10, 10, 0);" +
            "INSERT INTO exp_pdv_rz_contador VALUES (1, 0, 31, 31, 5, 1);" +
            "INSERT INTO exp_pdv_rz_totalizador (id_pdv_rz, cod_tot_parcial, base_calculo, valor) VALUES (1, 'TI01', 6.5, 1.17), (1, 'FI01', 2, 0), (1, 'FI02', 1.5, 0), (1, 'II01', 4, 0), (1, 'OPNF', 99, 0);";

        /// <summary>
        /// The order here fixes the position of each table in the Processados output: opening,
        /// supply, withdrawal, non-fiscal sale, fiscal sale, closing, reduction.
        /// </summary>
        private static readonly string[] Tabelas = { "exp_pdv_abertura_caixa", "exp_pdv_suprimento", "exp_pdv_sangria", "exp_pdv_venda_cnf", "exp_pdv_venda_cf", "exp_pdv_fech_caixa", "exp_pdv_rz" };

        public ImportacaoSupervisorTests()
        {
            // Fixed folder name, created if absent; the supervisor import reads tables, not files
            // from it.
            string pasta = Path.Combine(Path.GetTempPath(), "sup_serverfiles");
            Directory.CreateDirectory(pasta);
            // Points the server folder at the temporary path and switches off use of the service.
            Assert.True(main.ToModify("INSERT INTO CFG_STV (PASTA_SERVER) VALUES ('" + pasta + "'); UPDATE PARAM_GERAL SET USA_SOLUS_SERVICE = 'N'"), main.LastError);
            Assert.True(sup.ToModify(Cadastros), sup.LastError);
            PdvSales.Start.Args = new[] { "127.0.0.1", "sup_main", "3307" };
            DataManager.MainDatabase = null;
            // The main connection must exist before the supervisor connection and the two name
            // prefixes are attached; start-up runs only after all of them are set.
            Assert.True(DataManager.ConectarServidor());
            DataManager.dbSupervisorPdv = sup;
            DataManager.BdSupervisorComplemento = "sup_sup..";
            DataManager.BdSolusComplemento = "sup_main..";
            Assert.True(Functions2.ProcessoInicio(true));
        }

        private void Ciclo(string supervisor = null)
        {
            // Seeds the supervisor first so the rows exist when the cycle reads them; a failing
            // script fails the test with the database error.
            if (supervisor != null) Assert.True(sup.ToModify(supervisor), sup.LastError);
            Assert.True(Functions2.ProcessoTransferencia());
        }

        // Linhas do resultado: colunas separadas por espaço, linhas por " | ".
        private static string L(DatabaseConnection db, string sql)
        {
            // Values use invariant culture and are not formatted as dates, so queries that compare
            // timestamps cast them to CHAR.
            return string.Join(" | ", db.AsDataset(sql).Tables[0].Rows.Cast<DataRow>().Select(r => string.Join(" ", r.ItemArray.Select(v => Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture)))));
        }

        private string Processados()
        {
            // An empty table yields an empty field, and a null flag shows as '-'. For example,
            // Abertura alone gives "1,1 1,1" followed by five empty fields.
            return string.Join(" ", Tabelas.Select(t => L(sup, "SELECT GROUP_CONCAT(IFNULL(processado, '-')) FROM " + t)));
        }

        private void NadaNovoNoSegundoCiclo()
        {
            // Snapshot of the sale count and total stock, compared after one more cycle with no
            // new supervisor rows.
            string antes = L(main, "SELECT COUNT(*) FROM VDAPDV") + L(main, "SELECT SUM(ESTOATU) FROM CDPRODUTOS");
            Ciclo();
            Assert.Equal(antes, L(main, "SELECT COUNT(*) FROM VDAPDV") + L(main, "SELECT SUM(ESTOATU) FROM CDPRODUTOS"));
        }

        [Fact]
        public void AberturaComSuprimentoEntraComoMovimento101EMarcaOsDois()
        {
            Ciclo(Abertura);
            // Openings become movement 101, one per PDV, with total and paid equal to their supply
            // (100 and 50).
            Assert.Equal("1 1 101 100.0000 100.0000 2024-03-15 08:00:00 | 1 2 101 50.0000 50.0000 2024-03-15 08:05:00",
                L(main, "SELECT CODLOJA, CODPDV, CODMOVIMENTO, VLRTOTAL, VLRPAGO, CAST(DHEMISSAO AS CHAR) FROM VDAPDV ORDER BY IDVDAPDV"));
            // Both opening rows and both supply rows are flagged 1; the supplies linked to an
            // opening do not add separate 103 movements.
            Assert.Equal("1,1 1,1     ", Processados());
            // abertura cujo suprimento veio em duas formas: um só movimento
            Ciclo("INSERT INTO exp_pdv_suprimento (id_pdv_suprimento, cod_pdv, id_operador_caixa, datahora_emissao, data_movto, vlr_total) VALUES (3, 1, 1, '2024-03-15 14:00', '2024-03-15', 100);" +
                "INSERT INTO exp_pdv_suprimento_pgto (id_pdv_suprimento, id_forma_pgto, valor) VALUES (3, 1, 60), (3, 2, 40);" +
                "INSERT INTO exp_pdv_abertura_caixa (id_pdv_suprimento, cod_pdv, id_operador_caixa, datahora_emissao, data_movto) VALUES (3, 1, 1, '2024-03-15 14:00', '2024-03-15');");
            // The two-form opening added one row (2 + 1 = 3), not one row per form.
            Assert.Equal("3", L(main, "SELECT COUNT(*) FROM VDAPDV"));
            NadaNovoNoSegundoCiclo();
        }

        [Fact]
        public void SuprimentoAvulsoEntraComoMovimento103ComSuaForma()
        {
            Ciclo(Suprimento);
            // A supply without an opening becomes movement 103 with its form and value.
            Assert.Equal("1 103 30.0000 1 30.0000", L(main, "SELECT V.CODPDV, CODMOVIMENTO, VLRTOTAL, CODFORMA, VLRFORMAPGTO FROM VDAPDV V JOIN VDAFORMAPGTO F ON F.IDVDAPDV = V.IDVDAPDV"));
            Assert.Equal(" 1     ", Processados());
            Assert.Contains(Functions2.listaProcessos, p => p.EndsWith("S[ Suprimento ] [ PROCESSADO ] 1"));
            // suprimento em duas formas: um só movimento com as duas
            Ciclo("INSERT INTO exp_pdv_suprimento (id_pdv_suprimento, cod_pdv, id_operador_caixa, datahora_emissao, data_movto, vlr_total) VALUES (4, 2, 1, '2024-03-15 11:00', '2024-03-15', 50);" +
                "INSERT INTO exp_pdv_suprimento_pgto (id_pdv_suprimento, id_forma_pgto, valor) VALUES (4, 1, 35), (4, 2, 15);");
            // Supply 4 of 50 in two forms is one VDAPDV row with two form rows of 35 and 15.
            Assert.Equal("2 50.0000 1 35.0000 | 2 50.0000 2 15.0000", L(main, "SELECT V.IDVDAPDV, VLRTOTAL, CODFORMA, VLRFORMAPGTO FROM VDAPDV V JOIN VDAFORMAPGTO F ON F.IDVDAPDV = V.IDVDAPDV WHERE CODPDV = 2 ORDER BY CODFORMA"));
            NadaNovoNoSegundoCiclo();
        }

        [Fact]
        public void SangriaEntraComoMovimento102ComFormaEObservacao()
        {
            Ciclo(Sangria);
            // A withdrawal becomes movement 102; its note is stored upper-cased in VDA_OBSERVACAO.
            Assert.Equal("2 102 40.0000 1 40.0000 PAGAMENTO FORNECEDOR", L(main, "SELECT V.CODPDV, CODMOVIMENTO, VLRTOTAL, CODFORMA, VLRFORMAPGTO, OBSERVACAO FROM VDAPDV V " +
                "JOIN VDAFORMAPGTO F ON F.IDVDAPDV = V.IDVDAPDV JOIN VDA_OBSERVACAO O ON O.IDVDAPDV = V.IDVDAPDV"));
            Assert.Equal("  1    ", Processados());
            // sangria em duas formas: um só movimento com as duas
            Ciclo("INSERT INTO exp_pdv_sangria (cod_pdv, id_operador_caixa, datahora_emissao, data_movto, vlr_total, obs) VALUES (1, 1, '2024-03-15 13:00', '2024-03-15', 50, 'Deposito');" +
                "INSERT INTO exp_pdv_sangria_pgto (id_pdv_sangria, id_forma_pgto, valor) VALUES (2, 1, 30), (2, 2, 20);");
            Assert.Equal("2 50.0000 1 30.0000 | 2 50.0000 2 20.0000", L(main, "SELECT V.IDVDAPDV, VLRTOTAL, CODFORMA, VLRFORMAPGTO FROM VDAPDV V JOIN VDAFORMAPGTO F ON F.IDVDAPDV = V.IDVDAPDV WHERE CODPDV = 1 ORDER BY CODFORMA"));
            NadaNovoNoSegundoCiclo();
        }

        [Fact]
        public void RecargaDeCelularEntraComoMovimento110ComFormaECondicao()
        {
            Ciclo(Recarga);
            // The recharge becomes movement 110, keeping COO 20, the ECF serial and the client
            // name taken from the registrations.
            Assert.Equal("1 110 20 1 CLIENTE DEMONSTRACAO 20.0000 0.0000 900000001 3 1 20.0000", L(main, "SELECT V.CODPDV, CODMOVIMENTO, COO, CODCLI, CLI_NOME, VLRTOTAL, V.VLRACRES, NUMSERIEECF, " +
                "CODFORMA, CODCOND, VLRFORMAPGTO FROM VDAPDV V JOIN VDAFORMAPGTO F ON F.IDVDAPDV = V.IDVDAPDV"));
            Assert.Equal("   1   ", Processados());
            // recarga com processado = 0 no cartão em duas parcelas: uma forma e os dois títulos
            Ciclo("INSERT INTO exp_pdv_venda_cnf (id_empresa, cod_pdv, id_operador_caixa, id_cliente, coo, num_serie_ecf, datahora_emissao, data_movto, vlr_subtotal, vlr_total, processado) VALUES " +
                "(1, 1, 1, 1, 21, '900000001', '2024-03-15 11:30', '2024-03-15', 30, 30, 0);" +
                "INSERT INTO exp_pdv_venda_cnf_item (id_pdv_venda_cnf, totalizador, valor) VALUES (2, 'RECARGA', 30);" +
                "INSERT INTO exp_pdv_venda_cnf_pgto (id_pdv_venda_cnf, id_forma_pgto, id_cond_pgto, vlr_pago, vlr_recebido, vlr_troco) VALUES (2, 3, 1, 30, 30, 0);" +
                "INSERT INTO exp_lanc_fin_titulo (cod_status, tipo_pgto, vlr_titulo, vlr_sem_tx_adm, id_forma_pgto) VALUES ('AB', 'C', 15, 15, 3), ('AB', 'C', 15, 15, 3);" +
                "INSERT INTO exp_pdv_venda_cnf_pgto_cond (id_pdv_venda_cnf, id_lanc_fin_titulo, data_vcto, vlr_parcela) VALUES (2, 1, '2024-04-15', 15), (2, 2, '2024-05-15', 15);");
            // The 30 recharge keeps one form row, while its two pgto_cond rows become two client
            // titles of 15 each, ordered by due date.
            Assert.Equal("3 30.0000 | 15.0000 2024-04-15 00:00:00 | 15.0000 2024-05-15 00:00:00", L(main, "SELECT CODFORMA, VLRFORMAPGTO FROM VDAFORMAPGTO F JOIN VDAPDV V ON V.IDVDAPDV = F.IDVDAPDV WHERE COO = 21") + " | " +
                L(main, "SELECT VLRTITULO, CAST(DTVENC AS CHAR) FROM LANC_FIN L JOIN VDAPDV V ON V.IDVDAPDV = L.IDREF AND IDLANCTELAS = 'C' WHERE COO = 21 ORDER BY DTVENC"));
            NadaNovoNoSegundoCiclo();
        }

        [Fact]
        public void VendasSatENfceEntramComItensTributosFormasChequePedidoEBaixamOEstoque()
        {
            // Replacing # with 0 imports both sales as fiscal (not training).
            Ciclo(Vendas.Replace("#", "0"));
            // The SAT sale takes its COO 123, access key and signature from the SAT row rather
            // than coo 30; the NFC-e sale takes number 55, series 1 and environment 2 from the
            // NFC-e row. Both are movement 100, not cancelled.
            Assert.Equal("1 1 100 123 1 59 CFe35240311222333000181590000000011231234567890 QRSAT 900000001 16.5000 20.0000 3.5000 4.2000 0 0 N | " +
                "2 2 100 55 1 65 35240311222333000181650010000000551234567890 https://nfce/qrcode?p=55 900000002 10.0000 10.0000 0.0000 2.5000 1 2 N",
                L(main, "SELECT ID_EXTERNO, CODPDV, CODMOVIMENTO, COO, TIPO, MODELO_DOC, CHAVE_ACESSO, ASSINATURA_QRCODE, NUMSERIEECF, VLRTOTAL, VLRPAGO, VLRTROCO, TOTIMPOSTOCF, " +
                "SERIE, AMBIENTE, CANCELADO FROM VDAPDV ORDER BY ID_EXTERNO"));
            Assert.Equal("135240000000001", L(main, "SELECT PROTOCOLOAUTORIZACAO FROM VDAPDV WHERE ID_EXTERNO = 2"));
            // Partial-totalizer codes map to aliquot descriptions (FI01 to F, TI01 to TA), and the
            // ICMS CST gets its origin in front (60 becomes 060, 00 becomes 000).
            Assert.Equal("1 7891000000014 2.0000 10.0000 F 060 49 5405 2.5000 | 1 7891000000021 1.0000 6.5000 TA 000 49 5102 1.7000 | 2 7891000000014 2.0000 10.0000 F 060 49 5405 2.5000",
                L(main, "SELECT ID_EXTERNO, CODBARRA, QTDE, TOTALITEM, DESCRALIQ, CSTICMS, CSTPIS, CODCFOP, TOTIMPOSTO FROM VDAPDVITEM I JOIN VDAPDV V ON V.IDVDAPDV = I.IDVDAPDV ORDER BY IDVDAPDVITEM"));
            Assert.Equal("1 1 1 16.5000 | 2 2 2 10.0000", L(main, "SELECT ID_EXTERNO, CODFORMA, CODCOND, VLRFORMAPGTO FROM VDAFORMAPGTO F JOIN VDAPDV V ON V.IDVDAPDV = F.IDVDAPDV ORDER BY ID_EXTERNO"));
            // The cheque title keeps its supervisor status and due date, and bank code 1 is stored
            // as 001.
            Assert.Equal("2 2 C AB 10.0000 2024-04-15 00:00:00 001 1234 56789 000123", L(main, "SELECT ID_EXTERNO, CODFORMA, TIPOTRANS, STATUS, VLRTITULO, CAST(DTVENC AS CHAR), CODBANCO, AGENCIA, CTACORRENTE, NRCHEQUE " +
                "FROM LANC_FIN L JOIN VDAPDV V ON V.IDVDAPDV = L.IDREF AND IDLANCTELAS = 'C' JOIN LANC_CHEQUES C ON C.IDLANCFIN = L.IDLANCFIN"));
            // Sale 1 is linked to order 7, and the renegotiated payment of 16.5 is written to the
            // order's payment table.
            Assert.Equal("1 1 7 | 7 1 1 16.5000", L(main, "SELECT ID_EXTERNO, IDTELAS, IDREF FROM VDAIMPORTACAO I JOIN VDAPDV V ON V.IDVDAPDV = I.IDVDAPDV") + " | " +
                L(main, "SELECT CODPEDIDO, CODFORMA, CODCOND, VLRFORMAPGTO FROM PEDIDOFORMAPGTO"));
            // Stock 96 = 100 − 2 − 2 for Refri across both sales, and 49 = 50 − 1 for Salgado.
            Assert.Equal("96.0000 49.0000", L(main, "SELECT GROUP_CONCAT(ESTOATU ORDER BY CODPROD SEPARATOR ' ') FROM CDPRODUTOS"));
            // Only the fiscal-sale rows are flagged; all other tables are empty.
            Assert.Equal("    1,1  ", Processados());
            Assert.Equal(2, Functions2.listaProcessos.Count(p => p.Contains("S[ Venda ] [ PROCESSADA ]")));
            Assert.Empty(Functions2.listaErros);
            NadaNovoNoSegundoCiclo();
        }

        [Fact]
        public void CancelamentosDevolvemOEstoqueApagamOFinanceiroEMarcamOSupervisor()
        {
            // a venda 2 foi cancelada no PDV sem ter chegado ao Solus; a venda 1 é cancelada depois de importada.
            Ciclo(Vendas.Replace("#", "0") + "UPDATE exp_pdv_venda_cf SET processado = 1, cancelado = 1 WHERE id_pdv_venda_cf = 2");
            // Sale 2 is imported already cancelled, while sale 1 enters normally.
            Assert.Equal("1 N | 2 S", L(main, "SELECT ID_EXTERNO, CANCELADO FROM VDAPDV ORDER BY ID_EXTERNO"));
            // a justificativa vem num só item; a venda é cancelada uma vez e o processamento diz que deu certo.
            Assert.True(sup.ToModify("UPDATE exp_pdv_venda_cf SET cancelado = 1 WHERE id_pdv_venda_cf = 1; UPDATE exp_pdv_venda_cf_item SET justificativa_cancelamento = 'DESISTENCIA' WHERE id_pdv_venda_cf_item = 1"), sup.LastError);
            // Processa is called directly, without the rest of the cycle, to check its own result
            // after cancelling an imported sale.
            Assert.True(new _ProcTabPdv().Processa());
            // The justification on item 1 is applied to the sale's other item too.
            Assert.Equal("1 S S DESISTENCIA | 1 S S DESISTENCIA | 2 S S ", L(main, "SELECT ID_EXTERNO, V.CANCELADO, I.CANCELADO, IFNULL(JUSTIFICATIVA_CANCELAMENTO, '') " +
                "FROM VDAPDV V JOIN VDAPDVITEM I ON I.IDVDAPDV = V.IDVDAPDV ORDER BY IDVDAPDVITEM"));
            // Stock returns to 100 and 50, and no client titles remain from either sale.
            Assert.Equal("100.0000 50.0000 0", L(main, "SELECT GROUP_CONCAT(ESTOATU ORDER BY CODPROD SEPARATOR ' '), (SELECT COUNT(*) FROM LANC_FIN WHERE IDLANCTELAS = 'C') FROM CDPRODUTOS"));
            // Each sale ends with processado, cancelamento_processado and cancelado all set, shown
            // as "111".
            Assert.Equal("111,111", L(sup, "SELECT GROUP_CONCAT(CONCAT(processado + 0, cancelamento_processado + 0, cancelado + 0)) FROM exp_pdv_venda_cf"));
            NadaNovoNoSegundoCiclo();
        }

        [Fact]
        public void FechamentoGravaTotaisFormasContagensEItensVendidos()
        {
            // The extra fech_caixa_tipo row adds a T count of 3 beside the per-product P count.
            Ciclo(Fechamento + "INSERT INTO exp_pdv_fech_caixa_tipo VALUES (1, 1, 3, 3);");
            Assert.Equal("1 2024-03-15 16.5000 30.0000 100.0000 166.5000 20.0000 3.5000 1", L(main, "SELECT PDV, CAST(DATE(DTMOVTO) AS CHAR), VLRTOTALVENDAS, VLRTOTALSUPRIMENTO, VLRTOTALABERTURA, VLRINFORMADO, " +
                "VLRTOTALRECARGA, VLR_TROCO, CODOPER FROM FECHAMENTOCAIXA"));
            Assert.Equal("DINHEIRO 1 166.5000 166.5000 20.0000 30.0000 16.5000", L(main, "SELECT DESCRICAO, IDCONDFORMA, VLRFORMA, VLRINFORMADO, VLRRECARGA, VLRSUPRIMENTOFORMA, VLR_TOTAL_VENDA_FORMA FROM FORMASFECHAMENTOCAIXA"));
            Assert.Equal("P 1 2.0000 | T 1 3.0000 | 1 2.0000 98.0000", L(main, "SELECT TIPOFECHAMENTO, IDREF, QTDEVENDIDO FROM ITEMFECHAMENTOCAIXA ORDER BY TIPOFECHAMENTO") + " | " +
                L(main, "SELECT CODPROD, QUANTIDADE, ESTOQUEATUALFECHAMENTO FROM FECHAMENTOCAIXAITENSVENDIDOS"));
            // The closing also creates one movement 104 for PDV 1.
            Assert.Equal("1 104", L(main, "SELECT CODPDV, CODMOVIMENTO FROM VDAPDV"));
            Assert.Equal("     1 ", Processados());
            NadaNovoNoSegundoCiclo();
        }

        [Fact]
        public void AdministradoraSemRedeTefViraOutrosEVencimentoSemDiaDoClienteFicaODoTitulo()
        {
            // a administradora 1 pega o vencimento do cliente, que não tem dia; a rede TEF 9 da venda 2 não está em cad_tef_rede.
            Assert.True(main.ToModify("INSERT INTO CDADMINISTRADORAS (CODADMINISTRADORA, NOME, CODFORMAPGTO, PEGAVENC_CLI, ESCRITURA_EFD_ICMS) VALUES (1, 'VISA CREDITO', 3, 'S', 'S'), (2, 'OUTROS', 3, 'N', 'N')"), main.LastError);
            Ciclo(Vendas.Replace("#", "0") + Recarga + "UPDATE exp_pdv_venda_cf_pgto SET tef_rede = 9, tef_tipo_pgto = 'C' WHERE id_pdv_venda_cf = 2; UPDATE exp_lanc_fin_titulo SET id_administradora = 1;" +
                "INSERT INTO exp_lanc_fin_titulo (cod_status, tipo_pgto, vlr_titulo, vlr_sem_tx_adm, id_forma_pgto, id_administradora) VALUES ('AB', 'C', 20, 20, 3, 1);" +
                "UPDATE exp_pdv_venda_cnf_pgto_cond SET id_lanc_fin_titulo = 2; UPDATE imp_cad_cliente SET dia_vcto_fat_card = 0");
            // Network 9 has no match, so sale 2's card payment falls back to the OUTROS
            // administrator, whose ESCRITURA_EFD_ICMS is N.
            Assert.Equal("N", L(main, "SELECT ESCRITURA_EFD_ICMS FROM VDAFORMAPGTO F JOIN VDAPDV V ON V.IDVDAPDV = F.IDVDAPDV WHERE ID_EXTERNO = 2 AND CODMOVIMENTO = 100"));
            // The cheque title keeps the due date from its pgto_cond row; the recharge title, due
            // through an administrator that takes the client's day, keeps its own date because the
            // client's day is 0.
            Assert.Equal("2 2024-04-15 00:00:00 | 3 2024-03-15 00:00:00", L(main, "SELECT CODFORMA, CAST(DTVENC AS CHAR) FROM LANC_FIN WHERE IDREF IS NOT NULL ORDER BY CODFORMA"));
        }

        [Fact]
        public void ReducaoZEntraNoMapaResumoComTotalizadores()
        {
            Ciclo(Reducao);
            // TOTSUBSTRIB 3.5 = FI01 2 + FI02 1.5, TOTTA 6.5 and TOTISENTO 4 come from TI01 and
            // II01, and OPNF 99 is not counted as non-taxed (0).
            Assert.Equal("2024-03-15 2 2 5 1 31 31 1000.0000 1010.0000 10.0000 10.0000 6.5000 3.5000 4.0000 0.0000", L(main, "SELECT CAST(DATE(DTMAPA) AS CHAR), PDV, NRECF, NRREDUC, " +
                "COREINICIO, COOINICIAL, COOFINAL, GTINICIAL, GTTOTAL, TOTBRUTO, TOTLIQ, TOTTA, TOTSUBSTRIB, TOTISENTO, TOTNTRIB FROM CDMAPARESUMO"));
            Assert.Equal("      1", Processados());
            // A second cycle leaves a single summary row.
            Ciclo();
            Assert.Equal("1", L(main, "SELECT COUNT(*) FROM CDMAPARESUMO"));
        }

        [Fact]
        public void VendaEmTreinamentoEntraComoTipo0EDepoisViraFiscalSemDuplicar()
        {
            Ciclo(Vendas.Replace("#", "1"));
            // The training sale enters as TIPO 0 with its own coo 30, while the NFC-e sale is TIPO
            // 1 with number 55.
            Assert.Equal("1 0 30 | 2 1 55", L(main, "SELECT ID_EXTERNO, TIPO, COO FROM VDAPDV ORDER BY ID_EXTERNO"));
            // update_venda_fiscal asks the import to turn the training sale into the fiscal one.
            Ciclo("UPDATE exp_pdv_venda_cf SET treinamento = 0, update_venda_fiscal = 1 WHERE id_pdv_venda_cf = 1");
            Assert.Equal("1 1 123 CFe35240311222333000181590000000011231234567890 | 2 1 55 35240311222333000181650010000000551234567890",
                L(main, "SELECT ID_EXTERNO, TIPO, COO, CHAVE_ACESSO FROM VDAPDV ORDER BY ID_EXTERNO"));
            // The flag is cleared after the update, so the conversion is done only once.
            Assert.Equal("1 0", L(sup, "SELECT processado + 0, update_venda_fiscal + 0 FROM exp_pdv_venda_cf WHERE id_pdv_venda_cf = 1"));
            // Stock 96 matches a single deduction of sale 1's two units plus sale 2's two, so the
            // conversion moved no stock again.
            Assert.Equal("96.0000", L(main, "SELECT ESTOATU FROM CDPRODUTOS WHERE CODPROD = 1"));
        }

        [Fact]
        public void OQueJaFoiProcessadoNaoEntra()
        {
            Ciclo(Abertura + Suprimento + Sangria + Recarga + Vendas.Replace("#", "0") + Fechamento + Reducao +
                string.Concat(Tabelas.Select(t => "UPDATE " + t + " SET processado = 1;")));
            Assert.Equal("0 0 0 0 100.0000", L(main, "SELECT (SELECT COUNT(*) FROM VDAPDV), (SELECT COUNT(*) FROM FECHAMENTOCAIXA), (SELECT COUNT(*) FROM CDMAPARESUMO), " +
                "(SELECT COUNT(*) FROM VDAFORMAPGTO), ESTOATU FROM CDPRODUTOS WHERE CODPROD = 1"));
        }

        [Fact]
        public void FalhaAoMarcarProcessadoDesfazAGravacaoEOProximoCicloImporta()
        {
            Assert.True(sup.ToModify(Abertura + Suprimento + Sangria + Recarga + Vendas.Replace("#", "0") + Fechamento), sup.LastError);
            // Each trigger aborts every update on an export table, so setting processado fails for
            // every exported row.
            Banco.Executar("USE sup_sup;" + string.Concat(Tabelas.Select(t => "CREATE TRIGGER trava_" + t + " BEFORE UPDATE ON " + t + " FOR EACH ROW SIGNAL SQLSTATE '45000';")));
            Ciclo();
            // Nothing written for the sales, items, order links or closing remains in main after
            // the flags failed.
            Assert.Equal("0 0 0 0", L(main, "SELECT (SELECT COUNT(*) FROM VDAPDV), (SELECT COUNT(*) FROM VDAPDVITEM), (SELECT COUNT(*) FROM VDAIMPORTACAO), (SELECT COUNT(*) FROM FECHAMENTOCAIXA)"));
            // Flags keep their values from before the cycle: 0 where the insert set it, '-' where
            // it stayed null, and empty for the table without rows.
            Assert.Equal("0,0 0,0,0 0 - -,- 0 ", Processados());
            Banco.Executar("USE sup_sup;" + string.Concat(Tabelas.Select(t => "DROP TRIGGER trava_" + t + ";")));
            Ciclo();
            // Once the triggers are gone the next cycle imports everything: openings (101), supply
            // (103), withdrawal (102), recharge (110), the two sales (100) and the closing (104).
            Assert.Equal("101 101 103 102 110 100 100 104", L(main, "SELECT GROUP_CONCAT(CODMOVIMENTO ORDER BY IDVDAPDV SEPARATOR ' ') FROM VDAPDV"));
            Assert.Equal("1,1 1,1,1 1 1 1,1 1 ", Processados());
        }
    }
}
