/*
 * Builds the three built-in schedule column sets, each as a new FieldSetDefinition on every call.
 * Every set's Fields list starts with the same seven shared columns, from Number to Facade.
 * Discipline-specific spec columns follow, and Notes comes last. The shared FieldDefinition
 * objects are static and reused by reference, so changing one through any returned set changes it
 * in every set and every later call. Spec and AcousticRating instead build a fresh object per
 * call.
 */
using System.Collections.Generic;

namespace EvleDor.Core.Fields
{
    /// <summary>
    /// Built-in default field sets: Aluminum, Metalwork, Carpentry.
    /// <see cref="Count"/> and <see cref="Dims"/> are derived fields;
    /// <see cref="Location"/> is keyed by hand.
    /// </summary>
    public static class DefaultFieldSets
    {
        /// <summary>
        /// Number, Dims, Count, Floor and Facade leave CalvaraParamName at its empty default, so none
        /// of them maps to a named parameter.
        /// </summary>
        static readonly FieldDefinition Number = Derived("number", "מס'", "No.");
        /// <summary>
        /// Description and Notes are hand-keyed, since IsDerived stays false. Both are persisted in
        /// named parameters and are type-scoped because InstanceScope keeps its false default.
        /// </summary>
        static readonly FieldDefinition Description = new FieldDefinition { Key = "description", LabelHe = "תיאור", LabelEn = "Description", Kind = FieldValueKind.Text, CalvaraParamName = "Calvara_Sched_Description" };
        static readonly FieldDefinition Dims = Derived("dims", "מידות", "Dims");
        /// <summary>
        /// The key "count" is the column identity, while "Qty" is only the English label.
        /// </summary>
        static readonly FieldDefinition Count = Derived("count", "כמות", "Qty");
        /// <summary>
        /// The only hand-keyed field with an empty CalvaraParamName, so its value is not stored in a
        /// named parameter.
        /// </summary>
        static readonly FieldDefinition Location = new FieldDefinition { Key = "location", LabelHe = "מיקום", LabelEn = "Location", Kind = FieldValueKind.Text, IsDerived = false, CalvaraParamName = "" };
        /// <summary>
        /// Floor and Facade are derived like Number, Dims and Count, so every set has five derived
        /// columns.
        /// </summary>
        static readonly FieldDefinition Floor = Derived("floor", "קומה", "Floor");
        static readonly FieldDefinition Facade = Derived("facade", "חזית", "Facade");
        static readonly FieldDefinition Notes = new FieldDefinition { Key = "notes", LabelHe = "הערות", LabelEn = "Notes", Kind = FieldValueKind.Multiline, CalvaraParamName = "Calvara_Sched_Notes" };

        /// <summary>
        /// Sets IsDerived true and leaves CalvaraParamName empty, Unit null and EnumValues an empty
        /// list.
        /// </summary>
        static FieldDefinition Derived(string key, string he, string en) =>
            new FieldDefinition { Key = key, LabelHe = he, LabelEn = en, Kind = FieldValueKind.Text, IsDerived = true };

        /// <summary>
        /// Makes a hand-keyed, type-scoped Text column backed by the given parameter. Each call
        /// returns a new object, so "frame" in the three sets is three separate instances with the
        /// same parameter name.
        /// </summary>
        static FieldDefinition Spec(string key, string he, string en, string calvaraParam) =>
            new FieldDefinition { Key = key, LabelHe = he, LabelEn = en, Kind = FieldValueKind.Text, CalvaraParamName = calvaraParam };

        /// <summary>
        /// Public, and returns a new instance per call; Aluminum and Metalwork include it, but
        /// Carpentry does not.
        /// </summary>
        public static FieldDefinition AcousticRating() =>
            new FieldDefinition { Key = "acousticRating", LabelHe = "דירוג אקוסטי", LabelEn = "Acoustic rating", Kind = FieldValueKind.Text, Unit = "dB", CalvaraParamName = "Calvara_Acoustic_Rating" };

