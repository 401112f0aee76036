using EvleDor.Core.Ai.Frozen;
using EvleDor.Core.Infra;
using EvleDor.Core.Json;

namespace EvleDor.Core.Ai.Wizard
{
    // Ajusta para el escritorio textos del motor pensados para el panel de
    // Revit: el aviso de licencia ilegible y el precio desconocido. Trabaja
    // sobre el JSON ya serializado.
    public static class DesktopLicenseNotice
    {
        /// <summary>
        /// The price is rewritten before the license text is replaced. This works on JSON, so texts
        /// are compared in their escaped, serialized form.
        /// </summary>
        public static string Rewrite(string json)
        {
            if (string.IsNullOrEmpty(json))
            {
                return json;
            }

            // Primero, el precio desconocido.
            json = RewriteUnknownPrice(json);

            // An empty localized text would match everywhere, so it skips the replace.
            string enBase = Inner(L.T("solrivel.cards.license.unreadable"));
            if (enBase.Length == 0 || json.IndexOf(enBase, System.StringComparison.Ordinal) < 0)
            {
                return json;
            }

            return json.Replace(enBase, Inner(L.T("solrivel.wizard.desktop.licenseInRevit")));
        }

        // Sustituye el trio de segmentos serializados (texto antes de {left},
        // valor numerico, texto despues) por un solo segmento de texto.
        public static string RewriteUnknownPrice(string json)
        {
            if (string.IsNullOrEmpty(json))
            {
                return json;
            }

            string pattern = L.T("solrivel.cards.action.trial.arithUnknown");
            int braceRight = pattern.IndexOf("{left}", System.StringComparison.Ordinal);
            if (pattern.Length == 0 || braceRight < 0)
            {
                return json;
            }

            // The start key is the serialized text segment before {left} followed by a comma. The
            // end key is a comma followed by the segment after it.
            string startKey = MiniJson.Serialize(CardSegment.T(
                pattern.Substring(0, braceRight))) + ",";
            string endKey = "," + MiniJson.Serialize(CardSegment.T(
                pattern.Substring(braceRight + "{left}".Length)));
            string emptyValue = MiniJson.Serialize(CardSegment.V(""));
            string valueSuffix = "\"}";
            // Strips the closing quote and brace from an empty value segment, leaving its opening
            // so the digits can follow.
            string startOfValue = emptyValue.Substring(0, emptyValue.Length - valueSuffix.Length);

            string replacement = MiniJson.Serialize(CardSegment.T(
                L.T("solrivel.wizard.revit.priceInRevit")));

            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            int position = 0;
            while (true)
            {
                // This scans only forward, and the cursor always advances, so the loop ends.
                int keyAt = json.IndexOf(startKey + startOfValue, position, System.StringComparison.Ordinal);
                if (keyAt < 0)
                {
                    break;
                }

                int numberStart = keyAt + startKey.Length + startOfValue.Length;
                int cursor = numberStart;
                // Only ASCII digits count, so a sign or a decimal point stops the match.
                while (cursor < json.Length && ((json[cursor] >= '0' && json[cursor] <= '9')))
                {
                    cursor++;
                }

                // Sin digitos, o sin el cierre y la clave siguiente, no es el
                // patron: no se reescribe.
                bool follows = cursor > numberStart
                    && string.CompareOrdinal(json, cursor, valueSuffix + endKey, 0,
                        valueSuffix.Length + endKey.Length) == 0;

                if (!follows)
                {
                    // On a non-match, the text is copied up to the digits and scanning resumes
                    // there, which avoids matching the same spot again.
                    builder.Append(json, position, numberStart - position);
                    position = numberStart;
                    continue;
                }

                builder.Append(json, position, keyAt - position);
                builder.Append(replacement);
                position = cursor + valueSuffix.Length + endKey.Length;
            }

            builder.Append(json, position, json.Length - position);
            return builder.ToString();
        }

        // Contenido entre comillas de una cadena serializada por MiniJson.
        private static string Inner(string text)
        {
            string serialized = MiniJson.Serialize(text);
            // This is a fallback for output that is not a quoted string. It returns the
            // serialization unchanged.
            if (serialized.Length < 2 || serialized[0] != '"')
            {
                return serialized;
            }

            return serialized.Substring(1, serialized.Length - 2);
        }
    }
}
