/*
 * Sends authenticated requests to the Azure Resource Manager host and turns failed replies and
 * sign-in errors into Hebrew user messages. SendTo gets a bearer token, sends it through the
 * transport, refreshes the token once on a 401, and waits through rate limits, transport errors
 * and 5xx replies using a backoff table. Any other reply, including an error status, comes back as
 * a success, so callers check the status and pass failures to ArmDiagnosis.Fail, which reads the
 * ARM error code through Parse.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using EvleDor.Core.Ai.Providers;
using EvleDor.Core.Contracts;
using EvleDor.Core.Json;

namespace EvleDor.Core.Ai.Setup {
	/// <summary>
	/// קריאות HTTP ל-Azure: ריענון אסימון פעם אחת בתשובת 401, והמתנה על הגבלת-קצב או תקלת
	/// צד-Microsoft עם נסיגה הולכת ומתארכת.
	/// </summary>
	public sealed class ArmClient {
		public const string ArmHost = "https://management.azure.com";
		public const string ArmScope = "https://management.azure.com/.default";

		private readonly IRestTransport _transport;
		private readonly ITokenSource _tokens;
		private readonly Func<int, CancellationToken, Task> _delay;
		/// <summary>
		/// Holds one entry per retry. With the default table a retryable failure is sent at most
		/// five times, waiting 32 seconds in total; an empty array disables retries.
		/// </summary>
		private readonly int[] _backoffMs;

		public ArmClient(IRestTransport transport, ITokenSource tokens,
			Func<int, CancellationToken, Task> delay = null, int[] backoffMs = null) {
			_transport = transport ?? throw new ArgumentNullException(nameof(transport));
			_tokens = tokens ?? throw new ArgumentNullException(nameof(tokens));
			_delay = delay ?? ((ms, ct) => Task.Delay(ms, ct));
			_backoffMs = backoffMs ?? new[] { 1000, 3000, 8000, 20000 };
		}

		/// <summary>קריאת ARM: הנתיב נשלח ל-host של ARM עם ה-scope שלו.</summary>
		public Task<Result<HttpReply>> Send(string method, string path, string body, CancellationToken ct)
			=> SendTo(method, ArmHost + path, ArmScope, body, ct);

		internal async Task<Result<HttpReply>> SendTo(string method, string url, string scope, string body, CancellationToken ct) {
			var refreshed = false;
			var attempt = 0;
			var token = await _tokens.GetToken(scope, false, ct).ConfigureAwait(false);
			for (;;) {
				// This check runs on every pass, so a failed refresh after a 401 also ends the
				// call with the token source's error.
				if (!token.Ok) return Result<HttpReply>.Failure(token.ErrorCode, token.UserMessageHe, token.Detail);
				ct.ThrowIfCancellationRequested();
				var headers = new Dictionary<string, string> { ["Authorization"] = "Bearer " + token.Value };
				var reply = await _transport.Send(method, url, body, headers, ct).ConfigureAwait(false);
				// Only one refresh is allowed per call, and it uses no backoff slot. A second 401
				// is not retryable, so it is returned as a success carrying the 401 reply.
				if (reply.IsUnauthorized && !refreshed) {
					refreshed = true;
					token = await _tokens.GetToken(scope, true, ct).ConfigureAwait(false);
					continue;
				}
				// attempt indexes the backoff table. With the default table, after four 503
				// replies the fifth reply is returned whatever its status.
				if ((reply.IsRateLimited || reply.TransportError || (reply.StatusCode >= 500 && reply.StatusCode < 600)) && attempt < _backoffMs.Length) {
					await _delay(_backoffMs[attempt], ct).ConfigureAwait(false);
					attempt++;
					continue;
				}
				if (reply.TransportError) {
					// לא StatusCode כלל — תקלה של הרשת/ה-Runtime, לא הודעת Microsoft.
					return Result<HttpReply>.Failure("setup.network", "אין חיבור ל-Microsoft. בדוק את הרשת ונסה שוב; ההקמה תמשיך מאותו מקום.", null);
				}
				// Success means the request reached Azure, not that ARM accepted it; 4xx replies
				// and 5xx replies left after retries end here.
				return Result<HttpReply>.Success(reply);
			}
		}

		public static T Parse<T>(HttpReply reply) where T : class {
			try {
				// Any exception while deserializing, such as malformed JSON, becomes null, so
				// callers treat null as an unreadable body.
				return MiniJson.Deserialize<T>(reply.Body);
			} catch (Exception) {
				return null;
			}
		}
	}

	/// <summary>
	/// מיפוי קודי שגיאה של ARM והודעות כניסה למשפטים בעברית.
	/// </summary>
	public static class ArmDiagnosis {
		public const string NoPermission = "setup.noPermission";

		/// <summary>
		/// כשל לכל שלב: קוד ייעודי לקודי ARM מוכרים, setup.armError לכל השאר — וכולל את הקוד
		/// המקורי לאבחון.
		/// </summary>
		public static Result<T> Fail<T>(HttpReply reply, string stepHe) {
			// Detail keeps the status and the resolved code together for diagnosis, e.g.
			// status=403 code=AuthorizationFailed.
			var code = ErrorCode(reply);
			var detail = "status=" + reply.StatusCode + " code=" + code;
			switch (code) {
				case "AuthorizationFailed":
				case "AuthorizationPermissionMismatch":
				case "LinkedAuthorizationFailed":
					return Result<T>.Failure(NoPermission, "לחשבון הזה אין הרשאה לבצע את השלב \"" + stepHe + "\" במנוי. צריך בעלים של המנוי (Owner).", detail);
				case "OperationNotSupported":
					// This is a quota problem only for a 400 on a step whose Hebrew name contains
					// the word for model; otherwise the break leads to the generic setup.armError
					// failure.
					if (reply.StatusCode == 400 && stepHe.Contains("מודל"))
						return Result<T>.Failure("setup.quota", "אין מספיק מכסה למודל באזור הזה. אפשר לבקש הגדלת מכסה ב-Azure, או לנסות שוב מאוחר יותר.", detail);
					break;
				case "InsufficientQuota":
				case "QuotaExceeded":
					return Result<T>.Failure("setup.quota", "אין מספיק מכסה למודל באזור הזה. אפשר לבקש הגדלת מכסה ב-Azure, או לנסות שוב מאוחר יותר.", detail);
				case "RequestDisallowedByPolicy":
					return Result<T>.Failure("setup.policy", "מדיניות של הארגון ב-Azure חוסמת את השלב \"" + stepHe
						+ "\". מנהל ה-Azure צריך לאשר חריגה או לבחור אזור מותר.", detail);
				case "SubscriptionIsOverQuotaForSku":
				case "SpecialFeatureOrQuotaIdRequired":
					return Result<T>.Failure("setup.subscriptionNotEligible", "המנוי הזה לא מאפשר Azure OpenAI (למשל מנוי ניסיון). צריך מנוי בתשלום לפי שימוש.", detail);
				case "ReadOnlyDisabledSubscription":
				case "SubscriptionNotRegistered":
				case "SubscriptionNotFound":
				case "DisabledSubscription":
					return Result<T>.Failure("setup.subscriptionDisabled", "המנוי הזה לא פעיל. צריך להסדיר את החיוב ב-Azure או לבחור מנוי אחר.", detail);
				case "InvalidAuthenticationToken":
				case "ExpiredAuthenticationToken":
				case "InvalidAuthenticationTokenTenant":
					return Result<T>.Failure("setup.auth", "הכניסה ל-Microsoft פגה או שייכת לארגון אחר. צריך להיכנס שוב.", detail);
			}
			// Unknown codes, including status fallbacks such as HTTP409, get a generic message
			// that quotes the code.
			return Result<T>.Failure("setup.armError", "Azure סירב לשלב \"" + stepHe + "\" (" + code + "). נסה שוב; ההקמה תמשיך מאותו מקום.", detail);
		}

		public static string ErrorCode(HttpReply reply) {
			var code = ArmClient.Parse<ArmErrorBody>(reply)?.Error?.Code ?? "";
			// If the body has no error.code or cannot be parsed, the status is used instead, e.g.
			// a bare 503 gives HTTP503.
			return code.Length > 0 ? code : "HTTP" + reply.StatusCode;
		}

		/// <summary>
		/// הודעת שגיאת כניסה → משפט בעברית.
		/// </summary>
		public static string ExplainSignIn(string errorText) {
			// A null message counts as empty and gets the generic message. Checks run in order and
			// the first match wins, so text with both consent_required and access_denied gets the
			// consent message, and AADSTS530 matches as a substring.
			var t = errorText ?? "";
			if (t.Contains("AADSTS53000") || t.Contains("AADSTS53003") || t.Contains("AADSTS50005") || t.Contains("AADSTS530"))
				return "מדיניות הגישה של הארגון (Conditional Access) חוסמת את הכניסה מהמחשב הזה. מנהל ה-IT צריך לאשר את SOLRIVEL או את המחשב.";
			if (t.Contains("AADSTS65001") || t.Contains("AADSTS90094") || t.Contains("AADSTS90008") || t.Contains("consent_required"))
				return "הארגון דורש שמנהל יאשר את SOLRIVEL פעם אחת. שלח למנהל ה-IT את הבקשה, וחזור לכאן אחרי האישור.";
			if (t.Contains("AADSTS700016") || t.Contains("AADSTS50020"))
				return "החשבון הזה לא יכול להיכנס ל-SOLRIVEL. נסה חשבון עבודה של המשרד.";
			if (t.Contains("access_denied") || t.Contains("authentication_canceled") || t.Contains("User canceled") || t.Contains("AADSTS65004"))
				return "הכניסה בוטלה. אפשר ללחוץ שוב כשנוח.";
			return "הכניסה ל-Microsoft לא הצליחה. נסה שוב.";
		}
	}
}
