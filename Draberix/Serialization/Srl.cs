/*
 * Writes an object to a file with BinaryFormatter and reads it back through a binder that accepts
 * only an allow-list of types. Any other type aborts reading with SerializationException.
 * Serialize overwrites an existing file. Deserialize opens the file read-only and lets other
 * readers share it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace Draberix.Serialization
{
    public enum SerializeFormats { Binary }

    public static class Srl
    {
        public static void Serialize(string fileName, object obj, SerializeFormats format)
        {
            using (FileStream fs = new FileStream(fileName, FileMode.Create))
                new BinaryFormatter().Serialize(fs, obj);
        }

        public static object Deserialize(string fileName, SerializeFormats format)
        {
            using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
                return new BinaryFormatter { Binder = new TiposPermitidos() }.Deserialize(fs);
        }

        // Só lê os tipos que os arquivos dos PDVs guardam: os deste assembly, listas deles e os tipos simples.
        private class TiposPermitidos : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                // Resolves the type from its assembly-qualified name. A type that cannot be loaded
                // comes back null and is refused.
                Type tipo = Type.GetType(typeName + ", " + assemblyName);
                if (!Permitido(tipo)) throw new SerializationException("Tipo não permitido: " + typeName);
                return tipo;
            }

            /// <summary>
            /// Recurses through arrays by element type and through generics, but only List&lt;&gt;
            /// and Nullable&lt;&gt; whose every argument passes. So List&lt;int[]&gt; is accepted
            /// and Dictionary&lt;string,int&gt; is refused. Enums from any assembly are accepted.
            /// </summary>
            private static bool Permitido(Type tipo)
            {
                if (tipo == null) return false;
                if (tipo.IsArray) return Permitido(tipo.GetElementType());
                if (tipo.IsGenericType)
                    return (tipo.GetGenericTypeDefinition() == typeof(List<>) || tipo.GetGenericTypeDefinition() == typeof(Nullable<>)) && tipo.GetGenericArguments().All(Permitido);
                return tipo.Assembly == typeof(Srl).Assembly || tipo.IsPrimitive || tipo.IsEnum || tipo == typeof(string) || tipo == typeof(decimal) || tipo == typeof(DateTime);
            }
        }
    }
}
