namespace EvleDor.Core.Ai.Memory
{
    /// <summary>
    /// The text of one source as a reader gave it: its layout, or the short reason it could not
    /// be read ("missing", "too_large", "scanned", "unsupported", "encrypted", "binary", ...).
    /// A successful read from OCR carries the reason "ocr".
    /// </summary>
    public sealed class SourceText
    {
        public SourceText(bool ok, string text, SourceKind kind, string reason)
        {
            Ok = ok;
            Text = text ?? "";
            Kind = kind;
            Reason = reason ?? "";
        }

        public bool Ok { get; }
        public string Text { get; }
        public SourceKind Kind { get; }
        public string Reason { get; }

        public static SourceText Fail(string reason)
        {
            return new SourceText(false, "", SourceKind.Lines, reason);
        }
    }
}
