using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace PhotoSizer.Core
{
    public sealed class Settings
    {
        /// <summary>"system", "light" or "dark".</summary>
        public string Theme = "system";
        /// <summary>"en", "ar" or "bn".</summary>
        public string Locale = "en";
        /// <summary>Sizes in KB the user saved, sorted.</summary>
        public List<int> MyPresets = new List<int>();
    }

    public sealed class HistoryEntry
    {
        public string Name = "", Path = "";
        public long Bytes, OriginalBytes;
        public int Width, Height;
        public DateTime At;
    }

    /// <summary>Settings and history, kept together in one JSON file.</summary>
    public sealed class Store
    {
        /// <summary>The built-in sizes the editor shows first.</summary>
        public static readonly int[] KbPresets = { 20, 50, 100, 200, 500, 1024 };

        static readonly JsonSerializerOptions Json = new JsonSerializerOptions { IncludeFields = true, WriteIndented = true };

        readonly string _path;
        public Settings S = new Settings();
        /// <summary>Newest first.</summary>
        public List<HistoryEntry> History = new List<HistoryEntry>();

        sealed class Document
        {
            public Settings Settings;
            public List<HistoryEntry> History;
        }

        /// <summary>null means settings.json beside the program's log.</summary>
        public Store(string path)
        {
            _path = path ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PrinoVik", "settings.json");
            // A missing or unreadable file leaves the defaults.
            try
            {
                if (!File.Exists(_path)) return;
                Document d = JsonSerializer.Deserialize<Document>(File.ReadAllText(_path), Json);
                S = d.Settings ?? S;
                History = d.History ?? History;
            }
            catch (Exception) { }
        }

        public void Save()
        {
            string dir = Path.GetDirectoryName(Path.GetFullPath(_path));
            Directory.CreateDirectory(dir);
            File.WriteAllText(_path, JsonSerializer.Serialize(new Document { Settings = S, History = History }, Json));
        }

        public void AddHistory(HistoryEntry entry)
        {
            History.Insert(0, entry);
            Save();
        }

        /// <summary>false when the size is already a built-in or a saved preset.</summary>
        public bool AddPreset(int kb)
        {
            if (KbPresets.Contains(kb) || S.MyPresets.Contains(kb)) return false;
            S.MyPresets.Add(kb);
            S.MyPresets.Sort();
            Save();
            return true;
        }
    }
}
