/*
 * Data the extraction job reads and rewrites: the admitted requirements and the ids of chunks
 * already handled. Each requirement carries its verbatim snippet, its typed value fields and an
 * anchor pointing back to the exact chunk, page and lines it came from.
 */
using System;
using System.Collections.Generic;

namespace EvleDor.Core.Ai.Extract
{
    /// <summary>The typed requirement file produced by extraction.</summary>
    public sealed class RequirementFile
    {
        public int SchemaVersion { get; set; } = 1;
        public DateTimeOffset UpdatedAt { get; set; }
        /// <summary>
        /// Replaced wholesale by Tidy after dedupe, and appended to by the job.
        /// </summary>
        public List<Requirement> Requirements { get; set; } = new List<Requirement>();
        /// <summary>
        /// Chunk ids the job skips on later runs. Rewritten in full at the end of each run.
        /// </summary>
        public List<string> ProcessedChunkIds { get; set; } = new List<string>();
    }

    /// <summary>A candidate requirement carrying snippet + anchor.</summary>
    public sealed class Requirement
    {
        /// <summary>Built from DocHash+Axis+Tier+normalized RawSnippet.</summary>
        public string Id { get; set; } = "";
        /// <summary>
        /// Tidy uses DocHash and ChunkId to drop requirements whose chunk left the chunk set.
        /// </summary>
        public RequirementAnchor Anchor { get; set; } = new RequirementAnchor();
        public string RawSnippet { get; set; } = "";
        public string Axis { get; set; } = "";
        public RequirementValueKind ValueKind { get; set; } = RequirementValueKind.Single;
        public double? Value { get; set; }
        public double? ValueHigh { get; set; }
        public List<string> Disjuncts { get; set; } = new List<string>();
        public string Operator { get; set; } = "";
        public string Unit { get; set; } = "";
        public string ScopeText { get; set; } = "";
        public AuthorityTier AuthorityTier { get; set; } = AuthorityTier.Consultant;
        /// <summary>
        /// Defaults to mandatory; the job always overwrites it with the model's answer.
        /// </summary>
        public bool Mandatory { get; set; } = true;
        public bool CostImpact { get; set; }
        public bool Uncertain { get; set; }
        public string DisputedReason { get; set; }
        public string ProviderLabel { get; set; } = "";
    }

    public sealed class RequirementAnchor
    {
        public string DocHash { get; set; } = "";
        public int Page { get; set; }
        public int LineFirst { get; set; }
        public int LineLast { get; set; }
        /// <summary>
        /// Also used as the subject of operator-unsafe and anchoring questions.
        /// </summary>
        public string ChunkId { get; set; } = "";
    }
}
