// Stand-in for Unity's networking messages, Addressables and BepInEx (plugins, paths, config files, chainloader).
// Not the real libraries: plain working replacements for the example host and the tests.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace UnityEngine.Networking
{
    /// <summary>
    /// This is a plain field that stays true unless it is assigned, unlike Unity, where it reports
    /// whether a server is running. While it is true, Choose in the picker never goes through the
    /// prompt message.
    /// </summary>
    public static class NetworkServer { public static bool active = true; }

    public class NetworkWriter
    {
        readonly MemoryStream stream = new MemoryStream();
        public void Write(byte value) => stream.WriteByte(value);
        public void Write(int value) => stream.Write(BitConverter.GetBytes(value), 0, 4);
        public void Write(uint value) => stream.Write(BitConverter.GetBytes(value), 0, 4);
        public void Write(bool value) => Write((byte)(value ? 1 : 0));
        /// <summary>
        /// This stub writes the object's instance ID as four bytes, or 0 for none, where Unity's
        /// writer sends the ID of the object's network identity. ReadGameObject matches the ID only
        /// against objects with components in StandIn.Loop.
        /// </summary>
        public void Write(GameObject value) => Write(value ? value.GetInstanceID() : 0);
        public byte[] ToArray() => stream.ToArray();
    }

    public class NetworkReader
    {
        readonly byte[] data; int position;
        public NetworkReader(byte[] buffer) { data = buffer; }
        public uint Position => (uint)position;
        public int Length => data.Length;
        public void SeekZero() => position = 0;
        public byte[] ReadBytes(int count)
        {
            if (count < 0 || position + count > data.Length) throw new IndexOutOfRangeException("ReadBytes out of range");
            var bytes = new byte[count]; Array.Copy(data, position, bytes, 0, count); position += count; return bytes;
        }
        public byte ReadByte() => ReadBytes(1)[0];
        public int ReadInt32() => BitConverter.ToInt32(ReadBytes(4), 0);
        public uint ReadUInt32() => BitConverter.ToUInt32(ReadBytes(4), 0);
        public bool ReadBoolean() => ReadByte() != 0;
        public GameObject ReadGameObject()
        {
            int id = ReadInt32();
            return StandIn.Loop.Components.Select(c => c.gameObject).FirstOrDefault(g => g.GetInstanceID() == id);
        }
    }

    public abstract class MessageBase
    {
        public virtual void Deserialize(NetworkReader reader) { }
        public virtual void Serialize(NetworkWriter writer) { }
    }

    public class NetworkMessage { public NetworkReader reader; }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus { None, Succeeded, Failed }

    public struct AsyncOperationHandle<TObject>
    {
        internal sealed class Operation { internal TObject result; internal AsyncOperationStatus status; internal bool done, released; internal Action<AsyncOperationHandle<TObject>> completed; }
        internal Operation operation;
        public bool IsDone => operation != null && operation.done;
        public TObject Result => operation != null ? operation.result : default;
        public AsyncOperationStatus Status => operation?.status ?? AsyncOperationStatus.None;
        public bool IsValid() => operation != null && !operation.released;
        public event Action<AsyncOperationHandle<TObject>> Completed
        {
            add { if (IsDone) value(this); else operation.completed += value; }
            remove { operation.completed -= value; }
        }
    }
}

namespace UnityEngine.AddressableAssets
{
    using UnityEngine.ResourceManagement.AsyncOperations;

    public class AssetReference
    {
        public AssetReference(string guid) { RuntimeKey = guid; }
        public virtual object RuntimeKey { get; }
        public bool RuntimeKeyIsValid() => RuntimeKey is string key && key.Length > 0;
    }

    public class AssetReferenceT<TObject> : AssetReference where TObject : Object { public AssetReferenceT(string guid) : base(guid) { } }

    public static class Addressables
    {
        /// <summary>Stand-in catalog: the assets the game's data file names by key.</summary>
        public static readonly Dictionary<string, Object> Catalog = new Dictionary<string, Object>();
        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key)
        {
            var handle = new AsyncOperationHandle<TObject> { operation = new AsyncOperationHandle<TObject>.Operation() };
            StandIn.Loop.Later(() =>
            {
                var op = handle.operation;
                bool found = key is string name && Catalog.TryGetValue(name, out var asset) && asset is TObject;
                op.result = found ? (TObject)(object)Catalog[(string)key] : default;
                op.status = found ? AsyncOperationStatus.Succeeded : AsyncOperationStatus.Failed;
                op.done = true;
                if (!found) Debug.LogError("Addressables: no asset for key " + key);
                op.completed?.Invoke(handle);
            });
            return handle;
        }
        public static void Release<TObject>(AsyncOperationHandle<TObject> handle) => handle.operation.released = true;
    }
}

