/*
 * Reads a record back from a file through Srl.Deserialize in the binary format. The record is
 * returned through a ref parameter and the method returns a success flag. _Serializar has no
 * members.
 */
using System;
using Draberix.Serialization;

namespace ClsSerializar
{
    public class _Serializar
    {
    }

    public class _DeSerializar
    {
        /// <summary>
        /// Each of the four public methods only fixes the record type. The real work happens in
        /// Ler.
        /// </summary>
        public bool VDA(ref _VendaPDV venda, string arquivo) { return Ler(ref venda, arquivo); }
        public bool CNC(ref CancelRecord cnc, string arquivo) { return Ler(ref cnc, arquivo); }
        public bool MAP(ref MapaResumo mapa, string arquivo) { return Ler(ref mapa, arquivo); }
        public bool FEC(ref _FechamentoCaixa fec, string arquivo) { return Ler(ref fec, arquivo); }

        /// <summary>
        /// Any exception, a null result, or a result of another type (the as cast) returns false
        /// and leaves obj untouched. The caller therefore keeps whatever object it passed in.
        /// </summary>
        private bool Ler<T>(ref T obj, string arquivo) where T : class
        {
            try
            {
                T lido = Srl.Deserialize(arquivo, SerializeFormats.Binary) as T;
                if (lido == null) return false;
                obj = lido;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
