// Stand-in for the host game's API: loading defs and patches from XML, and loading a mod from its
// folder, as the game does before the mod's code runs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;

namespace Verse
{
    public static class DefLoader
    {
        /// <summary>The stand-in's own game defs, copied beside the program.</summary>
        public static string GameDataFolder => Path.Combine(AppContext.BaseDirectory, "Data");

        /// <summary>
        /// Joins every Defs file of the folders into one document, applies the patches to it, then
        /// makes a def of each element, named by its type, and fills its fields from the children.
        /// </summary>
        public static void LoadDefs(IEnumerable<string> defFolders, IEnumerable<string> patchFolders)
        {
            var doc = new XmlDocument();
            var root = doc.AppendChild(doc.CreateElement("Defs"));
            foreach (var file in XmlFiles(defFolders))
                foreach (var node in Elements(Load(file).DocumentElement))
                    root.AppendChild(doc.ImportNode(node, true));
            foreach (var file in XmlFiles(patchFolders))
                foreach (var operation in Elements(Load(file).DocumentElement))
                    ApplyPatch(doc, operation);

            // All defs exist before any is filled, so that they can refer to each other by name.
            var made = new List<(Def def, XmlElement node)>();
            foreach (var node in Elements(root))
            {
                var def = (Def)Activator.CreateInstance(FindType(node.Name));
                def.defName = node["defName"]?.InnerText;
                Database(def.GetType()).GetMethod("Add").Invoke(null, new object[] { def });
                made.Add((def, node));
            }
            foreach (var (def, node) in made)
                Fill(def, node);
            foreach (var (def, _) in made)
                def.ResolveReferences();
        }

        public static Def GetDef(Type defType, string defName) =>
            (Def)Database(defType).GetMethod("GetNamedSilentFail").Invoke(null, new object[] { defName });

        private static Type Database(Type defType) => typeof(DefDatabase<>).MakeGenericType(defType);

        private static void ApplyPatch(XmlDocument doc, XmlElement operation)
        {
            if (operation.GetAttribute("Class") != "PatchOperationAdd")
                throw new NotSupportedException("Unknown patch operation " + operation.GetAttribute("Class"));
            foreach (XmlNode target in doc.SelectNodes(operation["xpath"].InnerText))
                foreach (var node in Elements(operation["value"]))
                    target.AppendChild(doc.ImportNode(node, true));
        }

        private static void Fill(object obj, XmlElement node)
        {
            foreach (var child in Elements(node))
            {
                var field = obj.GetType().GetField(child.Name)
                    ?? throw new InvalidOperationException($"{obj.GetType().Name} has no field {child.Name}");
                field.SetValue(obj, Read(child, field.FieldType, field.GetValue(obj)));
            }
        }

        private static object Read(XmlElement node, Type type, object existing)
        {
            string className = node.GetAttribute("Class");
            if (className != "")
                type = FindType(className);
            if (typeof(Def).IsAssignableFrom(type))
                return GetDef(type, node.InnerText)
                    ?? throw new InvalidOperationException($"No {type.Name} named {node.InnerText}");
            if (type == typeof(string) || type.IsPrimitive)
                return Convert.ChangeType(node.InnerText, type, CultureInfo.InvariantCulture);
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                // A list given twice, as when a patch adds another, holds the items of both.
                var list = (IList)(existing ?? Activator.CreateInstance(type));
                foreach (var li in Elements(node))
                    list.Add(Read(li, type.GetGenericArguments()[0], null));
                return list;
            }
            var obj = Activator.CreateInstance(type);
            Fill(obj, node);
            return obj;
        }

        /// <summary>A full type name from any loaded assembly, or a def type's short name.</summary>
        private static Type FindType(string name) =>
            GenTypes.AllTypes.FirstOrDefault(t => t.FullName == name || t.Name == name && t.IsSubclassOf(typeof(Def)))
            ?? throw new InvalidOperationException("No type named " + name);

        private static IEnumerable<string> XmlFiles(IEnumerable<string> folders) =>
            folders.Where(Directory.Exists)
                .SelectMany(folder => Directory.GetFiles(folder, "*.xml", SearchOption.AllDirectories).OrderBy(f => f));

        private static XmlDocument Load(string file)
        {
            var doc = new XmlDocument();
            doc.Load(file);
            return doc;
        }

        private static IEnumerable<XmlElement> Elements(XmlNode node) => node.ChildNodes.OfType<XmlElement>();
    }

    public static class LoadedModManager
    {
        /// <summary>
        /// Loads the game's defs with the mod's Defs/ and Patches/, reads its About/About.xml and
        /// makes each Mod class of its assembly with it.
        /// </summary>
        public static List<Mod> LoadMod(string rootDir, Assembly assembly)
        {
            DefLoader.LoadDefs(new[] { DefLoader.GameDataFolder, Path.Combine(rootDir, "Defs") },
                new[] { Path.Combine(rootDir, "Patches") });
            var content = new ModContentPack(rootDir);
            return assembly.GetTypes()
                .Where(t => t.IsSubclassOf(typeof(Mod)) && !t.IsAbstract)
                .Select(t => (Mod)Activator.CreateInstance(t, content))
                .ToList();
        }
    }
}
