// stand-in for the host platform: Kingdee.BOS.Serialization
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Kingdee.BOS.Serialization
{
    /// <summary>
    /// Writes element objects to XML text and reads them back, through System.Xml.Serialization.
    /// It knows a root type and the other types that may appear (as the root or inside it); the root
    /// element of the text names the type that is read.
    /// </summary>
    public class DcxmlSerializer
    {
        private static readonly ConcurrentDictionary<string, XmlSerializer> _serializers = new ConcurrentDictionary<string, XmlSerializer>();

        private readonly List<Type> _knownTypes = new List<Type>();

        public DcxmlSerializer(Type rootType, params Type[] knownTypes)
        {
            if (rootType == null) throw new ArgumentNullException("rootType");
            _knownTypes.Add(rootType);
            if (knownTypes != null)
            {
                foreach (Type type in knownTypes)
                {
                    if (type != null && !_knownTypes.Contains(type)) _knownTypes.Add(type);
                }
            }
        }

        /// <summary>
        /// The object as XML text. <paramref name="baseObject"/> is the object it was derived from; the
        /// stand-in always writes the whole object, so it is not used.
        /// </summary>
        public string SerializeToString(object obj, object baseObject = null)
        {
            if (obj == null) return null;
            XmlSerializer serializer = GetSerializer(obj.GetType());
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            settings.Encoding = new UTF8Encoding(false);
            using (MemoryStream stream = new MemoryStream())
            {
                using (XmlWriter writer = XmlWriter.Create(stream, settings))
                {
                    serializer.Serialize(writer, obj);
                }
                return settings.Encoding.GetString(stream.ToArray());
            }
        }

        /// <summary>
        /// The object the XML text holds; null for blank text. <paramref name="baseObject"/> is the object
        /// it was derived from; the stand-in always reads whole objects, so it is not used.
        /// </summary>
        public object DeserializeFromString(string xml, object baseObject = null)
        {
            if (string.IsNullOrWhiteSpace(xml)) return null;
            Type type = FindRootType(xml);
            XmlSerializer serializer = GetSerializer(type);
            using (StringReader text = new StringReader(xml))
            using (XmlReader reader = XmlReader.Create(text, SecureReaderSettings()))
            {
                return serializer.Deserialize(reader);
            }
        }

        private static XmlReaderSettings SecureReaderSettings()
        {
            XmlReaderSettings settings = new XmlReaderSettings();
            settings.DtdProcessing = DtdProcessing.Prohibit;
            settings.XmlResolver = null;
            return settings;
        }

        /// <summary>The known type whose XML root name is the root element of the text.</summary>
        private Type FindRootType(string xml)
        {
            string rootName = null;
            using (StringReader text = new StringReader(xml))
            using (XmlReader reader = XmlReader.Create(text, SecureReaderSettings()))
            {
                if (reader.MoveToContent() == XmlNodeType.Element) rootName = reader.LocalName;
            }
            Type match = _knownTypes.FirstOrDefault(t => string.Equals(RootName(t), rootName, StringComparison.Ordinal));
            if (match == null)
            {
                throw new InvalidOperationException(string.Format("stand-in: no known type is written as <{0}>", rootName));
            }
            return match;
        }

        private static string RootName(Type type)
        {
            XmlRootAttribute root = type.GetCustomAttribute<XmlRootAttribute>();
            if (root != null && !string.IsNullOrEmpty(root.ElementName)) return root.ElementName;
            XmlTypeAttribute xmlType = type.GetCustomAttribute<XmlTypeAttribute>();
            if (xmlType != null && !string.IsNullOrEmpty(xmlType.TypeName)) return xmlType.TypeName;
            return type.Name;
        }

        /// <summary>One serializer per type and known-type set, kept: each new XmlSerializer with extra types builds an assembly.</summary>
        private XmlSerializer GetSerializer(Type type)
        {
            Type[] extra = _knownTypes.Where(t => t != type).ToArray();
            string key = type.AssemblyQualifiedName + "|" + string.Join("|", extra.Select(t => t.AssemblyQualifiedName).OrderBy(n => n, StringComparer.Ordinal));
            return _serializers.GetOrAdd(key, k => new XmlSerializer(type, extra));
        }
    }
}
