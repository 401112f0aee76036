/*
 * Holds the wizard and shell display text as one static lookup table. It maps dotted keys to a
 * pair of translations, with Hebrew at index 0 and English at index 1. Nothing inside a value
 * records its language, so the language is known only from its position in the array. Some values
 * are whole messages that use \n for line breaks. Others are fragments meant to be joined around a
 * number or a name. Some carry a {0} slot or named tokens such as {model} and {date} that must be
 * filled before display.
 */
using System.Collections.Generic;

namespace EvleDor.Core.Infra.Strings
{
    /// <summary>
    /// The class is static and internal, so the table exists once per process and is visible only
    /// inside this assembly; it has no methods, and every use goes through Entries. Count-dependent
    /// text is split into separate .none, .one and .many keys instead of one pluralised string, so
    /// picking the key by count happens outside this table. For scan.files, 0 gives the .none text,
    /// 1 the .one text, and 12 the .many text "{0} files in the folder.", which becomes "12 files
    /// in the folder." with 12 put in the {0} slot.
    /// </summary>
    internal static class SolrivelStringsW
    {
        /// <summary>
        /// The initializer calls Add once per pair, so a repeated key throws ArgumentException
        /// while the type initializer runs, and every later access to the class then fails with
        /// TypeInitializationException. Keys use the default case-sensitive ordinal comparer, so
        /// "btn.letsStart" will not match "btn.letsstart". The indexer throws KeyNotFoundException
        /// for a missing key, while TryGetValue returns false. readonly fixes only the reference,
        /// so entries can still be changed in place. Fragment pairs such as connected.found.a and
        /// .b use a different word order in each language. Named tokens like {model} are not
        /// numeric, so string.Format throws FormatException on them.
        /// </summary>
        internal static readonly Dictionary<string, string[]> Entries = new Dictionary<string, string[]>
        {
            { "solrivel.wizard.step.engine", new[] { "חיבור", "Connect" } },
            { "solrivel.wizard.step.projects", new[] { "פרויקטים", "Projects" } },
            { "solrivel.wizard.step.office", new[] { "תיקיית המשרד", "Office folder" } },
            { "solrivel.wizard.step.key", new[] { "מפתח", "Key" } },
            { "solrivel.wizard.step.model", new[] { "מנוע", "Engine" } },
            { "solrivel.wizard.step.check", new[] { "בדיקה", "Check" } },
            { "solrivel.wizard.step.ready", new[] { "מוכן", "Ready" } },
            { "solrivel.wizard.step.microsoft", new[] { "Microsoft", "Microsoft" } },
            { "solrivel.wizard.step.folders", new[] { "פרויקטים", "Projects" } },
            { "solrivel.wizard.welcome", new[] { "שלום, נעים להכיר!", "Hello, nice to meet you!" } },
            { "solrivel.wizard.about.title", new[] { "נעים להכיר, אני SOLRIVEL.", "Nice to meet you, I am SOLRIVEL." } },
            { "solrivel.wizard.about.p1", new[] { "סוכן AI ש**מכיר את הפרויקט שלך** לעומק.", "An AI agent that **knows your project** in depth." } },
            { "solrivel.wizard.about.p2", new[] { "אני **מחובר** לתיקיית הפרויקט ולמודל ה-Revit.", "I am **connected** to the project folder and the Revit model." } },
            { "solrivel.wizard.about.p2.noRevit", new[] {
                "אני עובד עם תיקיית הפרויקט.\nכשתפתח את Revit, אתחבר גם למודל.",
                "I work with the project folder.\nWhen you open Revit, I will connect to the model too." } },
            { "solrivel.wizard.about.p3", new[] { "**עונה** על שאלות, **מתריע** על תקלות **ומבצע פעולות**, והכל רק **באישור** שלך כמובן.", "**Answering** questions, **warning** about problems **and taking actions**, all only with your **approval** of course." } },
            { "solrivel.wizard.about.p4", new[] { "אזכיר לך מה **דרש יועץ הבטיחות** לדלת האש, ואצביע על **סתירות** בין היועצים, התקן והיזם.", "I will remind you what **the safety consultant required** for the fire door, and point out **contradictions** between the consultants, the standard and the developer." } },
            { "solrivel.wizard.about.p5", new[] { "אני **הזיכרון, המבקר והמבצע** שלך בפרויקט.", "I am your **memory, critic and doer** on the project." } },
            { "solrivel.wizard.btn.letsStart", new[] { "בוא נתחיל", "Let's start" } },
            { "solrivel.wizard.intro", new[] {
                "בעוד כשלוש דקות SOLRIVEL יהיה מוכן לעזור לך בפרויקטים.\nנעשה את זה יחד, צעד אחר צעד.",
                "In about three minutes SOLRIVEL will be ready to help you with your projects.\nWe will do it together, step by step." } },
            { "solrivel.wizard.paste.title", new[] { "בוא נחבר את SOLRIVEL", "Let's connect SOLRIVEL" } },
            { "solrivel.wizard.paste.body", new[] {
                "הדבק כאן את המפתח שלך, ונמשיך.",
                "Paste your key here and we will carry on." } },
            { "solrivel.wizard.paste.hint", new[] { "נשמר רק במחשב הזה.", "Kept only on this computer." } },
            { "solrivel.wizard.paste.placeholder", new[] { "הדבק את המפתח כאן", "Paste your key here" } },
            { "solrivel.wizard.paste.empty", new[] {
                "עוד לא הודבק מפתח.\nהעתק אותו שוב והדבק כאן.",
                "No key yet.\nCopy it again and paste it here." } },
            { "solrivel.wizard.paste.notAKey", new[] {
                "זה לא נראה כמו מפתח.\nנסה להעתיק רק את המפתח עצמו.",
                "That does not look like a key.\nTry copying just the key itself." } },
            { "solrivel.wizard.btn.check", new[] { "המשך", "Continue" } },
            { "solrivel.wizard.btn.microsoft", new[] {
                "המשרד עובד עם Microsoft?\nאפשר להתחבר דרכו, בלי מפתח",
                "Does your office use Microsoft?\nYou can sign in with it, no key needed" } },
            { "solrivel.wizard.key.what", new[] {
                "SOLRIVEL עובד עם מנוע בינה מלאכותית שאתה בוחר.\nהמפתח הוא קוד אישי מהחשבון שלך אצל המנוע, והחיוב על השימוש נעשה שם.",
                "SOLRIVEL works with an AI engine you choose.\nThe key is a personal code from your account with that engine, and usage is billed there." } },
            { "solrivel.wizard.key.help", new[] { "איך משיגים מפתח?", "How do I get a key?" } },
            { "solrivel.wizard.key.step.account", new[] { "פתח חשבון באתר, או התחבר", "Open an account on the site, or sign in" } },
            { "solrivel.wizard.key.step.create", new[] { "צור מפתח חדש ותן לו שם", "Create a new key and give it a name" } },
            { "solrivel.wizard.key.step.paste", new[] { "העתק אותו והדבק כאן", "Copy it and paste it here" } },
            { "solrivel.wizard.key.press", new[] { "לחץ שם על", "There, click" } },
            { "solrivel.wizard.key.billing", new[] {
                "ייתכן שהאתר יבקש אמצעי תשלום, והשימוש מחויב שם.",
                "The site may ask for a payment method, and usage is billed there." } },
            { "solrivel.wizard.key.page.anthropic", new[] { "מפתח של Claude", "A Claude key" } },
            { "solrivel.wizard.key.page.openai", new[] { "מפתח של OpenAI", "An OpenAI key" } },
            { "solrivel.wizard.key.page.gemini", new[] { "מפתח של Gemini", "A Gemini key" } },
            { "solrivel.wizard.checking.title", new[] { "רגע אחד, בודקים…", "One moment, checking…" } },
            { "solrivel.wizard.checking.models", new[] {
                "המפתח עובד!\nעכשיו אנחנו בוחרים בשבילך את הגרסה המתאימה…",
                "The key works!\nNow we are choosing the right engine for you…" } },
            { "solrivel.wizard.engine.title", new[] { "מאיזו חברה המפתח שלך?", "Which company is your key from?" } },
            { "solrivel.wizard.engine.anthropic", new[] { "Claude", "Claude" } },
            { "solrivel.wizard.engine.openai", new[] { "OpenAI", "OpenAI" } },
            { "solrivel.wizard.engine.gemini", new[] { "Gemini", "Gemini" } },
            { "solrivel.wizard.engine.azure", new[] { "Microsoft Azure", "Microsoft Azure" } },
            { "solrivel.wizard.azure.title", new[] { "מתחברים עם החשבון של המשרד", "Sign in with your office account" } },
            { "solrivel.wizard.azure.body", new[] {
                "ייפתח דפדפן ותיכנס עם חשבון העבודה שלך.\nאת השאר SOLRIVEL יעשה בשבילך, בלי מפתח.",
                "A browser opens and you sign in with your work account.\nSOLRIVEL does the rest for you, no key needed." } },
            { "solrivel.wizard.azure.billing", new[] {
                "החיוב על השימוש נעשה בחשבון Microsoft של המשרד.",
                "Usage is billed to your office's Microsoft account." } },
            { "solrivel.wizard.azure.endpoint.title", new[] { "איפה המנוע של המשרד?", "Where is your office's engine?" } },
            { "solrivel.wizard.azure.endpoint.body", new[] {
                "הדבק את הכתובת שקיבלת ממנהל ה-IT.\nהיא מסתיימת ב-",
                "Paste the address you got from your IT admin.\nIt ends with " } },
            { "solrivel.wizard.azure.endpoint.placeholder", new[] { "https://שם-המשרד.openai.azure.com", "https://resource-name.openai.azure.com" } },
            { "solrivel.wizard.azure.endpoint.invalid", new[] {
                "הכתובת הזו לא נראית נכונה.\nבדוק אותה מול מה שקיבלת והדבק שוב.",
                "That address does not look right.\nCheck it against what you got and paste it again." } },
            { "solrivel.wizard.azure.deployment.title", new[] { "מה שם המנוע?", "What is the engine's name?" } },
            { "solrivel.wizard.azure.deployment.body", new[] {
                "כתוב את השם שמנהל ה-IT נתן למנוע, בדיוק כמו שהוא נכתב.",
                "Type the name your IT admin gave the engine, exactly as it is written." } },
            { "solrivel.wizard.azure.deployment.placeholder", new[] { "שם המנוע", "Engine name" } },
            { "solrivel.wizard.azure.deployment.invalid", new[] {
                "השם לא נראה נכון.\nכתוב אותו בלי רווחים, כמו שקיבלת.",
                "The name does not look right.\nType it without spaces, as you got it." } },
            { "solrivel.wizard.btn.microsoftGo", new[] { "התחבר עם Microsoft", "Sign in with Microsoft" } },
            { "solrivel.wizard.btn.haveKey", new[] { "יש לי מפתח", "I have a key" } },
            { "solrivel.wizard.btn.pasteInstead", new[] { "אדביק מפתח במקום", "I'll paste a key instead" } },
            { "solrivel.wizard.azure.working.title", new[] { "מתחברים…", "Connecting…" } },
            { "solrivel.wizard.azure.working.signIn", new[] {
                "נפתח לך דפדפן.\nהיכנס עם חשבון העבודה, ואז חזור לחלון הזה.",
                "A browser opened for you.\nSign in with your work account, then come back to this window." } },
            { "solrivel.wizard.azure.working.setup", new[] {
                "אנחנו מכינים לך את המנוע.\nזה לוקח כמה דקות, אפשר להירגע.",
                "We are getting the engine ready for you.\nIt takes a few minutes, so sit back." } },
            { "solrivel.wizard.azure.step.connect", new[] { "מצאנו את המנוע של המשרד", "Found your office's engine" } },
            { "solrivel.wizard.azure.step.provider", new[] { "מכינים את השירות בחשבון", "Getting the service ready in the account" } },
            { "solrivel.wizard.azure.step.group", new[] { "מפנים מקום למנוע", "Making room for the engine" } },
            { "solrivel.wizard.azure.step.account", new[] { "יוצרים את המנוע", "Creating the engine" } },
            { "solrivel.wizard.azure.step.model", new[] { "מפעילים את המנוע", "Turning the engine on" } },
            { "solrivel.wizard.azure.step.role", new[] { "נותנים לך גישה", "Giving you access" } },
            { "solrivel.wizard.azure.step.budget", new[] { "מגדירים התראה על עלות", "Setting a cost alert" } },
            { "solrivel.wizard.azure.step.verify", new[] { "בודקים שהכול עונה", "Checking that it all answers" } },
            { "solrivel.wizard.azure.state.running", new[] { "עכשיו", "now" } },
            { "solrivel.wizard.azure.state.done", new[] { "הושלם", "done" } },
            { "solrivel.wizard.azure.state.skipped", new[] { "לא נדרש", "not needed" } },
            { "solrivel.wizard.azure.state.failed", new[] { "לא הצליח", "did not work" } },
            { "solrivel.wizard.azure.cancelled", new[] {
                "הכניסה בוטלה.\nאין בעיה, לחץ שוב כשנוח לך.",
                "The sign-in was cancelled.\nNo problem, press again whenever you like." } },
            { "solrivel.wizard.azure.fail.title", new[] { "עוד לא הצלחנו להתחבר", "We could not connect yet" } },
            { "solrivel.wizard.azure.fail.signIn", new[] {
                "הכניסה לא הצליחה.\nאפשר לנסות שוב, או להדביק מפתח במקום.",
                "The sign-in did not work.\nYou can try again, or paste a key instead." } },
            { "solrivel.wizard.azure.fail.notAvailable", new[] {
                "הכניסה עם Microsoft עוד לא זמינה בגרסה הזו.\nבינתיים אפשר להדביק מפתח.",
                "Signing in with Microsoft is not available in this release yet.\nMeanwhile you can paste a key." } },
            { "solrivel.wizard.azure.fail.noSubscription", new[] {
                "לחשבון הזה עוד אין מנוי פעיל אצל Microsoft.\nבקש ממנהל ה-IT גישה, או הדבק מפתח במקום.",
                "This account has no active Microsoft subscription yet.\nAsk your IT admin for access, or paste a key instead." } },
            { "solrivel.wizard.azure.fail.noRoom", new[] {
                "ל-Microsoft אין כרגע מקום פנוי למנוע באירופה.\nנסה שוב מאוחר יותר, או הדבק מפתח במקום.",
                "Microsoft has no free room for the engine in Europe right now.\nTry again later, or paste a key instead." } },
            { "solrivel.wizard.azure.fail.noModel", new[] {
                "עוד אין מנוע של Microsoft שבדקנו בעצמנו.\nבינתיים אפשר להדביק מפתח של Claude, OpenAI או Gemini.",
                "There is no Microsoft engine we have checked ourselves yet.\nMeanwhile you can paste a Claude, OpenAI or Gemini key." } },
            { "solrivel.wizard.azure.fail.pending", new[] {
                "המנוע מוכן, והגישה שלך בדרך.\nזה לוקח עד כמה דקות.\nלחץ שוב בעוד רגע.",
                "The engine is ready and your access is on its way.\nIt takes up to a few minutes.\nPress again in a moment." } },
            { "solrivel.wizard.azure.fail.notSaved", new[] {
                "המנוע של המשרד מוכן, אבל לא הצלחנו לשמור את החיבור במחשב הזה.\nבינתיים אפשר להדביק מפתח, ונשלים את זה בהמשך.",
                "Your office's engine is ready, but we could not save the connection on this computer.\nMeanwhile you can paste a key, and we will finish this later." } },
            { "solrivel.wizard.azure.fail.other", new[] {
                "משהו השתבש בהכנת המנוע.\nנסה שוב בעוד כמה דקות, ונמשיך מאותו מקום.",
                "Something went wrong while getting the engine ready.\nTry again in a few minutes and we will continue from the same point." } },
            { "solrivel.wizard.azure.admin.title", new[] { "צריך אישור קטן ממנהל ה-IT", "Your IT admin needs to give a quick approval" } },
            { "solrivel.wizard.azure.admin.blocked", new[] {
                "המשרד מבקש שמנהל ה-IT יאשר את SOLRIVEL פעם אחת.\nכתבנו לו הודעה מוכנה: העתק אותה ושלח לו.",
                "Your office asks the IT admin to approve SOLRIVEL once.\nWe wrote a ready message: copy it and send it to them." } },
            { "solrivel.wizard.azure.admin.rights", new[] {
                "לחשבון שלך אין הרשאה להכין את המנוע.\nכתבנו למנהל ה-IT הודעה מוכנה: העתק אותה ושלח לו.",
                "Your account may not get the engine ready.\nWe wrote a ready message for your IT admin: copy it and send it." } },
            { "solrivel.wizard.azure.admin.after", new[] {
                "כשהמנהל יסיים, חזור לכאן ולחץ ״נסה שוב״.\nבינתיים אפשר להמשיך לעבוד כרגיל.",
                "Once the admin is done, come back and press \"Try again\".\nMeanwhile you can keep working as usual." } },
            { "solrivel.wizard.azure.admin.copied", new[] {
                "ההודעה הועתקה.\nהדבק אותה במייל או בהודעה למנהל ה-IT.",
                "The message was copied.\nPaste it into a mail or chat to your IT admin." } },
            { "solrivel.wizard.btn.copyMessage", new[] { "העתק את ההודעה", "Copy the message" } },
            { "solrivel.wizard.adminMsg.hello", new[] { "שלום,", "Hello," } },
            { "solrivel.wizard.adminMsg.blocked.what", new[] {
                "אני רוצה לחבר את SOLRIVEL, סוכן הפרויקט של Vitruvius בתוך Revit, לחשבון Microsoft של המשרד.\nמדיניות של המשרד חוסמת את הכניסה עד שמנהל יאשר את האפליקציה פעם אחת.",
                "I want to connect SOLRIVEL, the Vitruvius project agent inside Revit, to the office Microsoft account.\nAn office policy blocks the sign-in until an admin approves the app once." } },
            { "solrivel.wizard.adminMsg.blocked.grant", new[] {
                "מה מאשרים: כניסה עם חשבון העובד, ניהול משאבים ב-Azure בשמו (כדי למצוא או להכין את מנוע ה-AI של המשרד) ושימוש במנוע.\nהאישור לא נותן גישה לתיבות דואר או לקבצים.",
                "What is approved: sign-in with the employee's account, managing Azure resources on their behalf (to find or prepare the office AI engine) and using the engine.\nIt gives no access to mailboxes or files." } },
            { "solrivel.wizard.adminMsg.link", new[] { "הקישור לאישור (נפתח עם חשבון מנהל):", "The approval link (open it with an admin account):" } },
            { "solrivel.wizard.adminMsg.rights.what", new[] {
                "אני רוצה להפעיל את SOLRIVEL, סוכן הפרויקט של Vitruvius בתוך Revit, על מנוע Azure OpenAI של המשרד.\nלחשבון שלי אין הרשאה להכין את המשאב במנוי",
                "I want to run SOLRIVEL, the Vitruvius project agent inside Revit, on the office's Azure OpenAI engine.\nMy account may not prepare the resource in the subscription" } },
            { "solrivel.wizard.adminMsg.rights.grant", new[] {
                "מה צריך: פעם אחת, הרשאת Owner על המנוי, או שתפתח בעצמך את אפליקציית SOLRIVEL ותלחץ ״התחבר עם Microsoft״.\nנוצרים קבוצת משאבים אחת, משאב Azure OpenAI בלי מפתחות (כניסה עם Microsoft בלבד), גרסת מנוע אחת באיחוד האירופי והתראת תקציב.",
                "What is needed: once, Owner on the subscription, or open the SOLRIVEL app yourself and press \"Sign in with Microsoft\".\nIt creates one resource group, an Azure OpenAI resource with no keys (Microsoft sign-in only), one model in the European Union and a budget alert." } },
            { "solrivel.wizard.adminMsg.why", new[] {
                "למה: כך השאלות והמסמכים של המשרד נשארים בחשבון הענן של המשרד, והחיוב לפי שימוש, ישירות מול Microsoft.",
                "Why: this keeps the office's questions and documents in the office's own cloud account, billed by use, directly by Microsoft." } },
            { "solrivel.wizard.adminMsg.thanks", new[] { "תודה.", "Thank you." } },
            { "solrivel.wizard.settings.title", new[] { "ההגדרות שלך", "Your settings" } },
            { "solrivel.wizard.settings.body", new[] {
                "כאן אפשר להחליף מפתח.\nהחיבור הנוכחי ממשיך לעבוד עד שהחדש מוכן.",
                "Here you can change your key.\nThe current connection keeps working until the new one is ready." } },
            { "solrivel.wizard.settings.engine", new[] { "מנוע:", "Engine:" } },
            { "solrivel.wizard.settings.model", new[] { "גרסה:", "Model:" } },
            { "solrivel.wizard.settings.quota", new[] {
                "נגמרה המכסה או היתרה בחשבון שלך אצל המנוע.\nאפשר להוסיף תשלום שם, או להחליף כאן למפתח או למנוע אחר.",
                "The usage limit or balance in your engine account ran out.\nYou can add a payment there, or switch here to another key or engine." } },
            { "solrivel.wizard.settings.rejected", new[] {
                "המפתח הקודם כבר לא עובד.\nהדבק מפתח חדש מהחשבון שלך, ונמשיך.",
                "Your previous key no longer works.\nPaste a new key from your account and we will carry on." } },
            { "solrivel.wizard.settings.modelGone", new[] {
                "הגרסה שעבדת איתה כבר לא זמינה.\nהדבק שוב את המפתח, ונבחר לך גרסה חדשה.",
                "The engine you worked with is no longer available.\nPaste your key again and we will choose a new one for you." } },
            { "solrivel.wizard.btn.settings", new[] { "הגדרות", "Settings" } },
            { "solrivel.wizard.btn.changeEngine", new[] { "החלף מנוע", "Switch engine" } },
            { "solrivel.wizard.btn.back", new[] { "חזרה", "Back" } },
            { "solrivel.wizard.btn.home", new[] { "חזרה לבית", "Back to home" } },
            { "solrivel.wizard.btn.advanced", new[] { "הגדרות מתקדמות", "Advanced settings" } },
            { "solrivel.wizard.advanced.title", new[] { "הגדרות מתקדמות", "Advanced settings" } },
            { "solrivel.wizard.advanced.body", new[] {
                "בחרנו לך את הגרסה שמתאימה הכי טוב לעבודה עם SOLRIVEL.\nאם תרצה, אפשר לבחור כאן גרסה אחרת.",
                "We chose the engine that works best with SOLRIVEL for you.\nIf you like, you can choose another one here." } },
            { "solrivel.wizard.fail.rejected.title", new[] { "המפתח הזה לא עובד", "This key does not work" } },
            { "solrivel.wizard.fail.rejected.body", new[] {
                "ייתכן שלא הועתק במלואו, או שהוא בוטל.\nהעתק אותו מחדש מהחשבון שלך.",
                "Part of it may be missing, or it was cancelled.\nCopy it fresh from your account." } },
            { "solrivel.wizard.fail.noBalance.title", new[] { "אין יתרה בחשבון", "No balance in the account" } },
            { "solrivel.wizard.fail.noBalance.body", new[] {
                "המפתח בסדר, אבל בחשבון שלך אצל המנוע אין יתרה.\nהוסף שם אמצעי תשלום, ואז לחץ ״נסה שוב״.",
                "The key is fine, but your engine account has no balance.\nAdd a payment method there, then press \"Try again\"." } },
            { "solrivel.wizard.fail.quota.title", new[] { "הגעת למכסה לבינתיים", "You reached the limit for now" } },
            { "solrivel.wizard.fail.quota.body", new[] {
                "החשבון שלך אצל המנוע הגיע למכסת השימוש.\nחכה כמה דקות ונסה שוב, או הגדל את המכסה בחשבון.",
                "Your engine account reached its usage limit.\nWait a few minutes and try again, or raise the limit in your account." } },
            { "solrivel.wizard.fail.noNetwork.title", new[] { "אין חיבור לאינטרנט", "No internet connection" } },
            { "solrivel.wizard.fail.noNetwork.body", new[] {
                "לא הצלחנו להגיע למנוע.\nבדוק שהמחשב מחובר לאינטרנט ונסה שוב.",
                "We could not reach the engine.\nCheck that the computer is online and try again." } },
            { "solrivel.wizard.fail.modelUnavailable.title", new[] { "המפתח עובד, אבל אין גרסה זמינה", "The key works, but no engine is available" } },
            { "solrivel.wizard.fail.modelUnavailable.body", new[] {
                "בחשבון שלך עוד אין גרסה של המנוע שאפשר לעבוד איתה.\nבדוק את ההרשאות בחשבון ונסה שוב.",
                "Your account has no engine you can work with yet.\nCheck the access in your account and try again." } },
            { "solrivel.wizard.fail.wrongEngine.title", new[] { "המפתח שייך לחברה אחרת", "The key is from another company" } },
            { "solrivel.wizard.fail.wrongEngine.body", new[] {
                "המפתח לא מתאים לחברה שבחרת.\nבחר את החברה הנכונה ונמשיך.",
                "The key does not match the company you chose.\nChoose the right one and we will carry on." } },
            { "solrivel.wizard.fail.internal.title", new[] { "משהו השתבש", "Something went wrong" } },
            { "solrivel.wizard.fail.internal.body", new[] {
                "זה לא קרה בגללך.\nנסה שוב בעוד רגע.",
                "It is not your fault.\nTry again in a moment." } },
            { "solrivel.wizard.desktop.licenseInRevit", new[] {
                "את הרישיון של הכלי הזה בודקים בתוך Revit.\nפתח את Revit ובקש את הפעולה משם.",
                "The license of this tool is checked inside Revit.\nOpen Revit and ask for the action there." } },
            { "solrivel.wizard.btn.pasteOther", new[] { "הדבק מפתח אחר", "Paste another key" } },
            { "solrivel.wizard.btn.tryAgain", new[] { "נסה שוב", "Try again" } },
            { "solrivel.wizard.btn.chooseEngine", new[] { "בחר חברה", "Choose the company" } },
            { "solrivel.wizard.btn.changeKey", new[] { "החלף מפתח", "Use another key" } },
            { "solrivel.wizard.model.title", new[] { "בחרנו לך מנוע", "We chose an engine for you" } },
            { "solrivel.wizard.model.chosen.a", new[] { "SOLRIVEL יעבוד עם", "SOLRIVEL will work with" } },
            { "solrivel.wizard.model.chosen.b", new[] { ", הגרסה שמתאימה הכי טוב לעבודה שלך.", ", the one that suits your work best." } },
            { "solrivel.wizard.model.changeLater", new[] {
                "תמיד אפשר להחליף בהגדרות המתקדמות.",
                "You can always change it in the advanced settings." } },
            { "solrivel.wizard.model.recommended", new[] { "מומלץ", "Recommended" } },
            { "solrivel.wizard.model.verified", new[] { "נבדק אצלנו", "Checked by us" } },
            { "solrivel.wizard.model.unverified", new[] {
                "בגרסה שעוד לא בדקנו, נשאל קודם כמה שאלות קצרות לוודא שהיא עונה נכון.",
                "For an engine we have not checked yet, we first ask a few short questions to make sure it answers right." } },
            { "solrivel.wizard.model.manualTitle", new[] { "איזו גרסה להפעיל?", "Which engine should run?" } },
            { "solrivel.wizard.model.manualBody", new[] {
                "לא הצלחנו להביא את רשימת הגרסאות.\nכתוב את שם הגרסה כמו שהוא מופיע בחשבון שלך.",
                "We could not get the list of engines.\nType the name as it appears in your account." } },
            { "solrivel.wizardwin.legacy.modelsFetching", new[] {
                "מביא את רשימת המודלים של החשבון…",
                "Getting the list of models for the account…" } },
            { "solrivel.wizardwin.legacy.modelsFailed", new[] {
                "לא הצלחתי להביא את רשימת המודלים. בדוק את המפתח והחיבור לרשת ונסה שוב.",
                "I could not get the list of models. Check the key and the network connection and try again." } },
            { "solrivel.wizardwin.legacy.modelsPick", new[] {
                "בחר מודל ולחץ שוב על הכפתור.",
                "Pick a model and press the button again." } },
            { "solrivel.wizard.model.manualPlaceholder", new[] { "שם הגרסה", "Engine name" } },
            { "solrivel.wizard.model.manualInvalid", new[] {
                "השם לא נראה נכון.\nכתוב אותו בלי רווחים, כמו שהוא מופיע בחשבון.",
                "The name does not look right.\nType it without spaces, as it appears in your account." } },
            { "solrivel.wizard.btn.continue", new[] { "המשך", "Continue" } },
            { "solrivel.wizard.transparency.screenTitle", new[] { "כמה מילים לפני שמתחילים", "A few words before we start" } },
            { "solrivel.wizard.transparency.title", new[] { "מנוע: ", "Engine: " } },
            { "solrivel.wizard.transparency.keyStorage", new[] {
                "המפתח נשמר רק במחשב הזה.\nהוא לא נשלח אלינו.",
                "The key is kept only on this computer.\nIt is not sent to us." } },
            { "solrivel.wizard.transparency.fallback.where", new[] {
                "השאלות שלך עוברות ישר למנוע, לא דרכנו.",
                "Your questions go straight to the engine, not through us." } },
            { "solrivel.wizard.transparency.fallback.what", new[] {
                "נשלחים רק השאלה שלך והקטעים מהפרויקט שצריך לתשובה.",
                "Only your question and the project passages the answer needs are sent." } },
            { "solrivel.wizard.transparency.fallback.whoPays", new[] {
                "החיוב על השימוש נעשה בחשבון שלך אצל המנוע, לא אצלנו.",
                "Usage is billed to your engine account, not by us." } },
            { "solrivel.wizard.transparency.geminiFree", new[] {
                "מפתח של Gemini מחשבון חינמי: Google עשויה להשתמש בשיחות, במיילים ובקטעים ממסמכי הפרויקט שנשלחים כדי לענות ולשפר את המוצרים שלה.\nמפתח מחשבון בתשלום עדיף.",
                "A Gemini key from a free account: Google may use the conversations, mail and project document passages that are sent to answer, to improve its products.\nA key from a paid account is better." } },
            { "solrivel.wizard.transparency.understood", new[] { "הבנתי, ממשיכים", "Got it, let's go" } },
            { "solrivel.wizard.cost.known.a", new[] { "לפני החיבור נשאל את המנוע", "Before connecting we ask the engine" } },
            { "solrivel.wizard.cost.known.b", new[] {
                "שאלות קצרות.\nזה יעלה בערך",
                "short questions.\nIt costs about" } },
            { "solrivel.wizard.cost.known.c", new[] { ", בחשבון שלך אצל", ", on your account with" } },
            { "solrivel.wizard.cost.unknown.b", new[] {
                "שאלות קצרות.\nאת המחיר המדויק אנחנו לא יודעים, והוא יופיע בחשבון שלך אצל",
                "short questions.\nWe do not know the exact price; it will show on your account with" } },
            { "solrivel.wizard.fit.title", new[] { "מוודאים שהמנוע עונה נכון…", "Making sure the engine answers right…" } },
            { "solrivel.wizard.fit.progress", new[] { "מתוך", "of" } },
            { "solrivel.wizard.btn.stop", new[] { "עצור", "Stop" } },
            { "solrivel.wizard.connected.title", new[] { "מחובר.\nהמנוע עונה.", "Connected.\nThe model answers." } },
            { "solrivel.wizard.connected.body", new[] {
                "איזה יופי, הכול מוכן!\nמעכשיו SOLRIVEL כאן בשבילך, ואפשר לשאול אותו כל דבר על הפרויקט.",
                "Wonderful, you are all set!\nFrom now on SOLRIVEL is here for you, and you can ask it anything about the project." } },
            { "solrivel.wizard.limited.title", new[] { "מחובר, בזהירות", "Connected, carefully" } },
            { "solrivel.wizard.limited.body", new[] {
                "המנוע ענה נכון על חלק מהשאלות.\nלכן SOLRIVEL יקרא ויסביר, ויעשה שינוי רק אחרי שתאשר אותו בכרטיס אישור.",
                "The engine answered part of the questions right.\nSo SOLRIVEL reads and explains, and makes a change only after you approve it on an approval card." } },
            { "solrivel.wizard.notSaved.title", new[] { "הגרסה הזו לא מתאימה לעבודה", "This engine is not a good fit" } },
            { "solrivel.wizard.notSaved.body", new[] {
                "המנוע ענה נכון על מעט מדי שאלות, ולכן לא חיברנו אותו.\nבוא נבחר גרסה אחרת.",
                "The engine answered too few questions right, so we did not connect it.\nLet's choose another one." } },
            { "solrivel.wizard.notSaved.passedList", new[] { "גרסאות שעברו את הבדיקה אצלנו:", "Engines that passed our test:" } },
            { "solrivel.wizard.fit.score.a", new[] { "תשובות נכונות:", "Right answers:" } },
            { "solrivel.wizard.btn.start", new[] { "בוא נתחיל", "Let's start" } },
            { "solrivel.wizard.btn.backToRevit", new[] { "חזרה ל-Revit", "Back to Revit" } },
            { "solrivel.wizard.connected.revit", new[] {
                "SOLRIVEL מחכה לך ב-Revit, בפאנל של סוכן הפרויקט.",
                "SOLRIVEL is waiting for you in Revit, in the project agent panel." } },
            { "solrivel.wizard.connected.project.a", new[] { "הפרויקט", "The project" } },
            { "solrivel.wizard.connected.project.b", new[] { "מוכן לשאלות.", "is ready for questions." } },
            { "solrivel.wizard.connected.try", new[] { "שאלה ראשונה לנסות:", "A first question to try:" } },
            { "solrivel.wizard.connected.example", new[] {
                "מה המסמך האחרון שעודכן בתיקיית הפרויקט?",
                "What is the latest document updated in the project folder?" } },
            { "solrivel.wizard.connected.found.a", new[] { "בתיקייה מצאתי", "I found" } },
            { "solrivel.wizard.connected.found.b", new[] { "מסמכים.", "documents in the folder." } },
            { "solrivel.wizard.connected.found.one", new[] { "בתיקייה מצאתי מסמך אחד.", "I found one document in the folder." } },
            { "solrivel.wizard.connected.found.more", new[] {
                "בתיקייה מצאתי יותר מ-",
                "I found more than" } },
            { "solrivel.wizard.connected.found.none", new[] {
                "עדיין לא מצאתי מסמכים בתיקייה הזו.",
                "I have not found any documents in this folder yet." } },
            { "solrivel.wizard.connected.found.latest", new[] { "העדכני שבהם:", "The latest one:" } },
            { "solrivel.wizard.connected.found.date", new[] { "מתאריך", "from" } },
            { "solrivel.wizard.btn.otherModel", new[] { "בחר גרסה אחרת", "Choose another engine" } },
            { "solrivel.wizard.save.title", new[] { "השמירה לא הצליחה", "Saving did not work" } },
            { "solrivel.wizard.save.body", new[] {
                "החיבור עובד, אבל לא הצלחנו לשמור אותו במחשב הזה.\nלחץ ״נסה שוב״.",
                "The connection works, but we could not save it on this computer.\nPress \"Try again\"." } },
            { "solrivel.wizard.folders.title", new[] { "איפה הפרויקט שלך?", "Where is your project?" } },
            { "solrivel.wizard.folders.body", new[] {
                "כדי שאכיר את הפרויקט, אני צריך לדעת איפה הקבצים שלו.",
                "To get to know the project, I need to know where its files are." } },
            { "solrivel.wizard.folders.project.label", new[] { "תיקיית הפרויקט", "Project folder" } },
            { "solrivel.wizard.folders.project.hint", new[] {
                "התיקייה עם התוכניות, המסמכים ודרישות היועצים של הפרויקט הזה.",
                "The folder with this project's drawings, documents and consultant requirements." } },
            { "solrivel.wizard.folders.office.label", new[] { "תיקיית המשרד", "Office folder" } },
            { "solrivel.wizard.folders.office.hint", new[] {
                "התיקייה הכללית של המשרד: נהלים, פרטים סטנדרטיים ותבניות שחוזרים בכל פרויקט.",
                "The office's general folder: procedures, standard details and templates that come back in every project." } },
            { "solrivel.wizard.folders.notFound", new[] {
                "לא מצאתי את התיקייה הזו.\nבדוק את הכתובת או בחר אותה מחדש.",
                "I could not find this folder.\nCheck the address or choose it again." } },
            { "solrivel.wizard.folders.noAccess", new[] {
                "אין לי הרשאה לקרוא מהתיקייה הזו.\nבחר תיקייה אחרת, או בקש הרשאה ממי שמנהל את השרת.",
                "I do not have permission to read from this folder.\nChoose another folder, or ask whoever manages the server for access." } },
            { "solrivel.wizard.folders.required", new[] {
                "בחר את תיקיית הפרויקט כדי שנוכל להמשיך.",
                "Choose the project folder so we can continue." } },
            { "solrivel.wizard.btn.pickFolder", new[] { "בחר תיקייה", "Choose folder" } },
            { "solrivel.wizard.btn.later", new[] { "אחר כך", "Later" } },
            { "solrivel.wizard.btn.folders", new[] { "פרויקטים", "Projects" } },
            { "solrivel.wizard.folders.checking", new[] { "בודק את התיקייה…", "Checking the folder…" } },
            { "solrivel.wizard.folders.timedOut", new[] {
                "השרת של התיקייה לא עונה כרגע.\nבדוק שאתה מחובר לרשת המשרד ונסה שוב.",
                "The folder's server is not answering right now.\nCheck that you are connected to the office network and try again." } },
            { "solrivel.wizard.folders.incomplete", new[] {
                "הכתובת לא שלמה.\nלחץ על ״בחר תיקייה״ ובחר את התיקייה מהרשימה.",
                "The address is not complete.\nPress \"Choose folder\" and pick the folder from the list." } },
            { "solrivel.wizard.folders.driveRoot", new[] {
                "זה כונן שלם.\nבחר את התיקייה של הפרויקט עצמו.",
                "This is a whole drive.\nChoose the project's own folder." } },
            { "solrivel.wizard.folders.saveFailed", new[] {
                "לא הצלחתי לשמור את הפרויקט.\nנסה שוב בעוד רגע.",
                "I could not save the project.\nTry again in a moment." } },
            { "solrivel.wizard.folders.optional", new[] { "לא חובה", "optional" } },
            { "solrivel.shell.project.label", new[] { "פרויקט", "Project" } },
            { "solrivel.shell.project.section", new[] { "פרויקטים", "Projects" } },
            { "solrivel.shell.project.start.title", new[] { "מתחילים מתיקיית פרויקט", "Start with a project folder" } },
            { "solrivel.shell.project.start.body", new[] {
                "SOLRIVEL קורא את המסמכים בתיקייה ומראה מה יש בה.\nלזה לא צריך לחבר AI.",
                "SOLRIVEL reads the documents in the folder and shows what is in it.\nNo AI connection is needed for this." } },
            { "solrivel.shell.project.add", new[] { "הוסף תיקיית פרויקט", "Add a project folder" } },
            { "solrivel.shell.project.add.tooBroad", new[] {
                "התיקייה הזאת כללית מדי.\nבחר את תיקיית הפרויקט עצמה.",
                "This folder is too general.\nChoose the folder of the project itself." } },
            { "solrivel.shell.project.add.failed", new[] {
                "הפרויקט לא נשמר.\nנסה שוב.",
                "The project was not saved.\nTry again." } },
            { "solrivel.shell.project.scan.wait", new[] { "קורא את התיקייה…", "Reading the folder…" } },
            { "solrivel.shell.project.scan.unreachable", new[] {
                "התיקייה לא נגישה כרגע.\nבדוק שהכונן מחובר.",
                "The folder cannot be reached right now.\nCheck that the drive is connected." } },
            { "solrivel.shell.project.scan.retry", new[] { "נסה שוב", "Try again" } },
            { "solrivel.shell.project.scan.files.none", new[] { "אין קבצים בתיקייה.", "The folder has no files." } },
            { "solrivel.shell.project.scan.files.one", new[] { "קובץ אחד בתיקייה.", "One file in the folder." } },
            { "solrivel.shell.project.scan.files.many", new[] { "{0} קבצים בתיקייה.", "{0} files in the folder." } },
            { "solrivel.shell.project.scan.read.one", new[] { "מסמך אחד נקרא.", "One document was read." } },
            { "solrivel.shell.project.scan.read.many", new[] { "{0} מסמכים נקראו.", "{0} documents were read." } },
            { "solrivel.shell.project.scan.reading.one", new[] { "מסמך אחד עדיין בקריאה.", "One document is still being read." } },
            { "solrivel.shell.project.scan.reading.many", new[] { "{0} מסמכים עדיין בקריאה.", "{0} documents are still being read." } },
            { "solrivel.shell.project.scan.unread.one", new[] { "מסמך אחד לא ניתן לקריאה.", "One document cannot be read." } },
            { "solrivel.shell.project.scan.unread.many", new[] { "{0} מסמכים לא ניתנים לקריאה.", "{0} documents cannot be read." } },
            { "solrivel.shell.project.scan.consultants", new[] { "יועצים", "Consultants" } },
            { "solrivel.shell.project.scan.types", new[] { "סוגי קבצים", "File types" } },
            { "solrivel.shell.project.scan.current", new[] { "גרסאות עדכניות", "Current versions" } },
            { "solrivel.shell.project.scan.newest", new[] { "מסמכים אחרונים", "Newest documents" } },
            { "solrivel.shell.project.scan.versions", new[] { "{0} גרסאות", "{0} versions" } },
            { "solrivel.shell.project.scan.try", new[] {
                "אפשר כבר לחפש מילה במסמכים שנקראו.",
                "You can already search the read documents for a word." } },
            { "solrivel.shell.project.scan.try.action", new[] { "לכתוב מילה בשיחה", "Type a word in the chat" } },
            { "solrivel.wizard.projects.title", new[] { "הפרויקטים שלי", "My projects" } },
            { "solrivel.wizard.projects.body", new[] {
                "לכל פרויקט שם, תיקייה וצוות.\nאני עובד לפי הפרויקט שנבחר.",
                "Every project has a name, a folder and a team.\nI work by the project you select." } },
            { "solrivel.wizard.projects.new.title", new[] { "פרויקט חדש", "New project" } },
            { "solrivel.wizard.projects.edit.title", new[] { "עריכת הפרויקט", "Edit the project" } },
            { "solrivel.wizard.projects.name.label", new[] { "שם הפרויקט", "Project name" } },
            { "solrivel.wizard.projects.name.hint", new[] {
                "בלי שם, אקח את שם התיקייה.",
                "Without a name, I take the folder's name." } },
            { "solrivel.wizard.projects.team.label", new[] { "הצוות", "The team" } },
            { "solrivel.wizard.projects.team.hint", new[] {
                "כתובות המייל של מי שעובד על הפרויקט, אחת בשורה.\nהן נשמרות במחשב הזה, ולא נשלח אליהן שום מייל.",
                "The email addresses of the people on this project, one per line.\nThey are kept on this computer, and no mail is sent to them." } },
            { "solrivel.wizard.projects.team.placeholder", new[] { "name@example.com", "name@example.com" } },
            { "solrivel.wizard.projects.team.bad", new[] { "זו לא כתובת מייל:", "This is not an email address:" } },
            { "solrivel.wizard.projects.team.count", new[] { "אנשי צוות:", "Team members:" } },
            { "solrivel.wizard.projects.team.none", new[] { "עדיין בלי צוות", "No team yet" } },
            { "solrivel.wizard.projects.duplicate", new[] {
                "התיקייה הזו כבר ברשימה.",
                "This folder is already on the list." } },
            { "solrivel.wizard.projects.remove.ask", new[] {
                "להסיר את הפרויקט מהרשימה?\nהקבצים בתיקייה נשארים כמו שהם.",
                "Remove the project from the list?\nThe files in its folder stay as they are." } },
            { "solrivel.wizard.btn.saveProject", new[] { "שמור פרויקט", "Save project" } },
            { "solrivel.wizard.btn.addProject", new[] { "הוסף פרויקט", "Add a project" } },
            { "solrivel.wizard.btn.editProject", new[] { "ערוך", "Edit" } },
            { "solrivel.wizard.btn.removeProject", new[] { "הסר", "Remove" } },
            { "solrivel.wizard.btn.confirmRemove", new[] { "כן, להסיר", "Yes, remove" } },
            { "solrivel.wizard.btn.keepProject", new[] { "להשאיר", "Keep it" } },
            { "solrivel.wizard.resume.pasteAgain", new[] {
                "טוב שחזרת!\nכדי להמשיך מאותה נקודה, הדבק שוב את המפתח.",
                "Welcome back!\nTo continue from the same point, paste your key again." } },
            { "solrivel.wizard.error.unknownAction", new[] { "הפעולה הזו לא מוכרת.", "That action is not known." } },
            { "solrivel.wizard.open", new[] { "חיבור SOLRIVEL", "Connect SOLRIVEL" } },
            { "solrivel.wizard.host.noRevit", new[] {
                "הכלים של Revit זמינים בפאנל שבתוך Revit.",
                "Revit tools are available in the panel inside Revit." } },
            { "solrivel.wizard.host.webviewMissing", new[] {
                "לא הצלחנו לפתוח את חלון SOLRIVEL.\nייתכן שחסר במחשב רכיב תצוגה של Microsoft בשם WebView2.\nבקש ממנהל ה-IT להתקין אותו.",
                "We could not open the SOLRIVEL window.\nA Microsoft display component called WebView2 may be missing on this computer.\nAsk your IT admin to install it." } },
            { "solrivel.wizard.link.title", new[] { "שייך את המודל לפרויקט", "Link the model to a project" } },
            { "solrivel.wizard.link.body1", new[] {
                "אם עוד לא הגדרת פרויקט למודל הזה, בחר את תיקיית הפרויקט.",
                "If you have not set up a project for this model yet, choose the project folder." } },
            { "solrivel.wizard.link.body2", new[] {
                "ממנה נשאב את המידע על הפרויקט.",
                "The project information is taken from it." } },
            { "solrivel.wizard.link.model.capCloud", new[] { "המודל הפתוח ב-Revit · מודל בענן", "The model open in Revit · cloud model" } },
            { "solrivel.wizard.link.model.capFile", new[] { "המודל הפתוח ב-Revit", "The model open in Revit" } },
            { "solrivel.wizard.link.model.statusCloud", new[] { "Autodesk Docs · עדיין לא משויך לפרויקט.", "Autodesk Docs · not linked to a project yet." } },
            { "solrivel.wizard.link.model.statusFile", new[] { "עדיין לא משויך לפרויקט.", "Not linked to a project yet." } },
            { "solrivel.wizard.link.folder.label", new[] { "תיקיית הפרויקט", "Project folder" } },
            { "solrivel.wizard.link.folder.hint", new[] {
                "חלון הבחירה ייפתח בתיקייה האחרונה שבה השתמשת.",
                "The picker opens in the folder you used last." } },
            { "solrivel.wizard.link.folder.hintExisting1", new[] {
                "בחר תיקייה כדי ליצור פרויקט חדש.",
                "Choose a folder to create a new project." } },
            { "solrivel.wizard.link.folder.hintExisting2", new[] {
                "חלון הבחירה ייפתח בתיקיית הפרויקטים שכבר קיימים.",
                "The picker opens in the folder of your existing projects." } },
            { "solrivel.wizard.link.folder.placeholder", new[] { "עוד לא נבחרה תיקייה", "No folder chosen yet" } },
            { "solrivel.wizard.link.name.label", new[] { "שם הפרויקט", "Project name" } },
            { "solrivel.wizard.link.name.hint", new[] { "הוצע משם התיקייה.", "Suggested from the folder name." } },
            { "solrivel.wizard.link.chosen1", new[] { "בחרת תיקייה.", "You chose a folder." } },
            { "solrivel.wizard.link.chosen2", new[] {
                "אפשר לשנות את שם הפרויקט, ואז לשייך.",
                "You can change the project name, then link." } },
            { "solrivel.wizard.link.existing.title", new[] { "או שייך לפרויקט שכבר קיים", "Or link to a project that already exists" } },
            { "solrivel.wizard.btn.linkHere", new[] { "שייך לכאן", "Link here" } },
            { "solrivel.wizard.btn.linkCreate", new[] { "צור פרויקט ושייך את המודל", "Create the project and link the model" } },
            { "solrivel.wizard.btn.linkOther", new[] { "בחירת תיקייה אחרת", "Choose another folder" } },
            { "solrivel.wizard.btn.linkSettings", new[] { "הגדרות המנוע", "Engine settings" } },
            { "solrivel.wizard.btn.linkChange", new[] { "שינוי השיוך", "Change the link" } },
            { "solrivel.wizard.link.done.title", new[] { "המודל משויך", "The model is linked" } },
            { "solrivel.wizard.link.done.projectA", new[] { "משויך לפרויקט", "Linked to the project" } },
            { "solrivel.wizard.link.done.cloud", new[] {
                "המודל נשאר בענן, והשיוך נשמר במחשב הזה.",
                "The model stays in the cloud, and the link is kept on this computer." } },
            { "solrivel.wizard.link.done.pane", new[] {
                "החלונית ב-Revit תעבוד על התיקייה של הפרויקט.",
                "The Revit panel will work on the project's folder." } },
            { "solrivel.wizard.link.error.required", new[] {
                "בחר את תיקיית הפרויקט כדי לשייך את המודל.",
                "Choose the project folder to link the model." } },
            { "solrivel.wizard.link.error.saveFailed", new[] {
                "לא הצלחתי לשמור את השיוך.\nנסה שוב בעוד רגע.",
                "I could not save the link.\nTry again in a moment." } },
            { "solrivel.wizard.link.launch.notInstalled", new[] {
                "SOLRIVEL עדיין לא מותקן על המחשב הזה.\nהוא מגיע עם ההתקנה המלאה של Vitruvius.",
                "SOLRIVEL is not installed on this computer yet.\nIt comes with the full Vitruvius install." } },
            { "solrivel.wizard.link.launch.noId", new[] {
                "אין לי מזהה של המודל הזה.",
                "I have no identity for this model." } },
            { "solrivel.wizard.link.launch.failed", new[] {
                "פתיחת SOLRIVEL נכשלה.\nראה יומן.",
                "SOLRIVEL could not be opened.\nSee the log." } },
            { "solrivel.wizard.link.error.noModel", new[] {
                "אין לי מזהה של המודל הזה.\nפתח את המסך שוב מתוך Revit.",
                "I have no identity for this model.\nOpen this screen again from Revit." } },
            { "solrivel.wizard.link.pane.notice1", new[] {
                "המודל הזה עוד לא משויך לפרויקט.",
                "This model is not linked to a project yet." } },
            { "solrivel.wizard.link.pane.notice2", new[] {
                "בלי שיוך אני לא יכול לקרוא את המסמכים של הפרויקט, והשיחה לא תישמר.",
                "Without a link I cannot read the project's documents, and the conversation is not saved." } },
            { "solrivel.wizard.link.pane.pick", new[] { "בחר תיקיית פרויקט", "Choose a project folder" } },
            { "solrivel.wizard.link.pane.later", new[] { "אחר כך", "Later" } },
            { "solrivel.wizard.revit.pluginMissing", new[] {
                "התוסף של Vitruvius ל-Revit עוד לא מותקן במחשב הזה.",
                "The Vitruvius add-in for Revit is not installed on this computer yet." } },
            { "solrivel.wizard.revit.pluginMissing.action", new[] { "הורד את התוסף", "Get the add-in" } },
            { "solrivel.wizard.revit.notReachable", new[] {
                "פתח את Revit, לחץ על SOLRIVEL בלשונית Vitruvius והתחבר.",
                "Open Revit, press SOLRIVEL on the Vitruvius tab and connect." } },
            { "solrivel.wizard.revit.busy", new[] {
                "Revit עסוק, או שחלון ממתין לך בתוכו.",
                "Revit is busy, or a window is waiting for you in it." } },
            { "solrivel.wizard.revit.noDocument", new[] {
                "Revit פתוח, אבל אין בו קובץ פתוח.",
                "Revit is open, but no model is open in it." } },
            { "solrivel.wizard.revit.connected", new[] {
                "מחובר ל-Revit: {model}",
                "Connected to Revit: {model}" } },
            { "solrivel.wizard.revit.connectedNoTitle", new[] {
                "מחובר ל-Revit.",
                "Connected to Revit." } },
            { "solrivel.wizard.revit.offline", new[] {
                "Revit לא זמין, והנתונים מהעותק השמור מ-{date}.",
                "Revit is not available, and the data is from the saved copy of {date}." } },
            { "solrivel.wizard.revit.retry", new[] { "בדוק שוב", "Check again" } },
            { "solrivel.wizard.revit.tooltip", new[] {
                "מחובר ל-Revit הראשון שנפתח.",
                "Connected to the first Revit that was opened." } },
            { "solrivel.wizard.revit.tip.pluginMissing", new[] {
                "התוסף של Vitruvius עוד לא מותקן ב-Revit במחשב הזה.",
                "The Vitruvius add-in is not installed in Revit on this computer yet." } },
            { "solrivel.wizard.revit.tip.notReachable", new[] {
                "SOLRIVEL לא מצליח להתחבר ל-Revit כרגע.",
                "SOLRIVEL cannot connect to Revit right now." } },
            { "solrivel.wizard.revit.tip.busy", new[] {
                "Revit לא עונה כרגע, כי הוא עסוק או שחלון ממתין בו.",
                "Revit is not answering right now, because it is busy or a window is waiting in it." } },
            { "solrivel.wizard.revit.tip.noDocument", new[] {
                "SOLRIVEL מחובר ל-Revit, אבל אין שם קובץ פתוח.",
                "SOLRIVEL is connected to Revit, but no model is open there." } },
            { "solrivel.wizard.revit.tip.offline", new[] {
                "Revit לא זמין, ולכן התשובות מבוססות על העותק השמור.",
                "Revit is not available, so the answers come from the saved copy." } },
            { "solrivel.wizard.revit.downloadLink", new[] {
                "לא הצלחתי לפתוח דפדפן, אז אפשר להעתיק את הקישור ולפתוח אותו בעצמך.",
                "I could not open a browser, so you can copy the link and open it yourself." } },
            { "solrivel.wizard.revit.copyLink", new[] { "העתק קישור", "Copy link" } },
            { "solrivel.wizard.revit.linkCopied", new[] { "הקישור הועתק.", "Link copied." } },
            { "solrivel.wizard.revit.priceInRevit", new[] {
                "המחיר מוצג ב-Revit.",
                "The price is shown in Revit." } }
        };
    }
}
