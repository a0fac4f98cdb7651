// Stand-in for SideLoader's XML serializer cache: one XmlSerializer a type, each built with
// every template type as an extra type.

using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;

namespace SideLoader
{
    public static class Serializer
    {
        public static Dictionary<Type, XmlSerializer> xmlCache = new Dictionary<Type, XmlSerializer>();

        public static Type[] SLTypes { get; } = { typeof(SL_Item), typeof(SL_Recipe) };

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static XmlSerializer GetXmlSerializer(Type type)
        {
            XmlSerializer serializer;
            if (!xmlCache.TryGetValue(type, out serializer)) xmlCache[type] = serializer = new XmlSerializer(type, SLTypes);
            return serializer;
        }
    }
}
