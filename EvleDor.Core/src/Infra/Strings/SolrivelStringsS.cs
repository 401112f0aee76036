/*
 * Holds the text of SOLRIVEL's shell screens in one static table, keyed by dotted names under
 * "solrivel.shell." and grouped by screen: navigation and chat, importing and its stages, consent
 * and recording, ending a recording, a meeting's tabs, term corrections, transcription settings
 * and recorder errors. Each key maps to a two-element array with the Hebrew text at index 0 and
 * the English text at index 1. The table is built once, when the class is first used. Several
 * texts carry numbered placeholders such as {0} and {1}, and each uses the same markers in both
 * languages.
 */
namespace EvleDor.Core.Infra.Strings;

using System.Collections.Generic;

/// <summary>
/// The strings of the shell that SOLRIVEL lives in: its name, the buttons around the chat, and the
/// words it says about itself. Each entry holds the Hebrew text first and the English text second.
/// </summary>
internal static class SolrivelStringsS
{
    /// <summary>
    /// Built with indexer assignments, so a repeated key replaces the earlier entry without an
    /// error. The readonly modifier only stops the field from being reassigned; entries can still
    /// be changed at run time. The "\n" in the cloud and settings intro texts is a real line break,
    /// and the \" marks in the accept-all note are quote characters. With the placeholder filled
    /// in, "solrivel.shell.meeting.part" with 2 and 5 reads "Part 2 of 5", and
    /// "solrivel.shell.model.progress" with 40 reads "Downloading the transcription component...
    /// 40%". Several keys, such as the chat and caption "Close", share the same words but are
    /// separate entries.
    /// </summary>
    internal static readonly Dictionary<string, string[]> Entries = new Dictionary<string, string[]>
    {
        // The bar around the chat, above and below it.
        ["solrivel.shell.nav.home"] = new[] { "בית", "Home" },
        ["solrivel.shell.nav.back"] = new[] { "חזרה לבית", "Back to home" },
        ["solrivel.shell.nav.settings"] = new[] { "הגדרות", "Settings" },
        ["solrivel.shell.chat.open"] = new[] { "שאל על הפגישות", "Ask about the meetings" },
        ["solrivel.shell.chat.close"] = new[] { "סגור", "Close" },
        ["solrivel.shell.chat.title"] = new[] { "שיחה עם SOLRIVEL", "Chat with SOLRIVEL" },
        ["solrivel.shell.home.record"] = new[] { "הקלט פגישה", "Record a meeting" },
        ["solrivel.shell.home.import"] = new[] { "ייבא הקלטה", "Import a recording" },

        // What the agent says it is doing, and what happened with an import.
        ["solrivel.shell.status.import"] = new[] { "מכין את הקובץ לתמלול…", "Preparing the file…" },
        ["solrivel.shell.import.failed"] = new[]
        {
            "לא הצלחנו לקרוא את הקול מהקובץ. נסה קובץ אחר, למשל m4a או mp4.",
            "The sound in the file could not be read. Try another file, such as m4a or mp4.",
        },
        ["solrivel.shell.import.unsupported"] = new[]
        {
            "אפשר לייבא קובץ קול או וידאו: m4a, mp4, mp3, wav.",
            "You can import an audio or video file: m4a, mp4, mp3, wav.",
        },
        ["solrivel.shell.agent.needsModel"] = new[]
        {
            "כדי להקליט צריך קודם להוריד את מנוע התמלול. הכפתור מחכה במסך הפגישות.",
            "To record, the transcription engine has to be downloaded first. The button is on the meetings screen.",
        },
        ["solrivel.shell.agent.localConsent"] = new[]
        {
            "כרטיס ההסכמה פתוח במסך הפגישות. ההקלטה תתחיל אחרי שתאשר שם.",
            "The consent card is open on the meetings screen. Recording starts when you confirm there.",
        },

        // An import that will be sent to a cloud service asks first, and says so.
        ["solrivel.shell.import.cloud.title"] = new[] { "תמלול בשירות בענן", "Transcribing with a cloud service" },
        ["solrivel.shell.import.cloud.body"] = new[]
        {
            "הקובץ יישלח לתמלול בשירות בענן.\nשלח רק אם המשתתפים בפגישה יודעים שהיא תתומלל בענן.",
            "The file will be sent to a cloud service for transcription.\nSend it only if the people in the meeting know it will be transcribed in the cloud.",
        },
        ["solrivel.shell.import.cloud.send"] = new[] { "שלח לתמלול", "Send for transcription" },
        ["solrivel.shell.settings.error.newKey"] = new[]
        {
            "החלפת את השירות או את הכתובת. הזן את המפתח של השירות החדש.",
            "You changed the service or its address. Enter the new service's key.",
        },
        ["solrivel.shell.agent.cloudConsent"] = new[]
        {
            "ההקלטה הזו תתומלל בשירות בענן. אשר את ההסכמה במסך הפגישות, וההקלטה תתחיל.",
            "This recording will be transcribed by a cloud service. Confirm on the meetings screen and the recording starts.",
        },
        ["solrivel.shell.agent.busy"] = new[]
        {
            "מנוע התמלול עדיין יורד. נסה שוב כשההורדה תסתיים.",
            "The transcription engine is still downloading. Try again when it is done.",
        },
        ["solrivel.shell.agent.launchFailed"] = new[]
        {
            "לא הצלחתי לפתוח את אפליקציית SOLRIVEL במחשב הזה.",
            "The SOLRIVEL app could not be opened on this computer.",
        },
        ["solrivel.shell.import.unavailable"] = new[]
        {
            "ייבוא הקלטות לא זמין בהתקנה הזו.",
            "Importing recordings is not available in this installation.",
        },

        // The home screen's two lists and its empty states.
        ["solrivel.shell.home.recent"] = new[] { "פגישות אחרונות", "Recent meetings" },
        ["solrivel.shell.home.tasks"] = new[] { "המשימות שלי מהפגישות", "My tasks from meetings" },
        ["solrivel.shell.home.empty"] = new[] { "עוד אין פגישות", "No meetings yet" },
        ["solrivel.shell.home.empty.body"] = new[]
        {
            "הפגישה הראשונה שתוקלט תופיע כאן, עם התמליל והסיכום שלה.",
            "The first meeting you record will show here, with its transcript and summary.",
        },
        ["solrivel.shell.home.tasks.empty"] = new[] { "עוד אין משימות מפגישות.", "No tasks from meetings yet." },
        ["solrivel.shell.home.open"] = new[] { "פתח", "Open" },
        ["solrivel.shell.home.from"] = new[] { "מתוך: {0}", "From: {0}" },

        // The four stages of an import, each a sentence.
        ["solrivel.shell.status.export"] = new[] { "מכין את הקול לתמלול…", "Preparing the audio…" },
        ["solrivel.shell.status.transcribe"] = new[] { "מתמלל…", "Transcribing…" },
        ["solrivel.shell.status.summary"] = new[] { "כותב סיכום…", "Writing the summary…" },
        ["solrivel.shell.status.apply"] = new[] { "מעדכן את התמליל…", "Updating the transcript…" },
        ["solrivel.shell.status.ready"] = new[] { "סיכום מוכן", "Summary ready" },
        ["solrivel.shell.status.waiting"] = new[] { "ממתינה לתמלול", "Waiting for transcription" },
        ["solrivel.shell.status.failed"] = new[] { "התמלול לא הושלם", "Transcription did not complete" },

        // The consent card, the banner, and the screens that stop a start.
        ["solrivel.shell.consent.title"] = new[] { "הקלטת פגישה", "Recording a meeting" },
        ["solrivel.shell.consent.source"] = new[]
        {
            "ההקלטה היא מהמיקרופון של המחשב הזה.",
            "The recording is from this computer's microphone.",
        },
        ["solrivel.shell.consent.copy"] = new[] { "העתק את המשפט", "Copy the sentence" },
        ["solrivel.shell.consent.copied"] = new[] { "המשפט הועתק.", "The sentence was copied." },
        ["solrivel.shell.consent.informed"] = new[] { "הודעתי למשתתפים", "I told the participants" },
        ["solrivel.shell.consent.start"] = new[] { "הודעתי, התחל להקליט", "I told them, start recording" },
        ["solrivel.shell.cancel"] = new[] { "ביטול", "Cancel" },
        ["solrivel.shell.needsSpeech.title"] = new[]
        {
            "צריך לחבר שירות תמלול",
            "Connect a transcription service first",
        },
        ["solrivel.shell.needsSpeech.body"] = new[]
        {
            "כדי שהפגישה תתומלל ותסוכם, חבר קודם שירות תמלול בחשבון שלך. זה לוקח כמה דקות ונעשה פעם אחת.",
            "For the meeting to be transcribed and summarised, connect a transcription service in your own account first. It takes a few minutes and is done once.",
        },
        ["solrivel.shell.needsSpeech.action"] = new[] { "פתח הגדרות", "Open settings" },
        ["solrivel.shell.model.title"] = new[]
        {
            "התמלול נעשה במחשב שלך",
            "Transcription runs on your computer",
        },
        ["solrivel.shell.model.body"] = new[]
        {
            "בפעם הראשונה צריך להוריד את רכיב התמלול ({0} מגה-בייט). אחר כך ההקלטה מתחילה.",
            "The first time, the transcription component is downloaded ({0} MB). Then the recording starts.",
        },
        ["solrivel.shell.model.action"] = new[] { "הורד והתחל", "Download and start" },
        ["solrivel.shell.model.progress"] = new[] { "מוריד את רכיב התמלול... {0}%", "Downloading the transcription component... {0}%" },
        ["solrivel.shell.model.error"] = new[]
        {
            "ההורדה לא הצליחה. בדוק את החיבור לאינטרנט ונסה שוב.",
            "The download did not succeed. Check the internet connection and try again.",
        },
        ["solrivel.shell.rec.starting"] = new[] { "מתחיל להקליט…", "Starting to record…" },
        ["solrivel.shell.rec.recording"] = new[] { "מקליט", "Recording" },
        ["solrivel.shell.rec.stopping"] = new[] { "עוצר את ההקלטה…", "Stopping the recording…" },
        ["solrivel.shell.rec.marked"] = new[] { "הרגע סומן.", "The moment was marked." },
        ["solrivel.shell.rec.dismiss"] = new[] { "הבנתי", "Got it" },

        // The buttons of SOLRIVEL's own window frame.
        ["solrivel.shell.caption.minimise"] = new[] { "מזער", "Minimise" },
        ["solrivel.shell.caption.maximise"] = new[] { "הגדל", "Maximise" },
        ["solrivel.shell.caption.restore"] = new[] { "שחזר גודל", "Restore" },
        ["solrivel.shell.caption.close"] = new[] { "סגור", "Close" },

        // The top bar: one line, and ending that line.
        ["solrivel.shell.strip.title"] = new[] { "SOLRIVEL מקליט", "SOLRIVEL is recording" },
        ["solrivel.shell.end.title"] = new[] { "ההקלטה הסתיימה", "The recording has ended" },
        ["solrivel.shell.end.title.ask"] = new[] { "לסיים את ההקלטה?", "End the recording?" },
        ["solrivel.shell.end.name"] = new[] { "שם הפגישה", "Meeting name" },
        ["solrivel.shell.end.keep10d"] = new[] { "לשמור עשרה ימים", "Keep for ten days" },
        ["solrivel.shell.end.keep1y"] = new[] { "לשמור שנה", "Keep for a year" },
        ["solrivel.shell.end.delete"] = new[] { "למחוק", "Delete" },
        ["solrivel.shell.end.note"] = new[]
        {
            "התמליל והסיכום נשמרים בכל מקרה.",
            "The transcript and the summary are kept either way.",
        },
        ["solrivel.shell.end.go"] = new[] { "המשך לסיכום", "Continue to the summary" },
        ["solrivel.shell.end.resume"] = new[] { "המשך להקליט", "Keep recording" },

        // A meeting and its two tabs.
        ["solrivel.shell.meeting.tab.summary"] = new[] { "סיכום", "Summary" },
        ["solrivel.shell.meeting.tab.transcript"] = new[] { "תמליל", "Transcript" },
        ["solrivel.shell.meeting.processing"] = new[]
        {
            "מתמלל… הסיכום יופיע כאן כשהתמלול יסתיים.",
            "Transcribing… the summary will show here when transcription ends.",
        },
        ["solrivel.shell.meeting.part"] = new[] { "חלק {0} מתוך {1}", "Part {0} of {1}" },
        ["solrivel.shell.meeting.waiting"] = new[] { "הפגישה עוד לא תומללה.", "This meeting has not been transcribed yet." },
        ["solrivel.shell.meeting.transcribe"] = new[] { "תמלל עכשיו", "Transcribe now" },
        ["solrivel.shell.meeting.retry"] = new[] { "נסה שוב", "Try again" },
        ["solrivel.shell.meeting.summary.noEngine"] = new[]
        {
            "התמליל מוכן. הסיכום ייכתב אחרי שתחבר את SOLRIVEL לשירות AI באשף ההגדרה.",
            "The transcript is ready. The summary will be written after you connect SOLRIVEL to an AI service in the setup wizard.",
        },
        ["solrivel.shell.meeting.summary.none"] = new[] { "עוד אין סיכום לפגישה הזו.", "There is no summary for this meeting yet." },
        ["solrivel.shell.meeting.transcript.none"] = new[]
        {
            "עוד אין תמליל לפגישה הזו.",
            "There is no transcript for this meeting yet.",
        },
        ["solrivel.shell.meeting.keptForRetry"] = new[]
        {
            "ההקלטה נשמרת עשרה ימים, כדי שאפשר יהיה לנסות שוב.",
            "The recording is kept for ten days, so you can try again.",
        },
        ["solrivel.shell.meeting.notFound"] = new[] { "הפגישה לא נמצאה.", "The meeting was not found." },

        // Term corrections, accepted or dismissed one by one.
        ["solrivel.shell.terms.title"] = new[]
        {
            "הצעות לתיקון מונחים",
            "Term correction suggestions",
        },
        ["solrivel.shell.terms.count"] = new[] { "ממתינות: {0}. אושרו: {1}.", "Waiting: {0}. Accepted: {1}." },
        ["solrivel.shell.terms.intro"] = new[]
        {
            "שום דבר לא משתנה בתמליל עד שתאשר.",
            "Nothing changes in the transcript until you accept.",
        },
        ["solrivel.shell.terms.accept"] = new[] { "קבל", "Accept" },
        ["solrivel.shell.terms.dismiss"] = new[] { "דחה", "Dismiss" },
        ["solrivel.shell.terms.caution"] = new[] { "כדאי לבדוק", "Worth checking" },
        ["solrivel.shell.terms.acceptAll"] = new[] { "אשר את כל ההצעות", "Accept all suggestions" },
        ["solrivel.shell.terms.acceptAll.confirm"] = new[] { "אשר את ההצעות ({0})", "Accept the suggestions ({0})" },
        ["solrivel.shell.terms.acceptAll.note"] = new[]
        {
            "הצעות שמסומנות \"כדאי לבדוק\" לא נכללות. אותן מאשרים אחת אחת.",
            "Suggestions marked \"worth checking\" are not included. Those are accepted one at a time.",
        },
        ["solrivel.shell.terms.apply"] = new[] { "עדכן את התמליל", "Update the transcript" },
        ["solrivel.shell.terms.accepted"] = new[] { "אושר", "Accepted" },
        ["solrivel.shell.terms.dismissed"] = new[] { "נדחה", "Dismissed" },

        // The transcription settings.
        ["solrivel.shell.settings.title"] = new[] { "הגדרות תמלול", "Transcription settings" },
        ["solrivel.shell.settings.intro"] = new[]
        {
            "אין כאן שום דבר שחובה למלא.\nההקלטות מתומללות במחשב שלך.",
            "Nothing here has to be filled in.\nRecordings are transcribed on your computer.",
        },

        // The main choice: the computer first as the recommendation, the wizard's
        // service as the alternative.
        ["solrivel.shell.settings.choice"] = new[] { "איפה לתמלל", "Where to transcribe" },
        ["solrivel.shell.settings.choice.local"] = new[]
        {
            "במחשב שלך (מומלץ)",
            "On your computer (recommended)",
        },
        ["solrivel.shell.settings.local.credit"] = new[]
        {
            "מנוע התמלול המקומי: {0}",
            "Local transcription engine: {0}",
        },
        ["solrivel.shell.settings.choice.local.hint"] = new[]
        {
            "ההקלטה לא יוצאת מהמחשב, ואין עלות.",
            "The recording never leaves the computer, and there is no cost.",
        },
        ["solrivel.shell.settings.choice.wizard"] = new[]
        {
            "בשירות שחיברת באשף ההגדרה ({0})",
            "In the service you connected in the setup wizard ({0})",
        },
        ["solrivel.shell.settings.choice.wizard.hint"] = new[]
        {
            "בלי להזין שוב כתובת או מפתח. ההקלטה נשלחת לשירות בחשבון שלך.",
            "No address or key to enter again. The recording is sent to the service in your own account.",
        },
        ["solrivel.shell.settings.advanced"] = new[] { "הגדרות מתקדמות (למומחים)", "Advanced settings (for experts)" },
        ["solrivel.shell.settings.advanced.hint"] = new[]
        {
            "שירות תמלול אחר, עם כתובת ומפתח משלו. שירות שנבחר כאן גובר על הבחירה למעלה.",
            "Another transcription service with its own address and key. A service chosen here overrides the choice above.",
        },
        ["solrivel.shell.settings.error.wizard"] = new[]
        {
            "לא מצאנו מנוע תמלול בשירות שחיברת. אפשר להמשיך לתמלל במחשב שלך.",
            "No transcription engine was found in the service you connected. You can keep transcribing on your computer.",
        },
        ["solrivel.shell.settings.checking"] = new[] { "בודק את השירות...", "Checking the service..." },
        ["solrivel.shell.settings.provider"] = new[] { "שירות התמלול", "Transcription service" },
        ["solrivel.shell.settings.provider.none"] = new[] { "בלי (לפי הבחירה למעלה)", "None (use the choice above)" },
        ["solrivel.shell.settings.endpoint"] = new[] { "כתובת השירות", "Service address" },
        ["solrivel.shell.settings.key"] = new[] { "מפתח", "Key" },
        ["solrivel.shell.settings.key.saved"] = new[]
        {
            "יש מפתח שמור. השאר ריק כדי לא לשנות אותו.",
            "A key is saved. Leave empty to keep it.",
        },
        ["solrivel.shell.settings.language"] = new[] { "שפת הפגישות", "Meeting language" },
        ["solrivel.shell.settings.model"] = new[] { "שם המנוע, אם השירות דורש", "Engine name, if the service needs one" },
        ["solrivel.shell.settings.apiVersion"] = new[]
        {
            "גרסת API, אם השירות דורש",
            "API version, if the service needs one",
        },
        ["solrivel.shell.settings.glossary"] = new[] { "מונחי המשרד (לא חובה)", "Office terms (optional)" },
        ["solrivel.shell.settings.glossary.hint"] = new[]
        {
            "מילה בכל שורה, למשל: ספרינקלרים. כך התמליל יכתוב נכון מילים מקצועיות ושמות שחוזרים בפגישות.",
            "One per line, for example: sprinklers. The transcript then spells trade words and recurring names correctly.",
        },
        ["solrivel.shell.settings.save"] = new[] { "שמור", "Save" },
        ["solrivel.shell.settings.saved"] = new[] { "ההגדרות נשמרו.", "The settings were saved." },
        ["solrivel.shell.settings.error.endpoint"] = new[]
        {
            "כתובת השירות צריכה להיות כתובת מלאה שמתחילה ב-https.",
            "The service address must be a full address that starts with https.",
        },
        ["solrivel.shell.settings.error.key"] = new[] { "חסר מפתח לשירות התמלול.", "The transcription service key is missing." },
        ["solrivel.shell.settings.error.save"] = new[]
        {
            "לא ניתן לשמור את ההגדרות במחשב הזה.",
            "The settings could not be saved on this computer.",
        },

        // The recorder's own failures.
        ["solrivel.shell.error.recorder-missing"] = new[]
        {
            "רכיב ההקלטה לא נמצא במחשב הזה. התקן את SOLRIVEL מחדש.",
            "The recording component was not found on this computer. Install SOLRIVEL again.",
        },
        ["solrivel.shell.error.recorder-exited"] = new[]
        {
            "רכיב ההקלטה נסגר. מה שהוקלט עד עכשיו נשמר.",
            "The recording component closed. What was recorded so far is kept.",
        },
        ["solrivel.shell.error.unknown"] = new[]
        {
            "הפעולה לא הושלמה. נסה שוב.",
            "The action did not complete. Try again.",
        },
    };
}
