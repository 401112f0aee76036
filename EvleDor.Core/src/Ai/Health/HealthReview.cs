/*
 * Plain data holders for a health check: a probe's pass or fail result with its failure class and
 * detail text, an action with a kind and label, and a finding that pairs a class and texts with
 * one action.
 */
namespace EvleDor.Core.Ai.Health
{
        public sealed class HealthProbe {
            public string Probe { get; set; } = "";
            public bool Ok { get; set; }
            public HealthFailureClass FailureClass { get; set; }
            public string DetailHe { get; set; } = "";
        }
        public sealed class HealthAction {
            public string Kind { get; set; } = "";
            public string LabelHe { get; set; } = "";
        }
        public sealed class HealthFinding {
            public HealthFailureClass Class { get; set; }
            public string TitleHe { get; set; } = "";
            public string DetailHe { get; set; } = "";
            public HealthAction Action { get; set; }
        }
}
