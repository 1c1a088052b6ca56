/*
 * Stores objects in files or byte arrays with BinaryFormatter and reads them back; every object in
 * the graph must be marked serializable.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace Calmefen.Common
{
    public class ObjBackUp
    {
        public static void SaveData(object obj, string path)
        {
            // FileMode.Create truncates an existing file, so earlier contents are replaced.
            Stream stream = File.Open(path, FileMode.Create, FileAccess.ReadWrite);
            BinaryFormatter formatter = new BinaryFormatter();  //二进制格式器
            try
            {
                formatter.Serialize(stream, obj);   //将对象序例化放入文件中
            }
            finally
            {
                stream.Close();
            }
            stream = null;
            formatter = null;
        }

        public static object ReadData(string path)
        {
            // A missing file returns null, the same value a caller gets for an absent backup.
            if (!System.IO.File.Exists(path))
            {
                return null;
            }
            Stream stream = File.Open(path, FileMode.Open, FileAccess.Read);
            BinaryFormatter formatter = new BinaryFormatter();
            object result;
            try
            {
                result = formatter.Deserialize(stream);
            }
            finally
            {
                stream.Close();
            }
            stream = null;
            formatter = null;
            return result;
        }

        public static byte[] ObjectToByteArray(Object obj)
        {
            // A null object gives a null array, not an empty one.
            if (obj == null)
                return null;
            BinaryFormatter bf = new BinaryFormatter();
            MemoryStream ms = new MemoryStream();
            bf.Serialize(ms, obj);
            return ms.ToArray();
        }

        public static object ByteArrayToObject(byte[] arrBytes)
        {
            MemoryStream ms = new MemoryStream();
            BinaryFormatter bf = new BinaryFormatter();
            ms.Write(arrBytes, 0, arrBytes.Length);
            // Writing leaves the stream position at the end, so it is rewound before Deserialize
            // reads from the current position.
            ms.Seek(0, SeekOrigin.Begin);
            Object obj = bf.Deserialize(ms);
            return obj;
        }
    }
}
