using System;
using System.Collections.Generic;
using System.IO;
using EvleDor.Core.Infra;
using EvleDor.Core.Json;

namespace EvleDor.Core.Store
{
    /// <summary>
    /// A plain JSON map  centralModelIdentity → the folder of that model's notebook.
    ///
    /// The link between a model's identity (e.g. its central folder) and its notebook.
    /// Stored in %LOCALAPPDATA%/Garvavel/EvleDor/projects.json, not in the Revit model.
    /// </summary>
    public sealed class ProjectPathRegistry
    {
        private readonly string _path;
        private Dictionary<string, string> _map;

        private ProjectPathRegistry(string path, Dictionary<string, string> map)
        {
            _path = path;
            _map = map;
        }

        /// <summary>The registry file's on-disk path (under %LOCALAPPDATA%\Vitruvius\EvleDor\projects.json).</summary>
        public static string RegistryFilePath()
        {
            // The folder name used here is what decides where the file really lives, whatever the
            // doc comments say.
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Garvavel\EvleDor");
            return Path.Combine(dir, "projects.json");
        }

        /// <summary>
        /// Read the registry file. Missing or unparseable → an empty registry is returned
        /// (the registry is a rebuildable cache). The cause is logged, but never thrown.
        /// </summary>
        public static ProjectPathRegistry Load()
        {
            var path = RegistryFilePath();
            try
            {
                if (File.Exists(path))
                {
                    // A file containing JSON "null" deserializes to null and is replaced with an
                    // empty map instead of failing.
                    var map = MiniJson.Deserialize<Dictionary<string, string>>(File.ReadAllText(path))
                              ?? new Dictionary<string, string>();
                    return new ProjectPathRegistry(path, map);
                }
            }
            catch (Exception ex)
            {
                VsLog.Exception("ProjectPathRegistry.Load", ex); // v18.3: corrupt/missing → empty, logged
            }
            return new ProjectPathRegistry(path, new Dictionary<string, string>());
        }

        /// <summary>
        /// Look up the folder saved for a central-model identity. Returns the folder when known,
        /// null when absent.
        /// </summary>
        public string Get(string centralModelIdentity)
        {
            // A null identity makes TryGetValue throw ArgumentNullException.
            return _map.TryGetValue(centralModelIdentity, out var folder) ? folder : null;
        }

        /// <summary>
        /// Write/replace the folder for a central-model identity, and persist the map.
        /// A disk-write failure (locked file, disk full, no permission) is logged and swallowed:
        /// the registry is a cache that the next successful Set repopulates.
        /// </summary>
        public void Set(string centralModelIdentity, string folder)
        {
            // The in-memory map is updated even when Save fails, so Get returns the new folder for
            // this session.
            _map[centralModelIdentity] = folder;
            Save();
        }

        private void Save()
        {
            // v18.3: a corrupt/locked registry file is a cache → the next run re-populates.
            // Logged, NEVER thrown.
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path));
                // Unique temp name: two Revit instances saving simultaneously can't
                // collide on the same .tmp and corrupt each other's write (C1 v20.3).
                var tmp = _path + ".tmp-" + Guid.NewGuid().ToString("N");
                // The temp file is written in full before the live file is touched, so a crash
                // mid-write leaves the old registry intact.
                File.WriteAllText(tmp, MiniJson.Serialize(_map));
                // Replace the live file with the freshly-serialized one
                if (File.Exists(_path))
                    File.Delete(_path);
                File.Move(tmp, _path);
            }
            catch (Exception ex)
            {
                VsLog.Exception("ProjectPathRegistry.Save", ex);
            }
        }
    }
}
