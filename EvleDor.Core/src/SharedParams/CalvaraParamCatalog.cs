/*
 * Defines a fixed catalogue of parameter specs, each pairing a name with a GUID, a value type and
 * an instance-scope flag. The specs are built once as static readonly fields when the class is
 * first used, so a malformed GUID string would throw during type initialization. All returns a new
 * list on each call holding all nineteen fields in declaration order. The spec objects in that
 * list are the shared field instances.
 */
using System;
using System.Collections.Generic;

namespace EvleDor.Core.SharedParams
{
    public static class CalvaraParamCatalog
    {
        /// <summary>
        /// InstanceScope defaults to false, and no call in this catalogue passes true, so every
        /// spec here is not instance-scoped.
        /// </summary>
        private static CalvaraParamSpec P(string name, string guid, CalvaraParamType type, bool instanceScope = false)
        {
            return new CalvaraParamSpec { Name = name, Guid = new Guid(guid), Type = type, InstanceScope = instanceScope };
        }

        public static readonly CalvaraParamSpec SchedId = P("Calvara_Sched_ID", "a7fc9abd-265c-4263-9417-19a0624d7ccc", CalvaraParamType.Text);
        public static readonly CalvaraParamSpec SchedDiscipline = P("Calvara_Sched_Discipline", "7e9668d1-993d-4fac-ae0d-802270bc1e33", CalvaraParamType.Text);
        public static readonly CalvaraParamSpec SourceRef = P("Calvara_Source_Ref", "0e4e16c4-41bf-4deb-bc8b-d4d9ad896c45", CalvaraParamType.Text);
        public static readonly CalvaraParamSpec Description = P("Calvara_Sched_Description", "61374fde-5017-4696-a72e-7f39e1d0f440", CalvaraParamType.Text);
        public static readonly CalvaraParamSpec Notes = P("Calvara_Sched_Notes", "7ffbdb37-f999-495b-9768-88525ce955e2", CalvaraParamType.Text);
        public static readonly CalvaraParamSpec FrameSpec = P("Calvara_Frame_Spec", "cc840cf7-3907-4155-966f-55fc93e856f6", CalvaraParamType.Text);
        public static readonly CalvaraParamSpec GlazingSpec = P("Calvara_Glazing_Spec", "c54d92d8-24ff-44c3-bbef-1bbf09353663", CalvaraParamType.Text);
        public static readonly CalvaraParamSpec HardwareSpec = P("Calvara_Hardware_Spec", "6c4b525f-bdb2-43ae-89d3-c0dc9ea6635f", CalvaraParamType.Text);
        public static readonly CalvaraParamSpec FinishSpec = P("Calvara_Finish_Spec", "a8c57e15-7eaa-4cd3-aa52-e95d8eba3b9f", CalvaraParamType.Text);
        /// <summary>
        /// ThermalUValue is the only Number spec; every other spec here is Text.
        /// </summary>
        public static readonly CalvaraParamSpec ThermalUValue = P("Calvara_Thermal_U_Value", "25fba155-8deb-4aeb-a43b-a36399ba6bf7", CalvaraParamType.Number);
        public static readonly CalvaraParamSpec LeafSpec = P("Calvara_Leaf_Spec", "a1af2ff7-a57c-4f90-bdec-35c8eaf78f91", CalvaraParamType.Text);
        public static readonly CalvaraParamSpec HingesSpec = P("Calvara_Hinges_Spec", "88d2c66f-1837-4f34-aab0-e1b04e833bcd", CalvaraParamType.Text);
        public static readonly CalvaraParamSpec FireRating = P("Calvara_Fire_Rating", "c2e9028c-5e75-4243-b426-bda069233cf6", CalvaraParamType.Text);
        public static readonly CalvaraParamSpec AcousticRating = P("Calvara_Acoustic_Rating", "a94ad1d9-5bc7-4348-aecd-b6722b075721", CalvaraParamType.Text);
        public static readonly CalvaraParamSpec Dims = P("Calvara_Dims", "0d796218-67e1-417f-8ef8-0db3604f0e99", CalvaraParamType.Text);
        public static readonly CalvaraParamSpec Count = P("Calvara_Count", "96352b36-0646-4b05-b109-0f000a1ab81a", CalvaraParamType.Text);
        public static readonly CalvaraParamSpec Floor = P("Calvara_Floor", "13885ef0-9bca-402e-9668-2dc239501989", CalvaraParamType.Text);
        public static readonly CalvaraParamSpec Facade = P("Calvara_Facade", "7e9f8a8e-85e0-4f4c-8843-d8655d5b51a8", CalvaraParamType.Text);
        public static readonly CalvaraParamSpec Location = P("Calvara_Location", "f554419d-8629-4a81-b13f-fe73d43badb6", CalvaraParamType.Text);

        /// <summary>
        /// A field left out of this list still exists but won't be returned, so a new spec has to
        /// be added both as a field and here.
        /// </summary>
        public static IReadOnlyList<CalvaraParamSpec> All()
        {
            return new List<CalvaraParamSpec>
            {
                SchedId, SchedDiscipline, SourceRef, Description, Notes,
                FrameSpec, GlazingSpec, HardwareSpec, FinishSpec, ThermalUValue,
                LeafSpec, HingesSpec, FireRating, AcousticRating,
                Dims, Count, Floor, Facade, Location
            };
        }
    }
}
