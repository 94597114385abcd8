/*
 * xUnit tests of BaixaTitulos against a freshly created database. They cover listing a customer's
 * open titles with interest and settling the flagged ones. They also check the interest grace
 * period and the discount in CalculaValorBaixa.
 */
using System;
using System.Linq;
using BaixaLancamentos;
using Draberix.Database;
using Xunit;

namespace Testes
{
    public class BaixaLancamentosTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets a freshly dropped and
        /// recreated teste_baixa.
        /// </summary>
        private readonly DatabaseConnection db = Banco.Novo("teste_baixa");

        [Fact]
        public void ListaOsTitulosAbertosComJurosEBaixaOsMarcados()
        {
            // For customer 7 only A and B are open (AB): C is already settled (BT) and D belongs
            // to customer 8. B is not yet due and A is ten days overdue.
            db.ToModify("INSERT INTO LANC_FIN (NRTITULO, CODCLI, STATUS, DTEMISSAO, DTVENC, PERCDESC, PERJUROS, VLRTITULO) VALUES " +
                        "('B', 7, 'AB', NOW() - INTERVAL 20 DAY, NOW() + INTERVAL 10 DAY, 0, 1, 50), " +
                        "('A', 7, 'AB', NOW() - INTERVAL 40 DAY, NOW() - INTERVAL 10 DAY, 0, 1, 100), " +
                        "('C', 7, 'BT', NOW() - INTERVAL 40 DAY, NOW() - INTERVAL 10 DAY, 0, 1, 100), " +
                        "('D', 8, 'AB', NOW() - INTERVAL 40 DAY, NOW() - INTERVAL 10 DAY, 0, 1, 100)");
            var baixa = new BaixaTitulos(db);

            var titulos = baixa.GetTitulosCli(7);

            // A must come before B although B is inserted first.
            Assert.Equal(new[] { "A", "B" }, titulos.Select(t => t.Numero));
            // Interest is compared to two decimal places, while the amount to pay is compared
            // exactly.
            Assert.Equal(10.46m, titulos[0].Juros, 2);
            Assert.Equal(110.46m, titulos[0].Valor);
            Assert.Equal(0m, titulos[1].Juros);
            // A customer with no titles yields an empty list, not null.
            Assert.Empty(baixa.GetTitulosCli(0));

            titulos[0].Baixar = true;
            Assert.True(baixa.Baixar(titulos));
            Assert.Equal("BT", db.SQL("SELECT STATUS FROM LANC_FIN WHERE NRTITULO = 'A'").ToString());
            // The amount paid stored for A equals the listed value, interest included, and the
            // payment date is today.
            Assert.Equal(110.46m, db.SQL("SELECT VLRPAGO FROM LANC_FIN WHERE NRTITULO = 'A'").ToDecimal());
            Assert.Equal(DateTime.Today, db.SQL("SELECT DTPGTO FROM LANC_FIN WHERE NRTITULO = 'A'").ToDateTime().Date);
            Assert.Equal("AB", db.SQL("SELECT STATUS FROM LANC_FIN WHERE NRTITULO = 'B'").ToString());
        }

        [Fact]
        public void JurosSoDepoisDaCarenciaETipoDUsaACarenciaDePagar()
        {
            // Receivable grace is 5 days and payable grace is 0.
            db.ToModify("UPDATE PARAM_FINANCEIRO SET DIAS_CARENCIA_JUROS_PAGAR = 0, DIAS_CARENCIA_JUROS_RECEBER = 5");
            var baixa = new BaixaTitulos(db);
            // The due date is three days and one hour before the server clock.
            DateTime venc = db.DateTimeServer().AddDays(-3).AddHours(-1);
            decimal juros, desc;

            // The "" type falls within the 5-day grace, so no interest is charged; type "D" uses
            // the payable grace of 0, so interest is added.
            Assert.Equal(100m, baixa.CalculaValorBaixa(100, 0, 1, venc, out juros, out desc, ""));
            Assert.Equal(0m, juros);
            Assert.Equal(103.03m, baixa.CalculaValorBaixa(100, 0, 1, venc, out juros, out desc, "D"));
        }

        [Fact]
        public void DescontoSaiDoValor()
        {
            var baixa = new BaixaTitulos(db);
            decimal juros, desc;

            // Due date in the future: a discount of 2 on 100 gives 98, and the desc output returns
            // the 2.
            Assert.Equal(98m, baixa.CalculaValorBaixa(100, 2, 0, db.DateTimeServer().AddDays(5), out juros, out desc, ""));
            Assert.Equal(2m, desc);
        }
    }
}
