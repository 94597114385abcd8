/*
 * User queries on the inherited connection. Each method returns the query's DataSet with its first
 * table renamed to cad_usuario, and GetUsuariosAdmin's result is what InternalSolusService sends
 * to the web service. Renaming indexes Tables[0], so a result with no tables throws to the caller.
 */
using System.Data;
using Draberix.Solus.Service.Abstratas;
using Draberix.Solus.Service.Interfaces;

namespace Draberix.Solus.Service.Models
{
    internal class dlUsuario : ServiceBase
    {
        public dlUsuario(IServiceAttributes att)
            : base(att)
        { }

        public DataSet GetUsuarioById(int idUser)
        {
            DataSet result = Db.AsDataset(
                "SELECT IDUSER, USER_NAME, USER_PWD, ISACTIVE FROM USR_USERS WHERE IDUSER = " + idUser);
            result.Tables[0].TableName = "cad_usuario";
            return result;

        }

        public DataSet GetUsuarioAdminById(int idUser)
        {
            DataSet result = Db.AsDataset(
                "SELECT IDUSER, USER_NAME, USER_PWD, ISACTIVE FROM USR_USERS WHERE ISADMIN = 'S' AND IDUSER = " + idUser);
            result.Tables[0].TableName = "cad_usuario";
            return result;

        }


        public DataSet GetUsuariosAdmin()
        {
            DataSet result = Db.AsDataset("SELECT IDUSER, USER_NAME, USER_PWD, ISACTIVE FROM USR_USERS WHERE ISADMIN = 'S'");
            result.Tables[0].TableName = "cad_usuario";
            return result;

        }
    }
}
