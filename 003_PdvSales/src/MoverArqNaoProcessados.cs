/*
 * Moves every file from the NaoProcessados folder under the server folder back into the server
 * folder. Before each copy it removes partial records of the sale described by a matching .inf
 * file. All copies happen before any deletion, and any exception is logged together with the
 * method that threw it.
 */
using System;
using Draberix.Functions;
using Draberix.Class;
using System.IO;

namespace PdvSales
{
    public static partial class Functions2
    {
        public static void MoverArquivosNaoProcessados()
        {
            try
            {
                string[] fi = Directory.GetFiles(DataManager.Parameters.Stv.PastaServer + @"\NaoProcessados");

                for (int i = 0; i < fi.Length; i++)
                {
                    #region mover filesinfs

                    // The companion name replaces the last three characters with inf, so "a.xyz"
                    // is paired with "a.inf".
                    string arquivoInf = fi[i].Substring(0, fi[i].Length - 3) + "inf";

                    int? idVdaPdv = null;
                    int? codCli = null;
                    int? idFin = null;

                    string idVdaPdvInf = null;
                    string codCliInf = null;
                    string idFinInf = null;

                    _ProcTabPdv pTabPdvs = new _ProcTabPdv();
                    pTabPdvs.Ler_INF(arquivoInf, out idVdaPdvInf, out codCliInf, out idFinInf);

                    // Partial records are removed only when all three values are present;
                    // otherwise the file is copied without that step.
                    if (!String.IsNullOrEmpty(idVdaPdvInf) && !String.IsNullOrEmpty(codCliInf) && !String.IsNullOrEmpty(idFinInf))
                    {
                        idVdaPdv = ConvertValue.ToInt(idVdaPdvInf);
                        codCli = ConvertValue.ToInt(codCliInf);
                        idFin = ConvertValue.ToInt(idFinInf);

                        pTabPdvs.apagaGravacaoParcialArquivo(idVdaPdv.Value, idFin, codCli);
                    }
                    #endregion

                    Files.Copy(fi[i], DataManager.Parameters.Stv.PastaServer);
                }

                // Because deletion happens in a second loop, a failure while copying leaves every
                // source file in place.
                for (int i = 0; i < fi.Length; i++)
                {
                    File.Delete(fi[i]);
                }

            }
            catch (Exception E)
            {
                Functions2.Log.ExibeErro(E, E.TargetSite.ToString());
            }
        }
    }
}
