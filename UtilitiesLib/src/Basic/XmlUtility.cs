using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml.Serialization;
using UtilitiesLib.Log;

namespace UtilitiesLib.Basic
{
    public static class XmlUtility
    {
        static readonly Logger Log = Logger.Get("XmlUtility", null);

        /// Cache to speed up serialization.
        static readonly Dictionary<Type, XmlSerializer> SerializerDic = new Dictionary<Type, XmlSerializer>();

        /// <summary>
        /// Saves an object to a file in XML format.
        /// </summary>
        //  * @param obj Object to serialize
        public static bool SaveObject(object obj, string path)
        {
            try
            {
                string directoryPath = Path.GetDirectoryName(path);
                // GetDirectoryName returns null for a root path, and no file is written in that
                // case.
                if (directoryPath == null)
                {
                    return false;
                }

                if (directoryPath.Length > 0 && !Directory.Exists(directoryPath))
                {
                    Directory.CreateDirectory(directoryPath);
                }

                using (System.IO.FileStream fs = new System.IO.FileStream(path, System.IO.FileMode.Create, System.IO.FileAccess.Write))
                {
                    GetXmlSerializer(obj.GetType()).Serialize(fs, obj);
                }

                return true;
            }
            catch(System.IO.IOException)
            {
            }
            catch(System.UnauthorizedAccessException)
            {
            }
            return false;
        }

        /// <summary>
        /// Reads an object from a file in XML format.
        /// </summary>
        //  * @param path File path
        //  * @return null if it fails.
        public static T LoadObject<T>(string path) where T : class
        {
            if (!System.IO.File.Exists(path))
            {
                return null;
            }

            try
            {
                using (System.IO.FileStream fs = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                {
                    XmlSerializer xs = GetXmlSerializer(typeof(T));
                    try
                    {
                        return (T)xs.Deserialize(fs);
                    }
                    catch(System.Exception)
                    {
                        // Any deserialization failure, including malformed XML or a type mismatch,
                        // yields null instead of an exception.
                        return null;
                    }
                }
            }
            catch(System.IO.IOException)
            {
            }
            catch(System.UnauthorizedAccessException)
            {
            }
            return null;
        }

        /// <summary>
        /// Serializes an object into XML in binary format.
        /// </summary>
        //  * @param obj Object to serialize
        public static byte[] Serialize(object obj)
        {
            using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
            {
                GetXmlSerializer(obj.GetType()).Serialize(ms, obj);
                // ToArray still returns the buffer after Close, so closing before reading is
                // allowed.
                ms.Close();
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Serializes an object into an XML string.
        /// </summary>
        //  * @param obj Object to serialize
        public static string StringSerialize(object obj, bool removeHeadTag = false)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            using (System.IO.StringWriter sw = new System.IO.StringWriter(sb))
            {
                GetXmlSerializer(obj.GetType()).Serialize(sw, obj);
            }

            string txt = sb.ToString();
            if (removeHeadTag)
            {
                // Removes the XML declaration on the first line and all attributes of the root
                // element, keeping only its name; a root tag with no space makes IndexOf return -1
                // and Substring throw.
                var lines = txt.Split('\n');
                if (lines.Length <= 1)
                {
                    return "";
                }

                string headLine = lines[1];
                int c = headLine.IndexOf(' ');
                lines[1] = headLine.Substring(0, c) + ">";

                return string.Join("\n", lines, 1, lines.Length - 1);
            }

            return txt;
        }

        /// <summary>
        /// Deserializes an object in a binary string in XML format.
        /// </summary>
        //  * @param bytes byte string
        //  * @param type Type to deserialize
        //  * @return null if it fails.
        public static object Deserialize(byte[] bytes, Type type)
        {
            using (System.IO.MemoryStream ms = new System.IO.MemoryStream(bytes))
            {
                XmlSerializer xs = GetXmlSerializer(type);
                try
                {
                    return xs.Deserialize(ms);
                }
                catch(System.Exception)
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Returns an XmlSerializer instance with a cache.
        /// </summary>
        //  * @param type Serialised type
        static XmlSerializer GetXmlSerializer(Type type)
        {
            XmlSerializer serializer;
            lock (SerializerDic)
            {
                if (!SerializerDic.TryGetValue(type, out serializer))
                {
                    serializer = CreateXmlSerializer(type);
                    SerializerDic[type] = serializer;
                }
            }

            return serializer;
        }

        /// <summary>
        /// Returns an XmlSerializer instance
        /// </summary>
        //  * @param type Serialised type
        static XmlSerializer CreateXmlSerializer(Type type)
        {
            XmlAttributeOverrides attribs = new XmlAttributeOverrides();
            XmlAttributes attrs = new XmlAttributes();
            XmlElementAttribute attr = new XmlElementAttribute();
            attr.Type = typeof(bool);
            attr.ElementName = "Error";
            attrs.XmlElements.Add(attr);

            // Every serializer, whatever the root type, gets this TimeSpan override, so cached
            // serializers stay consistent with each other.
            attribs.Add(typeof(TimeSpan), attrs);

            return new XmlSerializer(type, attribs);
        }
    }
}
