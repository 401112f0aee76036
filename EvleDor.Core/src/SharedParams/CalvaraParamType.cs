namespace EvleDor.Core.SharedParams
{
    /// <summary>
    /// The data type of a shared parameter.
    /// </summary>
    public enum CalvaraParamType
    {
        Text,
        Number
    }
}
