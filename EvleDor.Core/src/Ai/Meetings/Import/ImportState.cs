/*
 * Lists the outcomes a transcript-file import can report: Ok and eleven failure states.
 */
namespace EvleDor.Core.Ai.Meetings.Import
{
    /// <summary>Outcome of importing a transcript file.</summary>
    public enum ImportState
    {
        /// <summary>
        /// Ok has value zero, so it is the enum's default.
        /// </summary>
        Ok,
        EmptyFile,
        FileTooLarge,
        UnsupportedFormat,
        UnsupportedEncoding,
        Unreadable,
        TooManyLines,
        PasswordProtected,
        NotAZip,
        DecompressedTooLarge,
        NoText,
        MalformedVtt
    }
}
