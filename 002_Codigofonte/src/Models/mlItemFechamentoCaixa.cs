/*
 * Value type for one item line of a closing: ids, a TIPOFECHAMENTO string, an IDREF reference and
 * decimal quantities, with no validation.
 */
namespace Draberix.Solus.Service.Models
{
    struct mlItemFechamentoCaixa
    {
        int idItemFechamentoCaixa;

        /// <summary>
        /// The property IDITEMFECHAMENTO is backed by the field idItemFechamentoCaixa; the names
        /// differ, so search for both when renaming.
        /// </summary>
        public int IDITEMFECHAMENTO
        {
            get { return idItemFechamentoCaixa; }
            set { idItemFechamentoCaixa = value; }
        }
        int idFechamento;

        public int IDFECHAMENTO
        {
            get { return idFechamento; }
            set { idFechamento = value; }
        }
        string tipoFechamento;

        public string TIPOFECHAMENTO
        {
            get { return tipoFechamento; }
            set { tipoFechamento = value; }
        }
        int idRef;

        public int IDREF
        {
            get { return idRef; }
            set { idRef = value; }
        }
        /// <summary>
        /// Quantities are decimal, so fractional amounts are kept.
        /// </summary>
        decimal qtdeVendido;

        public decimal QTDEVENDIDO
        {
            get { return qtdeVendido; }
            set { qtdeVendido = value; }
        }
        decimal qtdeInformado;

        public decimal QTDEINFORMADO
        {
            get { return qtdeInformado; }
            set { qtdeInformado = value; }
        }



    }
}
