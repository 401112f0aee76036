/*
 * Defines a second fixed catalogue of parameter specs. Its factory forces every entry to Text type
 * and instance scope. Each spec pairs a name with a GUID parsed once at type initialization.
 * SheetAll returns a new list on each call holding all seventeen fields in declaration order.
 */
using System;
using System.Collections.Generic;

namespace EvleDor.Core.SharedParams
{
    public static class CalvaraSheetParamCatalog
    {
        /// <summary>
        /// Unlike the other catalogue's factory, this one takes no type or scope, so every spec it
        /// builds is Text and instance-scoped.
        /// </summary>
        private static CalvaraParamSpec P(string name, string guid)
        {
            return new CalvaraParamSpec { Name = name, Guid = new Guid(guid), Type = CalvaraParamType.Text, InstanceScope = true };
        }

        /// <summary>
        /// Several names echo fields in CalvaraParamCatalog, but these are separate objects with
        /// their own stored names and GUIDs.
        /// </summary>
        public static readonly CalvaraParamSpec Description = P("CalvaraSheet_Description", "56950a3f-95df-4bcb-b993-12022c757457");
        public static readonly CalvaraParamSpec Location = P("CalvaraSheet_Location", "d474e28d-3a12-49da-a458-58c683fc0726");
        public static readonly CalvaraParamSpec Floor = P("CalvaraSheet_Floor", "6dbff788-a5bb-498b-98a6-9f0fa4658968");
        public static readonly CalvaraParamSpec Facade = P("CalvaraSheet_Facade", "17088b95-2836-4955-a92b-3e429e3dde24");
        /// <summary>
        /// Dims and Count come as A and C pairs plus a single DimsMore; no other letters are
        /// defined.
        /// </summary>
        public static readonly CalvaraParamSpec DimsA = P("CalvaraSheet_Dims_A", "dbab10c3-08e5-4fec-8562-d18119cc7633");
        public static readonly CalvaraParamSpec CountA = P("CalvaraSheet_Count_A", "511e3f9e-e1e0-46b1-a26e-b058edfcb084");
        public static readonly CalvaraParamSpec DimsC = P("CalvaraSheet_Dims_C", "7cef582a-81c4-4b0d-af76-e4170badefd1");
        public static readonly CalvaraParamSpec CountC = P("CalvaraSheet_Count_C", "f885361b-3882-4b70-807c-20b7259bc604");
        public static readonly CalvaraParamSpec DimsMore = P("CalvaraSheet_Dims_More", "851c77e1-b449-452a-ab7a-efa7569402ee");
        public static readonly CalvaraParamSpec Leaf = P("CalvaraSheet_Leaf", "7af532bf-fddb-414b-b669-e62efbb7057b");
        public static readonly CalvaraParamSpec Glazing = P("CalvaraSheet_Glazing", "30a636bf-b7a2-4ab7-94c1-668dda543a8b");
        public static readonly CalvaraParamSpec Hardware = P("CalvaraSheet_Hardware", "16a2ecde-758c-477f-9e4c-695a13cb23a1");
        public static readonly CalvaraParamSpec Frame = P("CalvaraSheet_Frame", "7cf7ee27-2e19-49c3-87ca-5e3c6da2798c");
        public static readonly CalvaraParamSpec Finish = P("CalvaraSheet_Finish", "1dbcea7a-5f78-4823-860c-8479d05d68a7");
        public static readonly CalvaraParamSpec Notes = P("CalvaraSheet_Notes", "496cdc2b-d641-48f4-b58a-d9b5d734a856");
        public static readonly CalvaraParamSpec Scale = P("CalvaraSheet_Scale", "122392c9-f3c3-419b-82ef-747c49eef46f");
        public static readonly CalvaraParamSpec DisciplineLetter = P("CalvaraSheet_DisciplineLetter", "387ef062-2a79-46b9-b356-bafc22c81f35");

        /// <summary>
        /// A spec declared above but not listed here is not returned, so new fields need adding in
        /// both places.
        /// </summary>
        public static IReadOnlyList<CalvaraParamSpec> SheetAll()
        {
            return new List<CalvaraParamSpec>
            {
                Description, Location, Floor, Facade,
                DimsA, CountA, DimsC, CountC, DimsMore, Leaf, Glazing, Hardware, Frame, Finish,
                Notes, Scale, DisciplineLetter
            };
        }
    }
}
