// Stand-in for the Microsoft sign-in session (the desktop's EntraAuth / EntraTokenSource): an
// ITokenSource that hands out a JWT-shaped token for the resource of the scope asked for
// (audience = the scope's scheme and host), carrying the user's object id and name and an hour
// of life. A fresh token is made for every call. A tenant that wants an administrator's consent
// first refuses every scope with the AADSTS65001 consent error.
using System;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using EvleDor.Core.Ai.Providers;
using EvleDor.Core.Ai.Setup;
using EvleDor.Core.Contracts;

namespace Stubs.Azure
{
    public sealed class SignInStandIn : ITokenSource
    {
        private const string ConsentError = "AADSTS65001: The user or administrator has not consented to use the application. consent_required";

        private readonly string _objectId;
        private readonly string _userName;
        private readonly bool _adminConsentRequired;
        private int _issued;

        public SignInStandIn(string objectId, string userName, bool adminConsentRequired = false)
        {
            _objectId = objectId;
            _userName = userName;
            _adminConsentRequired = adminConsentRequired;
        }

        public Task<Result<string>> GetToken(string scope, bool forceRefresh = false, CancellationToken ct = default)
        {
            if (_adminConsentRequired)
            {
                return Task.FromResult(Result<string>.Failure("auth.signIn", ArmDiagnosis.ExplainSignIn(ConsentError), ConsentError));
            }
            Uri uri;
            if (!Uri.TryCreate(scope ?? "", UriKind.Absolute, out uri))
            {
                return Task.FromResult(Result<string>.Failure("auth.token", ArmDiagnosis.ExplainSignIn("invalid_scope"), "invalid_scope"));
            }
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var claims = new JsonObject
            {
                ["aud"] = uri.Scheme + "://" + uri.Host, ["scp"] = scope, ["oid"] = _objectId, ["upn"] = _userName,
                ["iat"] = now, ["exp"] = now + 3600, ["n"] = Interlocked.Increment(ref _issued),
            };
            string token = Part("{\"alg\":\"none\",\"typ\":\"JWT\"}") + "." + Part(claims.ToJsonString()) + ".stand-in";
            return Task.FromResult(Result<string>.Success(token));
        }

        private static string Part(string json)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
    }
}
