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

                    string neninf = fi[i].Substring(0, fi[i].Length - 3) + "inf";

                    int? idEmpresa = null;
                    int? pdv = null;
                    int? doc = null;

                    string codrec = null;
                    string cdpdv = null;
                    string nrdoc = null;

                    _ProcTabPdv pTabPdvs = new _ProcTabPdv();
                    pTabPdvs.Ler_INF(neninf, out codrec, out cdpdv, out nrdoc);

                    if (!String.IsNullOrEmpty(codrec) && !String.IsNullOrEmpty(cdpdv) && !String.IsNullOrEmpty(nrdoc))
                    {
                        idEmpresa = ConvertValue.ToInt(codrec);
                        pdv = ConvertValue.ToInt(cdpdv);
                        doc = ConvertValue.ToInt(nrdoc);

                        pTabPdvs.apagaGravacaoParcialArquivo(idEmpresa.Value, doc, pdv);
                    }
                    #endregion

                    Files.Copy(fi[i], DataManager.Parameters.Stv.PastaServer);
                }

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
