/*
 * Plain data shapes for a document index. AiRegistry holds flat lists of document entries and page
 * records, and AiChunkFile groups text chunks under one DocHash. The classes hold no logic. Every
 * string and list property has an initializer, except RevisionOf and Reason, so a new object
 * exposes "" or an empty list rather than null.
 */
using System;
using System.Collections.Generic;
using EvleDor.Core.Ai.Frozen;

namespace EvleDor.Core.Ai.Model
{
    /// <summary>
    /// Paths is a list, so one entry with a single ContentHash can carry several file paths.
    /// </summary>
    public sealed class AiDocEntry
    {
        public string ContentHash { get; set; } = "";
        public List<string> Paths { get; set; } = new List<string>();
        public string Kind { get; set; } = "";
        public DateTimeOffset FirstSeenUtc { get; set; }
        /// <summary>
        /// RevisionOf has no initializer, so it stays null until set, unlike the empty-string
        /// defaults around it.
        /// </summary>
        public string RevisionOf { get; set; }
        public bool Superseded { get; set; }
        public int PageCount { get; set; }

        public int GateVersion { get; set; }
    }

    public sealed class AiPageRecord
    {
        public string DocHash { get; set; } = "";
        public int PageIndex { get; set; }
        public AiPageState State { get; set; }

        /// <summary>
        /// Reason defaults to null, not "", so readers must handle null.
        /// </summary>
        public string Reason { get; set; }

        public int GlyphCount { get; set; }

        public double GarbageRatio { get; set; }
    }

    public sealed class AiChunk
    {
        public string ChunkId { get; set; } = "";
        public string DocHash { get; set; } = "";
        public int PageIndex { get; set; }
        public int LineFirst { get; set; }
        public int LineLast { get; set; }

        public string Text { get; set; } = "";

        public bool IsCandidate { get; set; }

        public bool OperatorUnsafe { get; set; }

        public ChunkDisposition Disposition { get; set; }
    }

    public sealed class AiRegistry
    {
        /// <summary>
        /// A freshly constructed registry reports schema version 1 and has empty document and page
        /// lists.
        /// </summary>
        public int SchemaVersion { get; set; } = 1;
        public DateTimeOffset UpdatedAt { get; set; }
        public List<AiDocEntry> Documents { get; set; } = new List<AiDocEntry>();
        public List<AiPageRecord> Pages { get; set; } = new List<AiPageRecord>();
    }

    public sealed class AiChunkFile
    {
        public string DocHash { get; set; } = "";
        public List<AiChunk> Chunks { get; set; } = new List<AiChunk>();
    }
}
