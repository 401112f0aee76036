namespace EvleDor.Core.Ai.Cards
{
    /// <summary>
    /// Виды артефактов: черновик письма, итоги встречи, отчёт проверки.
    /// </summary>
    public enum ArtifactKind { MailDraft, MeetingSummary, CheckReport }
}
