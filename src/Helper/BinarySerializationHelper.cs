using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace WelreVia.Helper
{
    public static class BinarySerializationHelper
    {
        /// <summary>
        /// Reads back an object graph that a BinaryFormatter wrote to the file.
        /// </summary>
        public static object ReadFromFile(string FileName)
        {
            using (FileStream stream = File.OpenRead(FileName))
            {
                return new BinaryFormatter().Deserialize(stream);
            }
        }
    }
}
