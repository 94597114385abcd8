/*
 * Value type for one payment-form line of a closing, with decimal amounts and integer ids as plain
 * properties over private fields. IDFECHAMENTO has the same name and type as mlFechamentoCaixa's
 * key. Nothing here checks that the referenced closing exists or that amounts are non-negative.
 */
namespace Draberix.Solus.Service.Models
{
    struct mlFormasFechamentoCaixa
    {
        int idFormaFechamentoCaixa;

        public int IDFORMAFECHAMENTOCAIXA
        {
            get { return idFormaFechamentoCaixa; }
            set { idFormaFechamentoCaixa = value; }
        }

        int idFechamento;

        public int IDFECHAMENTO
        {
            get { return idFechamento; }
            set { idFechamento = value; }
        }

        decimal vlrForma;

        public decimal VLRFORMA
        {
            get { return vlrForma; }
            set { vlrForma = value; }
        }
        string descricao;

        public string DESCRICAO
        {
            get { return descricao; }
            set { descricao = value; }
        }
        int idCondForma;

        public int IDCONDFORMA
        {
            get { return idCondForma; }
            set { idCondForma = value; }
        }
        /// <summary>
        /// VLRINFORMADO sits beside VLRFORMA, and any comparison between the two happens outside
        /// this type.
        /// </summary>
        decimal vlrInformado;

        public decimal VLRINFORMADO
        {
            get { return vlrInformado; }
            set { vlrInformado = value; }
        }
        decimal vlrSangriaForma;

        public decimal VLRSANGRIAFORMA
        {
            get { return vlrSangriaForma; }
            set { vlrSangriaForma = value; }
        }
        decimal vlrSuprimentoForma;

        public decimal VLRSUPRIMENTOFORMA
        {
            get { return vlrSuprimentoForma; }
            set { vlrSuprimentoForma = value; }
        }


    }
}
