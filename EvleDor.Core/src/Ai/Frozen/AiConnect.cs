/*
 * Plain data shapes for key checks, model listings, fit-gate results and the agent's memory
 * (decisions, search hits, conversation turns, instruction-file blocks), plus the fixed key-check
 * outcome codes. None of these types holds logic; they only carry values between the code that
 * fills them and the code that reads them. Every string property starts as an empty string rather
 * than null, and every list starts empty, so readers can skip null checks on a freshly built
 * instance.
 */
using System.Collections.Generic;

namespace EvleDor.Core.Ai.Frozen
{
    /// <summary>The seven frozen key-check outcome codes.</summary>
    public static class KeyCheckCodes
    {
        public const string Valid = "key.valid";
        public const string Rejected = "key.rejected";
        public const string NoBalance = "key.no_balance";
        public const string Quota = "key.quota";
        public const string NoNetwork = "key.no_network";
        public const string ModelUnavailable = "key.model_unavailable";
        public const string WrongEngine = "key.wrong_engine";
        /// <summary>
        /// Repeats the seven constants in their declared order so a caller can enumerate or
        /// validate an outcome code. A new code must be added both as a constant and to this list,
        /// or it will be missing from any check made against All.
        /// </summary>
        public static readonly IReadOnlyList<string> All = new string[]
        {
            Valid, Rejected, NoBalance, Quota, NoNetwork, ModelUnavailable, WrongEngine
        };
    }

    public sealed class ModelInfo
    {
        public string Id { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string RetirementDate { get; set; } = "";   // yyyy-mm-dd, may be unknown
        public double PriceInPerM { get; set; }
        public double PriceOutPerM { get; set; }
        public bool Verified { get; set; }
    }

    /// <summary>A judged fixed-12 fit result.</summary>
    public sealed class FitResult
    {
        public int Passed { get; set; }
        /// <summary>
        /// Defaults to 12, so a result built without setting Total still reports against the fixed
        /// case count. Passed and FailedCaseIds are filled in independently by whoever judges the
        /// run.
        /// </summary>
        public int Total { get; set; } = 12;
        public EngineMode Mode { get; set; }
        public List<string> FailedCaseIds { get; set; } = new List<string>();
        public int TokensIn { get; set; }
        public int TokensOut { get; set; }
        public double EstimatedCostUsd { get; set; }
    }

    // ---------------- agent memory ----------------

    public sealed class EngineTransparency
    {
        public string EngineNameHe { get; set; } = "";
        public string WhereKey { get; set; } = "";
        public string WhatKey { get; set; } = "";
        public string ImprovesKey { get; set; } = "";
        public string WhoPaysKey { get; set; } = "";
    }

    public sealed class DecisionDraft
    {
        public string Subject { get; set; } = "";
        public string Quote { get; set; } = "";
        public string SourcePath { get; set; } = "";
        public string SourceText { get; set; } = "";
        public string Author { get; set; } = "";
        public string Supersedes { get; set; } = "";
    }

    public sealed class DecisionRecord
    {
        /// <summary>
        /// HadEarlier, Supersedes and Status are plain values set by the code that writes the
        /// record; nothing in this type ties them to one another.
        /// </summary>
        public bool HadEarlier { get; set; }
        public string Id { get; set; } = "";
        public string Date { get; set; } = "";
        public string Author { get; set; } = "";
        public string Source { get; set; } = "";
        public string Anchor { get; set; } = "";
        public string Supersedes { get; set; } = "";
        /// <summary>
        /// Starts as active, and Verified starts as true, so a record built without touching either
        /// reads as an active, verified decision until code clears them.
        /// </summary>
        public string Status { get; set; } = "active";
        public string Subject { get; set; } = "";
        public string Quote { get; set; } = "";
        /// <summary>Whether the quote was verified against its source.</summary>
        public bool Verified { get; set; } = true;
    }

    public sealed class SearchHit
    {
        public double Score { get; set; }
        public string Path { get; set; } = "";
        public string FileName { get; set; } = "";
        public string Snippet { get; set; } = "";
        public string Anchor { get; set; } = "";
    }

    public sealed class ConversationEntry
    {
        public string Role { get; set; } = "";      // user | assistant
        public string Text { get; set; } = "";
        public string Utc { get; set; } = "";
    }

    public sealed class AgentsMdBlock
    {
        /// <summary>
        /// Present, Truncated and ChangedOutside all start false and ChangedDate starts empty, so a
        /// default block describes an absent, untouched file.
        /// </summary>
        public bool Present { get; set; }
        public string Text { get; set; } = "";
        public bool Truncated { get; set; }
        public bool ChangedOutside { get; set; }
        public string ChangedDate { get; set; } = "";
        public string NoteHe { get; set; } = "";
    }
}
