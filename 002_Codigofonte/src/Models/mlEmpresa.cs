/*
 * Value type holding company fields as properties over private fields, all strings except the
 * integer PTL. The properties pass values straight through: nothing is validated, trimmed or
 * formatted. A default instance has null strings and PTL 0. As a struct, assignment and parameter
 * passing copy every field, so changes made to a copy do not reach the original.
 */
namespace Draberix.Solus.Service.Models
{
    struct mlEmpresa
    {
        string codloja;

        /// <summary>
        /// CODLOJA is a string, so leading zeros and non-numeric codes are kept unchanged.
        /// </summary>
        public string CODLOJA
        {
            get { return codloja; }
            set { codloja = value; }
        }
        string nrregistro;

        public string NRREGISTRO
        {
            get { return nrregistro; }
            set { nrregistro = value; }
        }
        string razaosocial;

        public string RAZAOSOCIAL
        {
            get { return razaosocial; }
            set { razaosocial = value; }
        }
        string fantasia;

        public string FANTASIA
        {
            get { return fantasia; }
            set { fantasia = value; }
        }
        string endereco;

        public string ENDERECO
        {
            get { return endereco; }
            set { endereco = value; }
        }
        string bairro;

        public string BAIRRO
        {
            get { return bairro; }
            set { bairro = value; }
        }
        /// <summary>
        /// CEP is a string as well, so any formatting, such as a hyphen, is kept exactly as set.
        /// </summary>
        string cep;

        public string CEP
        {
            get { return cep; }
            set { cep = value; }
        }
        string cidade;

        public string CIDADE
        {
            get { return cidade; }
            set { cidade = value; }
        }
        string estado;

        public string ESTADO
        {
            get { return estado; }
            set { estado = value; }
        }
        string email;

        public string EMAIL
        {
            get { return email; }
            set { email = value; }
        }
        /// <summary>
        /// Stored as given, with no digit check or punctuation removal.
        /// </summary>
        string cnpj;

        public string CNPJ
        {
            get { return cnpj; }
            set { cnpj = value; }
        }
        string ie;

        public string IE
        {
            get { return ie; }
            set { ie = value; }
        }
        string fone;

        public string FONE
        {
            get { return fone; }
            set { fone = value; }
        }
        string fax;

        public string FAX
        {
            get { return fax; }
            set { fax = value; }
        }
        int ptl;

        /// <summary>
        /// The only numeric member; it reads 0 when never set.
        /// </summary>
        public int PTL
        {
            get { return ptl; }
            set { ptl = value; }
        }
        string tipolojadia;

        public string TIPOLOJADIA
        {
            get { return tipolojadia; }
            set { tipolojadia = value; }
        }
        string key_skv;

        public string KEY_SKV
        {
            get { return key_skv; }
            set { key_skv = value; }
        }
        /// <summary>
        /// Kept as text, so no date parsing or range check happens here and any string is accepted.
        /// </summary>
        string dt_skv;

        public string DT_SKV
        {
            get { return dt_skv; }
            set { dt_skv = value; }
        }
        string nrcasa;

        public string NRCASA
        {
            get { return nrcasa; }
            set { nrcasa = value; }
        }
        string complemento;

        public string COMPLEMENTO
        {
            get { return complemento; }
            set { complemento = value; }
        }
        string nome_contato;

        public string NOME_CONTATO
        {
            get { return nome_contato; }
            set { nome_contato = value; }
        }
        string website;

        public string WEBSITE
        {
            get { return website; }
            set { website = value; }
        }
        string im;

        public string IM
        {
            get { return im; }
            set { im = value; }
        }


    }
}