        /// <summary>
        /// Has 14 columns: the 7 shared ones, 4 specs, the numeric U-value, the acoustic rating and
        /// Notes. Its denominator of 50 equals the FieldSetDefinition default, and
        /// SheetExcludedKeys stays empty here as in the other sets.
        /// </summary>
        public static FieldSetDefinition Aluminum() => new FieldSetDefinition
        {
            Discipline = Discipline.Aluminum,
            NumberPrefix = "א",
            DefaultScaleDenominator = 50,
            Fields = new List<FieldDefinition>
            {
                Number, Description, Dims, Count, Location,
                Floor, Facade,
                Spec("frame", "משקוף", "Frame", "Calvara_Frame_Spec"),
                Spec("glazing", "זיגוג", "Glazing", "Calvara_Glazing_Spec"),
                Spec("hardware", "פירזול", "Hardware", "Calvara_Hardware_Spec"),
                Spec("finish", "גמר", "Finish", "Calvara_Finish_Spec"),
                new FieldDefinition { Key = "thermalUValue", LabelHe = "מקדם מעבר חום (U)", LabelEn = "U-value", Kind = FieldValueKind.Number, Unit = "W/m²K", CalvaraParamName = "Calvara_Thermal_U_Value" },
                AcousticRating(),
                Notes
            }
        };

        /// <summary>
        /// Has 15 columns: the 7 shared ones, 5 specs, fire rating, acoustic rating and Notes. Fire
        /// rating is the only Enum column in the built-in sets, and "-" is its first allowed value.
        /// </summary>
        public static FieldSetDefinition Metalwork() => new FieldSetDefinition
        {
            Discipline = Discipline.Metalwork,
            NumberPrefix = "מ",
            DefaultScaleDenominator = 25,
            Fields = new List<FieldDefinition>
            {
                Number, Description, Dims, Count, Location,
                Floor, Facade,
                Spec("leaf", "כנף", "Leaf", "Calvara_Leaf_Spec"),
                Spec("frame", "משקוף", "Frame", "Calvara_Frame_Spec"),
                Spec("hinges", "צירים", "Hinges", "Calvara_Hinges_Spec"),
                Spec("hardware", "פירזול", "Hardware", "Calvara_Hardware_Spec"),
                Spec("finish", "גמר", "Finish", "Calvara_Finish_Spec"),
                new FieldDefinition { Key = "fireRating", LabelHe = "דירוג אש", LabelEn = "Fire rating", Kind = FieldValueKind.Enum, CalvaraParamName = "Calvara_Fire_Rating", EnumValues = new List<string> { "-", "30 דק'", "60 דק'", "90 דק'", "120 דק'" } },
                AcousticRating(),
                Notes
            }
        };

        /// <summary>
        /// Has the same 12 leading columns as Metalwork, then only Notes, for 13 in all.
        /// </summary>
        public static FieldSetDefinition Carpentry() => new FieldSetDefinition
        {
            Discipline = Discipline.Carpentry,
            NumberPrefix = "נ",
            DefaultScaleDenominator = 25,
            Fields = new List<FieldDefinition>
            {
                Number, Description, Dims, Count, Location,
                Floor, Facade,
                Spec("leaf", "כנף", "Leaf", "Calvara_Leaf_Spec"),
                Spec("frame", "משקוף", "Frame", "Calvara_Frame_Spec"),
                Spec("hinges", "צירים", "Hinges", "Calvara_Hinges_Spec"),
                Spec("hardware", "פירזול", "Hardware", "Calvara_Hardware_Spec"),
                Spec("finish", "גמר", "Finish", "Calvara_Finish_Spec"),
                Notes
            }
        };

        /// <summary>All built-in sets, keyed by discipline name.</summary>
        public static Dictionary<string, FieldSetDefinition> All() => new Dictionary<string, FieldSetDefinition>
        {
            [Discipline.Aluminum.ToString()] = Aluminum(),
            [Discipline.Metalwork.ToString()] = Metalwork(),
            [Discipline.Carpentry.ToString()] = Carpentry()
        };
    }
}
