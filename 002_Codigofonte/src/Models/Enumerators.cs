/*
 * Byte-backed PDV movement kinds with explicit codes 100 through 104.
 */
namespace Draberix.Solus.Service.Models
{
    enum enmTipoMovimentoPDV : byte
    {
        Venda = 100,
        Abertura = 101,
        Sangria = 102,
        Suprimento = 103,
        Fechamento = 104
    }
}
