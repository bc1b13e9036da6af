using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml.Serialization;
using System.Text.RegularExpressions;
using Microsoft.SharePoint;

namespace HarePoint.KnowledgeBase.Utils
{
    public static class XmlUtils
    {
        private static readonly Dictionary<string, XmlSerializer> serializerCache = new Dictionary<string, XmlSerializer>();
        private static readonly object serializerCacheLock = new object();

        private static XmlSerializer GetSerializer(Type type, Type[] extraTypes)
        {
            StringBuilder key = new StringBuilder(type.AssemblyQualifiedName);
            foreach (Type t in extraTypes)
                key.Append('|').Append(t == null ? string.Empty : t.AssemblyQualifiedName);
            string k = key.ToString();
            lock (serializerCacheLock)
            {
                XmlSerializer s;
                if (!serializerCache.TryGetValue(k, out s))
                {
                    s = new XmlSerializer(type, extraTypes);
                    serializerCache[k] = s;
                }
                return s;
            }
        }

       /// <summary>
       /// Кодирует имя тэга XML в формат допустимых названий. Символы, недопустимые для XML, заменяются последовательностями _xnnnn_, в которых nnnn - код недопустимого символа.
       /// </summary>
       /// <param name="valueToEncode">Закодируемое имя.</param>
       /// <returns>Имя, которое может быть использовано в качестве названия тэга XML.</returns>
       public static string XmlNameEncode(string valueToEncode)
        {
            if (string.IsNullOrEmpty(valueToEncode))
            {
                return valueToEncode;
            }

            System.Text.StringBuilder sb = new System.Text.StringBuilder(valueToEncode.Length);
            foreach (char c in valueToEncode)
            {
                if ((('a' <= c) && (c <= 'z')) || (('A' <= c) && (c <= 'Z')) ||
                    Char.IsDigit(c) || (c == '_'))
                {
                    sb.Append(c);
                }
                else
                {
                    sb.AppendFormat("_x{0:x4}_", (int)c);
                }
            }

            return sb.ToString();
        }

        /// <summary>
       /// Удаляет из XML-документа определения пространств имён.
       /// </summary>
       /// <param name="xml">Документ XML</param>
       /// <returns>Документ XML без определения пространств имён.</returns>
       public static string StripXmlNamespace(string xml)
        {
            xml = Regex.Replace(xml, "(xmlns:?[^=]*=[\"][^\"]*[\"])", "", RegexOptions.IgnoreCase | RegexOptions.Multiline);
            return xml;
        }

       /// <summary>
       /// Сериализует указанный объект в XML-строку.
       /// </summary>
       /// <typeparam name="T">Тип сериализуемого объекта.</typeparam>
       /// <param name="obj">Сериализуемый объект.</param>
       /// <returns>Строка с данными об объекте.</returns>
       public static string SerializeXml<T>(T obj)
        {
            return XmlUtils.SerializeXml<T>(obj, null);
        }

       /// <summary>
       /// Сериализует указанный объект в XML-строку, используя дополнительный набор типов для сериализации.
       /// Используется при сериализации объектов, имеющих свойства, тип которых является базовый классом для нескольких классов.
       /// </summary>
       /// <typeparam name="T">Тип сериализуемого объекта.</typeparam>
       /// <param name="obj">Сериализуемый объект.</param>
       /// <param name="extraTypes">Дополнительный набор типов для сериализации.</param>
       /// <returns>Строка с данными об объекте.</returns>
       public static string SerializeXml<T>(T obj, Type[] extraTypes)
        {
            if (obj == null)
            {
                throw new ArgumentNullException("obj");
            }

            XmlSerializer x = null;
            if (extraTypes == null)
                x = new XmlSerializer(typeof(T));
            else
                x = GetSerializer(typeof(T), extraTypes);

            using (MemoryStream ms = new MemoryStream())
            {
                x.Serialize(ms, obj);
                ms.Seek(0, SeekOrigin.Begin);
                using (StreamReader sr = new StreamReader(ms))
                {
                    return sr.ReadToEnd();
                }
            }
        }

       /// <summary>
       /// Десериализует из строки XML объект указанного типа.
       /// </summary>
       /// <typeparam name="T">Ожидаемый тип десериализуемого объекта</typeparam>
       /// <param name="xmlString">Строка, из которой производится десериализация объекта.</param>
       /// <returns>Экземпляр десериализованного объекта.</returns>
       public static T DeserializeXml<T>(string xmlString) where T : class
        {
            return XmlUtils.DeserializeXml<T>(xmlString, null);
        }
        
        /// <summary>
       /// Десериализует из строки XML объект указанного типа. Используется, когда десериализуемый класс имеет свойства, тип которых является базовым для нескольких классов.
        /// </summary>
       /// <typeparam name="T">Ожидаемый тип десериализуемого объекта</typeparam>
       /// <param name="xmlString">Строка, из которой производится десериализация объекта.</param>
       /// <param name="extraTypes">Дополнительные типы, которые могут содержать свойства целевого объекта.</param>
       /// <returns>Экземпляр десериализованного объекта.</returns>
       public static T DeserializeXml<T>(string xmlString, Type[] extraTypes) where T: class
        {
            if (string.IsNullOrEmpty(xmlString))
            {
                return default(T);
            }

            XmlSerializer x = null;
            if (extraTypes == null)
                x = new XmlSerializer(typeof(T));
            else
                x = GetSerializer(typeof(T), extraTypes);

            using (MemoryStream ms = new MemoryStream())
            {
                UTF8Encoding encoding = new UTF8Encoding();
                byte[] bytes = encoding.GetBytes(xmlString);
                // прочитали строку в память
                ms.Write(bytes, 0, bytes.Length);
                ms.Seek(0, SeekOrigin.Begin);
                // десериализовали в объект
                return (T)x.Deserialize(ms);
            }
        }
    }
}
