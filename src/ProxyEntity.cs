namespace Common
{
    /// <summary>
    /// A proxy for HttpClass.RequestResult_sock. A proxy_type of SOCKS (any case) means SOCKS5;
    /// anything else an HTTP proxy.
    /// </summary>
    public class ProxyEntity
    {
        public string proxy_ip { get; set; }
        public int proxy_port { get; set; }
        public string proxy_name { get; set; }
        public string proxy_pwd { get; set; }
        public string proxy_type { get; set; }
    }
}
