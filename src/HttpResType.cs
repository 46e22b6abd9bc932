namespace Common
{
    /// <summary>
    /// How HttpClass hands back a response body: as text in WebResult.content or as bytes in
    /// WebResult.stream.
    /// </summary>
    public enum HttpResType
    {
        Content,
        Stream
    }
}
