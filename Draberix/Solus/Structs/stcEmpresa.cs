/*
 * A value-type record of company registration and contact fields; every field is a string and
 * defaults to null.
 */
namespace Draberix.Solus.Structs
{
    public struct stcEmpresa
    {
        public string BAIRRO, CEP, CIDADE, CNPJ, CODLOJA, COMPLEMENTO, EMAIL, ENDERECO, ESTADO, FANTASIA,
            FAX, FONE, IE, IM, NOME_CONTATO, NRCASA, NRREGISTRO, RAZAOSOCIAL, WEBSITE;
    }
}
