using System.IO;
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
                return new BinaryFormatter().Deserialize(fs);
        }
    }
}
