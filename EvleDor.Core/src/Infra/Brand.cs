namespace EvleDor.Core.Infra
{
    /// <summary>The product name shown in window titles and texts.</summary>
    public static class Brand
    {
        public const string Name = "SOLRIVEL";
    }
}
