namespace Loki.Parsers
{
    /// <summary>
    /// Takes a token's literal apart into the named values stored as the token's meta-data.
    /// </summary>
    public interface IMetaDataParser
    {
        Dictionary<string, object> Parse(string literal);
    }
}