namespace BepInEx
{
    using BepInEx.Configuration;

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public static class Paths
    {
        public static string GameRootPath { get; private set; }
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
        internal static void SetGameRoot(string root) => GameRootPath = Path.GetFullPath(root);
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true, info);
        }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    /// <summary>Stand-in chainloader: loads each [BepInPlugin] class from the DLLs in BepInEx/plugins onto one manager object.</summary>
    public static class Chainloader
    {
        public static void Initialize(string gameRoot) => Paths.SetGameRoot(gameRoot);
        /// <summary>
        /// Plugins load in sorted path order with no dependency sorting, unlike BepInEx, which
        /// orders plugins by their declared dependencies.
        /// </summary>
        public static void Start()
        {
            Directory.CreateDirectory(Paths.ConfigPath); Directory.CreateDirectory(Paths.PluginPath);
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
            {
                var file = Path.Combine(Paths.PluginPath, new AssemblyName(args.Name).Name + ".dll");
                return File.Exists(file) ? Assembly.LoadFrom(file) : null;
            };
            var manager = new GameObject("BepInEx_Manager");
            foreach (var file in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories).OrderBy(f => f))
            {
                Type[] types;
                try
                {
                    var name = AssemblyName.GetAssemblyName(file).Name;
                    types = (AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name) ?? Assembly.LoadFrom(file)).GetTypes();
                }
                catch (Exception error) { Debug.LogWarning("Chainloader: skipping " + Path.GetFileName(file) + ": " + error.Message); continue; }
                foreach (var type in types.Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null))
                {
                    var info = type.GetCustomAttribute<BepInPlugin>();
                    Console.WriteLine($"[Info   :   BepInEx] Loading [{info.Name} {info.Version}]");
                    manager.AddComponent(type);
                }
            }
        }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T>
    {
        internal string section, key, description; internal T defaultValue;
        /// <summary>
        /// Setting Value only stores it here. In BepInEx the setter also raises SettingChanged and
        /// can save the file.
        /// </summary>
        public T Value { get; set; }
    }

    public struct KeyboardShortcut
    {
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) { MainKey = mainKey; Modifiers = modifiers ?? new KeyCode[0]; }
        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers { get; }
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && (Modifiers ?? new KeyCode[0]).All(Input.GetKey);
        public override string ToString() => MainKey == KeyCode.None ? "Not set" : string.Join(" + ", new[] { MainKey }.Concat(Modifiers ?? new KeyCode[0]));
        public static KeyboardShortcut Deserialize(string text)
        {
            try
            {
                var keys = text.Split('+').Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim())).ToArray();
                return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
            }
            catch (ArgumentException) { return new KeyboardShortcut(KeyCode.None); }
        }
    }

    /// <summary>Stand-in config file: the BepInEx .cfg text format, read once and rewritten on each Bind.</summary>
    public class ConfigFile
    {
        readonly string path; readonly BepInPlugin owner;
        readonly Dictionary<(string, string), string> stored = new Dictionary<(string, string), string>();
        readonly List<(string section, string key, string description, string type, string defaultValue, Func<string> value)> bound =
            new List<(string, string, string, string, string, Func<string>)>();
        /// <summary>
        /// saveOnInit is ignored. Nothing is written until the first Bind, and each Bind rewrites
        /// the whole file.
        /// </summary>
        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            path = configPath; owner = ownerMetadata;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains('='))
                    stored[(section, line.Substring(0, line.IndexOf('=')).Trim())] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T> { section = section, key = key, description = description, defaultValue = defaultValue, Value = defaultValue };
            // Only bool and KeyboardShortcut values are read back from the file. A stored value of
            // any other type, or a bool that fails to parse, leaves the default, whereas BepInEx
            // converts many more types.
            if (stored.TryGetValue((section, key), out var text))
            {
                if (typeof(T) == typeof(bool) && bool.TryParse(text, out var flag)) entry.Value = (T)(object)flag;
                else if (typeof(T) == typeof(KeyboardShortcut)) entry.Value = (T)(object)KeyboardShortcut.Deserialize(text);
            }
            string Show(T value) => value is bool b ? (b ? "true" : "false") : value.ToString();
            bound.Add((section, key, description, typeof(T).Name, Show(defaultValue), () => Show(entry.Value)));
            Save();
            return entry;
        }

        void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var text = new System.Text.StringBuilder();
            text.AppendLine($"## Settings file was created by plugin {owner?.Name} v{owner?.Version}").AppendLine($"## Plugin GUID: {owner?.GUID}").AppendLine();
            // Only bound entries are written, so keys read from the file but never bound are
            // dropped. BepInEx keeps such orphaned entries when it saves.
            foreach (var group in bound.GroupBy(b => b.section))
            {
                text.AppendLine($"[{group.Key}]").AppendLine();
                foreach (var b in group)
                    text.AppendLine($"## {b.description}").AppendLine($"# Setting type: {b.type}").AppendLine($"# Default value: {b.defaultValue}")
                        .AppendLine($"{b.key} = {b.value()}").AppendLine();
            }
            File.WriteAllText(path, text.ToString());
        }
    }
}
