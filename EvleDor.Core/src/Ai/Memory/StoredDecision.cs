using EvleDor.Core.Ai.Frozen;

namespace EvleDor.Core.Ai.Memory
{
    /// <summary>
    /// One decision file as written and read back: its header fields, the quote, the hash over
    /// both, and whether the hash and the file name checked out.
    /// </summary>
    internal sealed class StoredDecision
    {
        public string FileName { get; set; } = "";
        public string Id { get; set; } = "";
        public string Date { get; set; } = "";
        public string Author { get; set; } = "";
        public string Source { get; set; } = "";
        public string Anchor { get; set; } = "";
        public string Supersedes { get; set; } = "";
        public string Status { get; set; } = "";
        public string Subject { get; set; } = "";
        public string Created { get; set; } = "";
        public string Quote { get; set; } = "";
        public string Sha256 { get; set; } = "";
        public bool Verified { get; set; }

        /// <summary>
        /// The record readers see. The status is worked out from the other files (a later record
        /// may supersede this one), and an ambiguous record, one that replaced another or shares
        /// its subject, is flagged as having had an earlier decision.
        /// </summary>
        internal DecisionRecord ToRecord(string status, bool ambiguous)
        {
            return new DecisionRecord
            {
                Id = Id,
                Date = Date,
                Author = Author,
                Source = Source,
                Anchor = Anchor,
                Supersedes = Supersedes,
                Status = status,
                Subject = Subject,
                Quote = Quote,
                Verified = Verified,
                HadEarlier = ambiguous
            };
        }
    }
}
