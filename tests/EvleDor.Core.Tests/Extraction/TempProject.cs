using System;
using System.IO;

namespace EvleDor.Core.Tests.Extraction
{
    /// <summary>A fresh project folder in temp for each test, removed afterwards.</summary>
    public abstract class TempProject : IDisposable
    {
        protected readonly string Project = Path.Combine(Path.GetTempPath(), "evledor-proj-" + Guid.NewGuid().ToString("N"));

        protected TempProject()
        {
            Directory.CreateDirectory(Project);
        }

        public void Dispose()
        {
            Directory.Delete(Project, true);
        }
    }
}
