/*
 * Adds loyalty points to a client record through the connection passed into the constructor.
 */
using Draberix.Database;

namespace Draberix.Solus
{
    public class CartaoFidelidade
    {
        private DatabaseConnection db;

        public CartaoFidelidade(DatabaseConnection db)
        {
            this.db = db;
        }

        public void somarPontosCliente(int codCli, int pontos)
        {
            // IFNULL counts a null balance as 0, and a negative pontos lowers the balance.
            db.ToModify("UPDATE CDCLIENTES SET PONTOS = IFNULL(PONTOS, 0) + " + pontos + " WHERE CODCLI = " + codCli);
        }
    }
}
