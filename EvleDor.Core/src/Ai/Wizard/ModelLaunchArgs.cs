/*
 * Writes a ModelIdentity as a command-line argument string and reads one back from an argument
 * list that is already split and unquoted, using the flag constants for both directions. Parse
 * ignores arguments it does not recognise.
 */
using System.Collections.Generic;
using System.Text;

namespace EvleDor.Core.Ai.Wizard
{
    public static class ModelLaunchArgs
    {
        public const string Id = "--model-id";
        public const string Kind = "--model-kind";
        public const string Path = "--model-path";
        public const string Title = "--model-title";
        public const string LinkModel = "--link-model";

        /// <summary>
        /// Returns "" when there is no model or its Id is blank. Example: Id "m1", Kind "CLOUD" and
        /// folder "C:\work\" give --project "C:\work" --model-id "m1" --model-kind cloud; a cloud
        /// model's Path is left out.
        /// </summary>
        public static string Build(ModelIdentity model, string projectFolder = null)
        {
            if (model == null || !model.IsKnown) return "";
            var sb = new StringBuilder();
            if (!string.IsNullOrEmpty(projectFolder))
            {
                sb.Append("--project ").Append(Quote(projectFolder.TrimEnd('\\'))).Append(' ');
            }
            sb.Append(Id).Append(' ').Append(Quote(model.Id));
            sb.Append(' ').Append(Kind).Append(' ').Append(ModelIdentity.NormalizeKind(model.Kind));
            if (!model.IsCloud && (model.Path ?? "").Length > 0)
            {
                sb.Append(' ').Append(Path).Append(' ').Append(Quote(model.Path));
            }
            if ((model.Title ?? "").Length > 0)
            {
                sb.Append(' ').Append(Title).Append(' ').Append(Quote(model.Title));
            }
            if (model.LinkRequested)
            {
                sb.Append(' ').Append(LinkModel);
            }
            return sb.ToString();
        }

        public static ModelIdentity Parse(IList<string> args)
        {
            var model = new ModelIdentity();
            for (int i = 0; i < args.Count; i++)
            {
                // The value is the following argument, or "" at the end of the list; that value is
                // not skipped, so it is also tested as a flag on the next pass.
                string next = i + 1 < args.Count ? args[i + 1] : "";
                switch (args[i])
                {
                    case Id: model.Id = next; break;
                    case Kind: model.Kind = ModelIdentity.NormalizeKind(next); break;
                    case Path: model.Path = next; break;
                    case Title: model.Title = next; break;
                    case LinkModel: model.LinkRequested = true; break;
                }
            }
            // Gives null when no non-blank Id was found.
            return model.IsKnown ? model : null;
        }

        /// <summary>
        /// Embedded double quotes are removed rather than escaped.
        /// </summary>
        private static string Quote(string s)
        {
            return "\"" + (s ?? "").Replace("\"", "") + "\"";
        }
    }
}
