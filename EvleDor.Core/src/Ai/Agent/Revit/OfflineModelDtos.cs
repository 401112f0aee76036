using System.Collections.Generic;

namespace EvleDor.Core.Ai.Agent.Revit
{
    /// <summary>
    /// Помещение из снапшота. Числа в метрах; рядом - текст, как его показал Revit.
    /// </summary>
    public sealed class OfflineRoom
    {
        public string Number { get; set; } = "";
        public string Name { get; set; } = "";
        public string Level { get; set; } = "";
        /// <summary>
        /// Null when the snapshot has no value; the text fields keep Revit's own formatting.
        /// </summary>
        public double? Area { get; set; }
        public double? Perimeter { get; set; }
        public double? Volume { get; set; }
        public string AreaText { get; set; } = "";
        public string PerimeterText { get; set; } = "";
        public string VolumeText { get; set; } = "";
    }

    /// <summary>
    /// Зона (Area) из снапшота.
    /// </summary>
    public sealed class OfflineArea
    {
        public string Scheme { get; set; } = "";
        public string Number { get; set; } = "";
        public string Name { get; set; } = "";
        public double? Area { get; set; }
        public string AreaText { get; set; } = "";
    }

    /// <summary>
    /// Уровень из снапшота.
    /// </summary>
    public sealed class OfflineLevel
    {
        public string Name { get; set; } = "";
        /// <summary>In metres; null when unknown.</summary>
        public double? Elevation { get; set; }
    }

    /// <summary>
    /// Лист из снапшота.
    /// </summary>
    public sealed class OfflineSheet
    {
        public string Number { get; set; } = "";
        public string Name { get; set; } = "";
    }

    /// <summary>
    /// Спецификация из снапшота: имя и число строк.
    /// </summary>
    public sealed class OfflineScheduleInfo
    {
        public string Name { get; set; } = "";
        public int RowCount { get; set; }
    }

    /// <summary>
    /// Таблица спецификации из снапшота.
    /// </summary>
    public sealed class OfflineScheduleTable
    {
        public string Name { get; set; } = "";
        public List<string> Columns { get; set; } = new List<string>();
        public List<List<string>> Rows { get; set; } = new List<List<string>>();
        /// <summary>
        /// True when the snapshot holds fewer rows than the schedule has.
        /// </summary>
        public bool Truncated { get; set; }
    }
}
