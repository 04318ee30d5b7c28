// Stand-in for the host game's API: defs, games and their components, mods and their settings,
// messages and the settings window's controls, as the mod calls them. Messages and controls are
// written to standard output as lines of text in place of the game's drawing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml;
using RimWorld;
using UnityEngine;

namespace Verse
{
    public class Def
    {
        public string defName;
        public string label;

        public string LabelCap =>
            string.IsNullOrEmpty(label) ? defName : char.ToUpperInvariant(label[0]) + label.Substring(1);

        /// <summary>Runs once every def is loaded and filled.</summary>
        public virtual void ResolveReferences()
        {
        }
    }

    public static class DefDatabase<T> where T : Def
    {
        private static readonly List<T> defs = new List<T>();

        public static List<T> AllDefsListForReading => defs;

        public static void Add(T def) => defs.Add(def);

        public static T GetNamedSilentFail(string defName) => defs.Find(d => d.defName == defName);
    }

    public class ResearchProjectDef : Def
    {
        public ResearchTabDef tab;
        public float baseCost;

        public bool IsFinished
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => Current.Game != null && Current.Game.researchManager.IsInFinishedSet(this);
        }
    }

    public class ThingDef : Def
    {
        public List<CompProperties> comps;
    }

    public class CompProperties
    {
    }

    public class Thing
    {
    }

    public class Pawn : Thing
    {
        public Faction Faction;
    }

    public static class Current
    {
        public static Game Game;
    }

    public class Game
    {
        public ResearchManager researchManager = new ResearchManager();
        public List<GameComponent> components = new List<GameComponent>();

        /// <summary>Makes one instance of every GameComponent class in the loaded assemblies.</summary>
        public Game()
        {
            foreach (var type in GenTypes.AllTypes)
                if (type.IsSubclassOf(typeof(GameComponent)) && !type.IsAbstract)
                    components.Add((GameComponent)Activator.CreateInstance(type, this));
        }

        public T GetComponent<T>() where T : GameComponent => components.OfType<T>().FirstOrDefault();

        /// <summary>
        /// Each component goes under a node named by its type's full name, and a load leaves a
        /// component with no node as its constructor made it, whereas RimWorld's Game deep-saves
        /// its components as one list.
        /// </summary>
        public void ExposeData()
        {
            foreach (var comp in components)
                Scribe.EnterNode(comp.GetType().FullName, comp.ExposeData);
        }

        public void FinalizeInit()
        {
            foreach (var comp in components)
                comp.FinalizeInit();
        }

        public static Game StartNew()
        {
            Current.Game = new Game();
            Current.Game.FinalizeInit();
            return Current.Game;
        }

        public void SaveToFile(string path) => Scribe.SaveToFile(path, "savegame", ExposeData);

        public static Game LoadFromFile(string path)
        {
            var game = new Game();
            Scribe.LoadFromFile(path, game.ExposeData);
            Current.Game = game;
            game.FinalizeInit();
            return game;
        }
    }

    public abstract class GameComponent
    {
        public virtual void ExposeData()
        {
        }

        public virtual void FinalizeInit()
        {
        }
    }

    /// <summary>What the host reads from a mod's About/About.xml.</summary>
    public class ModContentPack
    {
        public readonly string RootDir, Name, PackageId, Author, Description;

        public ModContentPack(string rootDir)
        {
            var about = new XmlDocument();
            about.Load(Path.Combine(rootDir, "About", "About.xml"));
            var meta = about.DocumentElement;
            RootDir = rootDir;
            Name = meta["name"]?.InnerText;
            PackageId = meta["packageId"]?.InnerText;
            Author = meta["author"]?.InnerText;
            Description = meta["description"]?.InnerText;
        }
    }

    public abstract class Mod
    {
        /// <summary>Where the host keeps the mods' settings files; the host sets it.</summary>
        public static string SettingsFolder;

        private ModSettings modSettings;

        public ModContentPack Content { get; }

        protected Mod(ModContentPack content)
        {
            Content = content;
        }

        public T GetSettings<T>() where T : ModSettings, new()
        {
            if (modSettings == null)
            {
                var settings = new T();
                string path = SettingsFile(typeof(T));
                if (File.Exists(path))
                    Scribe.LoadFromFile(path, settings.ExposeData);
                modSettings = settings;
            }
            return (T)modSettings;
        }

        public void WriteSettings()
        {
            if (modSettings != null)
                Scribe.SaveToFile(SettingsFile(modSettings.GetType()), "SettingsBlock", modSettings.ExposeData);
        }

        private string SettingsFile(Type settingsType) =>
            Path.Combine(SettingsFolder, $"Mod_{Content.PackageId}_{settingsType.Name}.xml");

        public virtual string SettingsCategory() => "";

        public virtual void DoSettingsWindowContents(Rect inRect)
        {
        }
    }

    public abstract class ModSettings
    {
        public virtual void ExposeData()
        {
        }
    }

    public class MessageTypeDef : Def
    {
    }

    public static class MessageTypeDefOf
    {
        public static MessageTypeDef NegativeEvent = new MessageTypeDef { defName = "NegativeEvent" };
        public static MessageTypeDef TaskCompletion = new MessageTypeDef { defName = "TaskCompletion" };
    }

    public static class Messages
    {
        public static void Message(string text, MessageTypeDef type, bool historical) =>
            Console.WriteLine($"[message {type.defName}] {text}");
    }

    /// <summary>
    /// Prints each control as a line. What the player does is set beforehand: where the next
    /// slider is dragged to, and a text that the label of the button to click contains.
    /// </summary>
    public class Listing_Standard
    {
        public static float? DragSliderTo;
        public static string ClickButton;

        public void Begin(Rect rect) => Console.WriteLine("+------------------------------");

        public void Label(string text) => Console.WriteLine("| " + text);

        /// <summary>
        /// The drag is clamped to min..max and used by the next slider only; with none set, the
        /// slider returns its value unchanged, whereas the game's slider follows the mouse.
        /// </summary>
        public float Slider(float value, float min, float max)
        {
            float result = DragSliderTo.HasValue ? Math.Clamp(DragSliderTo.Value, min, max) : value;
            DragSliderTo = null;
            Console.WriteLine($"| slider {min} .. {max}: {value} -> {result}");
            return result;
        }

        public void GapLine() => Console.WriteLine("|------------------------------");

        /// <summary>
        /// The first button drawn whose label contains ClickButton, ignoring case, returns true and
        /// clears it, so one set text clicks at most one button; the game's button returns true on
        /// a mouse click instead.
        /// </summary>
        public bool ButtonText(string label)
        {
            bool clicked = ClickButton != null && label.Contains(ClickButton, StringComparison.OrdinalIgnoreCase);
            if (clicked)
                ClickButton = null;
            Console.WriteLine($"| [{label}]{(clicked ? " (clicked)" : "")}");
            return clicked;
        }

        public void End() => Console.WriteLine("+------------------------------");
    }

    public static class GenTypes
    {
        public static IEnumerable<Type> AllTypes =>
            AppDomain.CurrentDomain.GetAssemblies().SelectMany(TypesOf);

        private static IEnumerable<Type> TypesOf(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types.Where(t => t != null);
            }
        }
    }
}
