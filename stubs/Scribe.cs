// Stand-in for the host game's API: saving and loading values, dictionaries and whole games as
// XML, as the mod's ExposeData methods call it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;

namespace Verse
{
    /// <summary>
    /// Only Inactive, Saving and LoadingVars exist here and a load is one pass, whereas RimWorld's
    /// Scribe also runs cross-reference and post-load passes after LoadingVars.
    /// </summary>
    public enum LoadSaveMode
    {
        Inactive,
        Saving,
        LoadingVars,
    }

    public enum LookMode
    {
        Value,
        Def,
    }

    public static class Scribe
    {
        public static LoadSaveMode mode;

        private static XmlElement curNode;

        public static void SaveToFile(string path, string rootName, Action expose)
        {
            var doc = new XmlDocument();
            Run(LoadSaveMode.Saving, (XmlElement)doc.AppendChild(doc.CreateElement(rootName)), expose);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            doc.Save(path);
        }

        public static void LoadFromFile(string path, Action expose)
        {
            var doc = new XmlDocument();
            doc.Load(path);
            Run(LoadSaveMode.LoadingVars, doc.DocumentElement, expose);
        }

        private static void Run(LoadSaveMode newMode, XmlElement root, Action expose)
        {
            mode = newMode;
            curNode = root;
            try
            {
                expose();
            }
            finally
            {
                mode = LoadSaveMode.Inactive;
                curNode = null;
            }
        }

        /// <summary>Runs expose inside the child node of that label; a load skips a missing node.</summary>
        public static void EnterNode(string label, Action expose)
        {
            var parent = curNode;
            curNode = Node(label);
            try
            {
                if (curNode != null)
                    expose();
            }
            finally
            {
                curNode = parent;
            }
        }

        /// <summary>Saving makes a new child node of that label; loading finds it, or null.</summary>
        internal static XmlElement Node(string label) => mode == LoadSaveMode.Saving
            ? (XmlElement)curNode.AppendChild(curNode.OwnerDocument.CreateElement(label))
            : curNode[label];

        internal static string ToText(object value, LookMode lookMode) => lookMode == LookMode.Def
            ? ((Def)value).defName
            : Convert.ToString(value, CultureInfo.InvariantCulture);

        internal static object FromText(string text, Type type, LookMode lookMode) => lookMode == LookMode.Def
            ? DefLoader.GetDef(type, text)
            : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
    }

    public static class Scribe_Values
    {
        public static void Look<T>(ref T value, string label, T defaultValue = default, bool forceSave = false)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (forceSave || !Equals(value, defaultValue))
                    Scribe.Node(label).InnerText = Scribe.ToText(value, LookMode.Value);
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                var node = Scribe.Node(label);
                value = node == null ? defaultValue : (T)Scribe.FromText(node.InnerText, typeof(T), LookMode.Value);
            }
        }
    }

    public static class Scribe_Collections
    {
        /// <summary>
        /// Each entry is written as an li holding a key and a value element, whereas RimWorld
        /// writes a dictionary as separate keys and values lists, so the two save formats differ.
        /// </summary>
        public static void Look<K, V>(ref Dictionary<K, V> dict, string label, LookMode keyLookMode, LookMode valueLookMode)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (dict == null)
                    return;
                var node = Scribe.Node(label);
                var doc = node.OwnerDocument;
                foreach (var pair in dict)
                {
                    var li = node.AppendChild(doc.CreateElement("li"));
                    li.AppendChild(doc.CreateElement("key")).InnerText = Scribe.ToText(pair.Key, keyLookMode);
                    li.AppendChild(doc.CreateElement("value")).InnerText = Scribe.ToText(pair.Value, valueLookMode);
                }
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                var node = Scribe.Node(label);
                dict = node == null ? null : new Dictionary<K, V>();
                if (node == null)
                    return;
                foreach (XmlElement li in node.SelectNodes("li"))
                {
                    // An entry whose def is no longer loaded is dropped.
                    var key = Scribe.FromText(li["key"].InnerText, typeof(K), keyLookMode);
                    if (key != null)
                        dict[(K)key] = (V)Scribe.FromText(li["value"].InnerText, typeof(V), valueLookMode);
                }
            }
        }
    }
}
