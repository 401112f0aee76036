using System;
using System.Collections.Generic;

namespace EvleDor.Core.Ai.Config {
    // The per-user PROJECT REGISTRY data: the known projects (folder, name, identity and team), the selected one,
    // and an optional pending request to open a project.

    /// <summary>One project the user has worked with.</summary>
    public sealed class KnownProject {
        public DateTimeOffset LastUsedUtc { get; set; }
        public string Folder { get; set; } = "";
        public string Name { get; set; } = "";
        public string Id { get; set; } = "";
        public List<string> Team { get; set; } = new List<string>();
    }

    /// <summary>A request to open a project folder, optionally with a model.</summary>
    public sealed class ProjectRequest {
        public DateTimeOffset AtUtc { get; set; }
        public ModelRequest Model { get; set; }
        public string Folder { get; set; } = "";
    }

    /// <summary>The model part of a <see cref="ProjectRequest"/>.</summary>
    public sealed class ModelRequest {
        public bool Link { get; set; }
        public string Id { get; set; } = "";
        public string Kind { get; set; } = "file";
        public string Path { get; set; } = "";
        public string Title { get; set; } = "";
    }

    /// <summary>The registry file: version, known projects, the selected project and a pending request.</summary>
    public sealed class ProjectRegistryFile {
        /// <summary>
        /// Null when there is no pending open request.
        /// </summary>
        public ProjectRequest Request { get; set; }
        public int Version { get; set; } = 1;
        public List<KnownProject> Projects { get; set; } = new List<KnownProject>();
        /// <summary>
        /// Empty when no project is selected.
        /// </summary>
        public string Selected { get; set; } = "";
    }
}
