/*
 * Turns Azure sign-in errors and setup outcomes into the short codes and localized texts that the
 * Azure setup wizard shows. It also builds the admin-consent link and the message a user can pass
 * to an administrator. ClassifySignIn and KindFor reduce raw error text or a SetupOutcome to a
 * status or a kind string, and FailureBodyKey maps such a kind to a localization key. StepTitle
 * and StateWord look up step and state labels through L.T, and ConsentLink produces the link that
 * AdminMessage can include. Every method is static and holds no state.
 */
using System;
using System.Collections.Generic;
using EvleDor.Core.Ai.Setup;
using EvleDor.Core.Infra;
using EvleDor.Core.Json;

namespace EvleDor.Core.Ai.Wizard
{
    // Textos de la puerta de Azure: clasifica el error de inicio de sesion y
    // arma los textos del asistente (pasos, estados, fallos y aviso al admin).
    public static class AzureDoorText
    {
        /// <summary>
        /// Matches substrings in the raw error text and checks the cancel markers before the block
        /// markers, so a text that holds both is reported as Cancelled. Matching uses
        /// string.Contains, which is ordinal and case-sensitive. Null input and any text that
        /// matches nothing both give Failed. The broader AADSTS530 entry already covers every code
        /// that starts with those digits.
        /// </summary>
        public static AzureSignInStatus ClassifySignIn(string errorText)
        {
            var text = errorText ?? "";
            if (text.Contains("access_denied") || text.Contains("authentication_canceled")
                || text.Contains("User canceled") || text.Contains("user_canceled")
                || text.Contains("AADSTS65004"))
            {
                return AzureSignInStatus.Cancelled;
            }

            if (text.Contains("AADSTS53000") || text.Contains("AADSTS53003")
                || text.Contains("AADSTS50005") || text.Contains("AADSTS530")
                || text.Contains("AADSTS65001") || text.Contains("AADSTS90094")
                || text.Contains("AADSTS90008") || text.Contains("consent_required")
                || text.Contains("AADSTS50105") || text.Contains("AADSTS7000112")
                || text.Contains("AADSTS50020"))
            {
                return AzureSignInStatus.Blocked;
            }

            return AzureSignInStatus.Failed;
        }

        /// <summary>
        /// Maps a setup outcome to a kind that FailureBodyKey understands. The NeedsGlobalConsent
        /// status is checked first and wins over any error code. After that, the error code must
        /// match one case exactly. A null outcome or an unknown code gives other.
        /// </summary>
        public static string KindFor(SetupOutcome o)
        {
            if (o == null)
            {
                return "other";
            }
            // Sin consentimiento global no hay salida para la cuenta sola.
            if (o.Status == SetupStatus.NeedsGlobalConsent)
            {
                return "no_room";
            }
            switch (o.ErrorCode)
            {
                // A quota error shares the no_room kind with the missing global consent case, so
                // both show the same failure text.
                case "setup.quota":
                    return "no_room";
                case "setup.verifyPending":
                    return "pending";
                // La cuenta no tiene ningun modelo verificado.
                case "solrivel.engines.setup.noVerifiedModel":
                    return "no_model";
                default:
                    return "other";
            }
        }

        // Enlace de consentimiento de admin. El client_id se valida como guid.
        public static string ConsentLink(string clientId)
        {
            // A client id that is null, empty or not a guid yields an empty link, which
            // AdminMessage then leaves out. A parsed guid is written back in D format, so an input
            // such as {ABC...} in braces comes out bare and hyphenated.
            if (!Guid.TryParse(clientId ?? "", out Guid guid))
            {
                return "";
            }

            // Both scopes are escaped as one string, so the separating space and the reserved
            // characters in the URLs become percent escapes.
            string scope = Uri.EscapeDataString(
                "https://management.azure.com/user_impersonation "
                + "https://cognitiveservices.azure.com/user_impersonation");
            string redirect = Uri.EscapeDataString("http://localhost");

            return "https://login.microsoftonline.com/organizations/v2.0/adminconsent"
                + "?client_id=" + guid.ToString("D")
                + "&scope=" + scope
                + "&redirect_uri=" + redirect;
        }

        /// <summary>
        /// Joins paragraphs with blank lines. The greeting comes first. Next comes either the
        /// blocked explanation, with the consent link under its own label, or the missing-rights
        /// explanation, with the subscription name in parentheses. The shared why and thanks
        /// paragraphs close the message. The link is used only when blocked is true, and
        /// subscriptionName only when it is false.
        /// </summary>
        public static string AdminMessage(bool blocked, string link, string subscriptionName)
        {
            var lines = new List<string> { L.T("solrivel.wizard.adminMsg.hello") };
            if (blocked)
            {
                lines.Add(L.T("solrivel.wizard.adminMsg.blocked.what"));
                lines.Add(L.T("solrivel.wizard.adminMsg.blocked.grant"));
                if (!string.IsNullOrEmpty(link))
                {
                    lines.Add(L.T("solrivel.wizard.adminMsg.link") + "\n" + link);
                }
            }
            else
            {
                lines.Add(L.T("solrivel.wizard.adminMsg.rights.what")
                          + (string.IsNullOrEmpty(subscriptionName) ? "" : " (" + subscriptionName + ")"));
                lines.Add(L.T("solrivel.wizard.adminMsg.rights.grant"));
            }

            lines.Add(L.T("solrivel.wizard.adminMsg.why"));
            lines.Add(L.T("solrivel.wizard.adminMsg.thanks"));
            return string.Join("\n\n", lines);
        }

        /// <summary>
        /// Step ids are matched exactly, and unknown ids get an empty title. The deployment step is
        /// labelled with the step.model key.
        /// </summary>
        public static string StepTitle(string id)
        {
            switch (id)
            {
                case "connect": return L.T("solrivel.wizard.azure.step.connect");
                case "provider": return L.T("solrivel.wizard.azure.step.provider");
                case "group": return L.T("solrivel.wizard.azure.step.group");
                case "account": return L.T("solrivel.wizard.azure.step.account");
                case "deployment": return L.T("solrivel.wizard.azure.step.model");
                case "role": return L.T("solrivel.wizard.azure.step.role");
                case "budget": return L.T("solrivel.wizard.azure.step.budget");
                case "verify": return L.T("solrivel.wizard.azure.step.verify");
            }

            return "";
        }

        /// <summary>
        /// Only done, skipped and failed have their own words; any other value, null included,
        /// reads as running.
        /// </summary>
        public static string StateWord(string state)
        {
            switch (state)
            {
                case "done": return L.T("solrivel.wizard.azure.state.done");
                case "skipped": return L.T("solrivel.wizard.azure.state.skipped");
                case "failed": return L.T("solrivel.wizard.azure.state.failed");
            }

            return L.T("solrivel.wizard.azure.state.running");
        }

        /// <summary>
        /// Returns a localization key rather than text, so the caller does the L.T lookup. Unknown
        /// kinds fall back to the other key.
        /// </summary>
        public static string FailureBodyKey(string kind)
        {
            switch (kind)
            {
                case "no_subscription":
                    return "solrivel.wizard.azure.fail.noSubscription";
                case "no_room":
                    return "solrivel.wizard.azure.fail.noRoom";
                case "no_model":
                    return "solrivel.wizard.azure.fail.noModel";
                case "pending":
                    return "solrivel.wizard.azure.fail.pending";
                case "not_saved":
                    return "solrivel.wizard.azure.fail.notSaved";
            }

            return "solrivel.wizard.azure.fail.other";
        }
    }
}
