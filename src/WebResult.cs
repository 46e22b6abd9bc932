/*
 * The outcome of one HttpClass request: the HTTP status (-1 when the request threw), the body as
 * text or bytes, the text of an exception, and the Set-Cookie text on the proxy path.
 */
namespace Common
{
    public class WebResult
    {
        public int status { get; set; }
        public string content { get; set; }
        public string exContent { get; set; }
        public string header { get; set; }
        public byte[] stream { get; set; }
    }
}
