using System.Collections.Generic;

namespace EvleDor.Core.Fields
{
    /// <summary>
    /// Enum fields take their allowed values from EnumValues; the other kinds ignore that list.
    /// </summary>
    public enum FieldValueKind { Text, Number, Enum, Multiline }

    /// <summary>One column of a selection schedule: typed, enumerated where useful,
    /// optionally backed by a Revit parameter or derived from the element.</summary>
    public sealed class FieldDefinition
    {
        /// <summary>Stable key, also the column identity in the document.</summary>
        public string Key { get; set; } = "";
        /// <summary>
        /// Each field needs both labels, one Hebrew and one English.
        /// </summary>
        public string LabelHe { get; set; } = "";
        public string LabelEn { get; set; } = "";
        public FieldValueKind Kind { get; set; } = FieldValueKind.Text;
        /// <summary>Unit suffix shown next to a number (e.g. "dB", "W/m²K").</summary>
        public string Unit { get; set; }
        /// <summary>Allowed values when <see cref="Kind"/> is Enum.</summary>
        public List<string> EnumValues { get; set; } = new List<string>();
        /// <summary>Name of the Revit project/shared parameter holding this value, or empty when
        /// this field is not persisted in a named parameter.</summary>
        public string CalvaraParamName { get; set; } = "";
        /// <summary>Explicit flag: shared param applies to instances (true) vs types (false). Default type-scoped (false).</summary>
        public bool InstanceScope { get; set; } = false;
        /// <summary>True if computed from the applied element (count, number, dims, level, facade) rather than keyed by hand.</summary>
        public bool IsDerived { get; set; }
    }

    /// <summary>
    /// One schedule layout for a discipline: the order of Fields is the column order.
    /// </summary>
    public sealed class FieldSetDefinition
    {
        /// <summary>
        /// The same value is the key used by DefaultFieldSets.All.
        /// </summary>
        public Discipline Discipline { get; set; }
        /// <summary>Tag/number prefix letter, e.g. א (aluminum), מ (metal), נ (carpentry).</summary>
        public string NumberPrefix { get; set; } = "";
        /// <summary>
        /// Keys should be unique within a set, since the key is the column identity.
        /// </summary>
        public List<FieldDefinition> Fields { get; set; } = new List<FieldDefinition>();
        /// <summary>
        /// Denominator of the drawing scale, e.g. 50 means 1:50. It is 50 unless a set overrides
        /// it.
        /// </summary>
        public double DefaultScaleDenominator { get; set; } = 50;
        /// <summary>Column keys omitted from the sheet.</summary>
        public List<string> SheetExcludedKeys { get; set; } = new List<string>();
    }
}
