/*
 * Holds the client's process-wide shared state as static members of one class: per-bot
 * dictionaries keyed by steam id, polling intervals, on/off flags, open-window references, proxy
 * and VPN values, and the Steam and service URLs with their option-key strings. Most members are
 * plain fields that other code reads and assigns directly. The service URLs are built by
 * concatenating onto evsanoAPIDomain when the type is initialised. The only behaviour is a
 * lookup of a bot's HttpClass and a background upload of an encrypted run log.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using System.Collections.Specialized;
using System.Threading;
namespace Common
{
    public class Global
    {
        /// <summary>
        /// Per-bot HTTP clients keyed by steam id, read through getHttpClassBySteamId.
        /// </summary>
        public static Dictionary<string, HttpClass> httpDictionary = new Dictionary<string, HttpClass>();
        /// <summary>
        /// 每个Bot信息字段集合。key=steamid，值=dynamic,ubjs
        /// </summary>
        public static Dictionary<string, dynamic> botInfoDictionary = new Dictionary<string, dynamic>();
        /// <summary>
        /// 每个Bot的session参数。key=steamid,值=sessionid
        /// </summary>
        public static Dictionary<string, dynamic> botSessionDictionary = new Dictionary<string, dynamic>();
        /// <summary>
        /// 根据steamId 获取对应的HttpClass对象,没有获取到则返回null
        /// </summary>
        public static HttpClass getHttpClassBySteamId(string steamId)
        {
            // Checks ContainsKey before indexing, so an unknown id gives null instead of
            // KeyNotFoundException. A null steamId makes ContainsKey throw ArgumentNullException,
            // which the catch also turns into null, so callers cannot tell it apart from an
            // unknown id.
            try
            {
                if (httpDictionary.ContainsKey(steamId)) { return httpDictionary[steamId]; }
                return null;
            }
            catch { return null; }
        }
        /// <summary>
        /// False until set elsewhere; nothing in this class reads it.
        /// </summary>
        public static bool is_evsano_login = false;
        public static bool voluntarily_receive=false;//主动接受报价
        /// <summary>
        /// Interval values are stored without a unit; callers decide how to apply them.
        /// </summary>
        public static int evsano_order_interval = 20;//igxe订单轮询间隔
        public static int steam_receive_interval = 30;//steam  receive 轮询间隔
        public static int evsano_user_check_interval = 60;//evsano 账号检测 轮询间隔
        /// <summary>
        /// Sends one log string to the log endpoint on a background task. The text is AES-encrypted
        /// under a fresh random key, and that key is RSA-encrypted with the embedded public key and
        /// sent as authCode next to the encrypted param. Only a holder of the matching private key
        /// can recover the AES key and read the log.
        /// </summary>
        public static void postRunLog(string log)
        {
            // The task is neither stored nor awaited, so the call returns at once. Callers cannot
            // see when the upload finishes or whether it worked, and logs sent close together may
            // arrive in any order.
            System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    // A new key on every call, so no two log uploads share an AES key.
                    string key = AESData.GetRandomAESKey();
                    string param = AESData.AesEncrypt(log, key);
                    NameValueCollection form = new NameValueCollection();
                    form.Add("param", param);
                    Dictionary<string, string> headers = new Dictionary<string, string>();
                    headers.Add("authCode", RSAData.RSAEncrypt_DotNetKey("<RSAKeyValue><Modulus>pE8VQRxFDjnZpF54qqAc6/2PRO6EKOfB8Hs7UhYFg2zEggSnro0l0G3zijw7XX8BQ1g3aA+J8ftLksXjAZh6vr2cXpCt+7gPh1OtMHA4KzD67u0LvZMt30kw5CD5wkR/xcEfkm/f5R8+zNYuvruynd6A9pYgxgLfG8fWY7tYZGq46gbt6c//X431M1EHz+364p43PhDJsUpleb5PdXETJULrjAM/rjiqY2I2uLyUS5uFb9owcMTarzmMQeZTk/cB6QOGkwuLv1M4t0NwsJGU0UcJFKtt9wQzmiEFSiIQzX5WgeorSwgo+VGkqvJRtmlc0o3mDObFORpOKR3HStGyVw==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>", key));
                    // The reply is only inspected on HTTP 200, and its JSON must carry a code
                    // field.
                    WebResult result = new HttpClass(null).Request_NV("http://bind.evsano.example/log/back", "POST", form, headers);
                    if (result.status == 200)
                    {
                        dynamic reply = JsonConvert.DeserializeObject(result.content);
                        // reply is dynamic, so a reply without code makes reply.code null and .Value
                        // throws at run time; the catch below absorbs that. A code of 1 leads to
                        // an empty block, so the reply changes nothing either way.
                        if (reply.code.Value == 1)
                        {

                        }
                    }
                }
                catch (Exception e) { }
            });

        }


        public static string STEAM_SERVER_IP = "23.198.114.132";

        /// <summary>
        /// Like the other Steam URLs here, this is a fixed literal used as written.
        /// </summary>
        public static string STEAM_QUERY_TIME_URL = "https://api.steampowered.com/ITwoFactorService/QueryTime/v1/";
        public static string STEAM_DO_LOGIN = "https://steamcommunity.com/login/dologin/";
        /// <summary>
        /// 获取321交易密钥地址
        /// </summary>
        public static string STEAM_HOME = "https://steamcommunity.com/";

        /// <summary>
        /// 获取steam账户详细信息url
        /// </summary>
        public static string STEAM_ACCOUNT_DETAIL_URL = "https://steamcommunity.com/actions/GetNotificationCounts";

        /// <summary>
        /// 获取交易报价列表地址
        /// </summary>
        public static string STEAM_TRADE_OFFTERS_API_URL = "https://api.steampowered.com/IEconService/GetTradeOffers/v1/?key={0}&language=en_us&get_sent_offers=0&get_received_offers=1&active_only=1&historical_only=0";

        /// <summary>
        /// 获取交易报价详细地址
        /// </summary>
        public static string STEAM_TRADE_OFFTER_API_URL = "https://api.steampowered.com/IEconService/GetTradeOffer/v1/?key={0}&tradeofferid={1}&language=en_us";


        /// <summary>
        /// 接受报价地址
        /// </summary>
        public static string STEAM_TRADE_OFFTER_RECEIVE_API_URL = "https://steamcommunity.com/tradeoffer/{0}/accept";

        /// <summary>
        /// Filled with string.Format in this order: {0} the API key, {1} the target steam id, {2}
        /// that account's trade offer access token. Like the other Steam API URLs here, it uses https.
        /// </summary>
        public static string STEAM_CHECK_TRADE_URL = "https://api.steampowered.com/IEconService/GetTradeHoldDurations/v1/?key={0}&steamid_target={1}&trade_offer_access_token={2}";


        /// <summary>
        /// 接受报价Header api
        /// </summary>
        public static string STEAM_TRADE_OFFTER_RECEIVE_API_HEADER_URL = "https://steamcommunity.com/tradeoffer/{0}/";

        /// <summary>
        /// 接收报价url
        /// </summary>
        public static string STEAM_TRADE_OFFTER_RECEIE_ACCEPT_API_URL = "https://steamcommunity.com/tradeoffer/{0}/accept";

        /// <summary>
        ///  接受报价mobile confirm api
        /// </summary>
        public static string STEAM_TRADE_OFFTER_MOBILE_CONFIRM_API_URL = "https://steamcommunity.com/mobileconf/conf?p={0}&a={1}&k={2}&t={3}&m=ios&tag=conf&";

        /// <summary>
        /// 批量操作
        /// </summary>
        public static string STEAM_TRADE_OFFTER_MOBILE_CONFIRM_SEND_BATCH = "https://steamcommunity.com/mobileconf/multiajaxop";

        /// <summary>
        /// 发起交易地址
        /// </summary>
        public static string STEAM_SEND_TRADE_OFFER_URL = "https://steamcommunity.com/tradeoffer/new/send";

        /// <summary>
        /// igxe接口地址
        /// </summary>
        public static string evsanoAPIDomain = "https://www.evsano.example";
        /// <summary>
        /// Host name only, with no scheme, unlike evsanoAPIDomain.
        /// </summary>
        public static string EVSANO_INDEX_URL = "www.evsano.example";
        /// <summary>
        /// 是否开启调试模式
        /// </summary>
        public static bool IS_DEBUG = false;
        // 请求igxe 代理 
        public static string PAC_URL = "https://www.evsano.example/rest/bot/client/get_proxy";

        /// <summary>
        /// Static field initialisers run in textual order, so evsanoAPIDomain must stay declared
        /// above these fields. Each URL is concatenated once when the type is initialised, so
        /// assigning evsanoAPIDomain later does not change any URL built from it.
        /// </summary>
        public static string EVSANO_ORDER_SEND_API_URL = evsanoAPIDomain + "/rest/bot/client/send_offer";

        public static string EVSANO_ORDER_LIST_API_URL = evsanoAPIDomain + "/rest/bot/client/query_seller_order";

        /// <summary>
        /// The URLs from here down follow the same rule: they are fixed once the type is
        /// initialised.
        /// </summary>
        public static string EVSANO_SEND_ORDER_LIST_API_URL = evsanoAPIDomain + "/rest/bot/client/query_delivery_order_list"; //发货订单接口

        public static string GET_UPGRADE_IP_URL = evsanoAPIDomain + "/rest/bot/client/get_upgrade_ip";//获取客户端升级最新IP(IP段)

        public static string GET_UPGRADE_URL = evsanoAPIDomain + "/rest/bot/client/get_app_upgrade";// 检测客户端升级

        public static string DISABEL_BIND_URL = evsanoAPIDomain + "/rest/bot/client/disable_bind";//告诉服务器解绑结果

        public  static string SEND_TRADEOFFER_RESULT_API_URL = evsanoAPIDomain + "/rest/bot/client/delivery_order";//发送报价结果

        public static string GET_APP_PARAM = evsanoAPIDomain + "/rest/bot/client/get_app_param";

        public  static string GET_SOCKS_PROXY = evsanoAPIDomain + "/rest/bot/client/get_proxy_ip_v2";
        public static string EVSANO_ACCEPT_QUOTATION = evsanoAPIDomain + "/rest/bot/client/accept_quotation"; //接受报价

        public static string EVSANO_DELIVERY_ORDER_APPLY = evsanoAPIDomain + "/rest/bot/client/delivery_order_apply"; //确认报价

        /// <summary>
        /// 是否自动发货
        /// </summary>
        public static bool AUTOMATIC_DELIVERY = false;

        #region IGXE代理配置
        /// <summary>
        /// Starts enabled, while AUTO_BROWSE_PROXY below starts disabled.
        /// </summary>
        public static bool AUTO_EVSANO_PROXY = true;
        #endregion

        #region 浏览器代理配置
        public static bool AUTO_BROWSE_PROXY = false;
        /// <summary>
        /// Null until some code assigns a thread to it.
        /// </summary>
        public static Thread parameterThread = null;
        /// <summary>
        /// 上报使用期限线程
        /// </summary>
        public static object orderScheduler = null;
        #endregion
        #region 全局静态变量
        ///<summary>
        /// 配置文件夹名
        /// </summary>
        public static string CONFIG_DIC = "Evsano_config";
        /// <summary>
        /// ini格式后缀名
        /// </summary>
        public static string CONFIG_SUB = ".ini";
        /// <summary>
        /// ck格式后缀名
        /// </summary>
        public static string CONFIG_COOKIES = ".ck";
        /// <summary>
        /// sn格式后缀名
        /// </summary>
        public static string CONFIG_SESSION = ".sn";
        /// <summary>
        /// rk格式后缀名
        /// </summary>
        public static string CONFIG_RSA = ".rk";
        /// <summary>
        /// 是否自动发货的配置名
        /// </summary>
        public static string IS_AUTO_DELIVER_KEY = "autorto";
        /// <summary>
        /// 是否开启IGXE代理发货配置key
        /// </summary>
        public static string IS_AUTO_PROXY_KEY = "autoproxy";
        /// <summary>
        /// 是否打开浏览器配置key
        /// </summary>
        public static string IS_PROXY_BROWSE_KEY = "proxyBrowse";
        /// <summary>
        /// 是否提示新订单配置key
        /// </summary>
        public static string IS_NEW_REMIND_KEY = "newremind";
        /// <summary>
        /// 关闭是否退出配置key
        /// </summary>
        public static string IS_CLOSE_EXIT_KEY = "closeexit";
        /// <summary>
        /// 是否记住密码key
        /// </summary>
        public static string IS_REMEMBER_PWD = "rememberP";
        /// <summary>
        /// 是否自动登录key
        /// </summary>
        public static string IS_AUTO_LOGIN = "autoLogin";
        /// <summary>
        /// 是否阅读协议key
        /// </summary>
        public static string IS_READ_PRO = "autoReadPro";
        /// <summary>
        /// igxe客户端版本更新参数配置
        /// </summary>
        public static string UNIQUE_IDENTIFICATION = "evsano_cn_client_unique";
        /// <summary>
        /// 系统配置父节点
        /// </summary>
        public static string SYS_CONFIG = "syscfg";
        /// <summary>
        /// 当前系统用户临时文件根目录
        /// </summary>
        public static string CURR_SYSTEM_USER_TMP_PATH = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        /// <summary>
        /// 版本配置父节点
        /// </summary>
        public static string VERSION_INFO_SECTION = "versioninfo";
        /// <summary>
        /// 下载配置父节点
        /// </summary>
        public static string VERSIONS = "versions";
        /// <summary>
        /// 版本名字
        /// </summary>
        public static string VERSION_NAME = "version_name";
        /// <summary>
        /// 系统配置父节点
        /// </summary>
        public static string RUN_INI_FILE = "run.ini";
        /// <summary>
        /// 下载配置父节点
        /// </summary>
        public static string DOWNLOAD_SECTION = "download";
        /// <summary>
        /// 下载链接的key
        /// </summary>
        public static string DOWNLOAD_LINK_KEY = "link";
        /// <summary>
        /// 启动exe文件的name
        /// </summary>
        public static string START_UP_NAME = "start";
        /// <summary>
        /// 下载新版的version key
        /// </summary>  
        public static string DOWNLOAD_VERSION_KEY = "currversion";
        /// <summary>
        /// 下载新版的version name key
        /// </summary>
        public static string DOWNLOAD_VERSION_NAME_KEY = "currversionname";
        /// <summary>
        /// 发货失败提示窗口
        /// </summary>
        public static dynamic failOrderWindow = null;
        /// <summary>
        /// 查看饰品图片窗口
        /// </summary>
        public static dynamic itemPicWindow = null;
        #region 消息提示窗口
        /// <summary>
        /// Window references are typed dynamic, so calls on them are bound only at run time, and a
        /// wrong member name fails only when that call is reached. Null means no window has been
        /// assigned.
        /// </summary>
        public static dynamic msgWindow = null;
        #endregion
        #region 关闭窗口
        public static dynamic closeWindow = null;
        #endregion

        /// <summary>
        /// 记录是否打开了强制登录窗口
        /// </summary>
        public static bool isResetLoginOpen = false;
        /// <summary>
        /// 记录当前版本信息
        /// </summary>
        public static dynamic currUpdateInfo = null;
        /// <summary>
        /// 是否需要检测版本更新
        /// </summary>
        public static bool isCheckUpdate = false;
        /// <summary>
        /// vpn ip
        /// </summary>
        public static string ras_key = "";
        /// <summary>
        /// The SOCKS proxy values start empty, with port 0, until code fills them in.
        /// </summary>
        public static string sock_proxy_ip = "";
        public static int sock_proxy_port = 0;
        public static string sock_proxy_name = "";
        public static string sock_proxy_pwd = "";
        /// <summary>
        /// Empty by default; any value set here is compared by its exact string.
        /// </summary>
        public static string PROXY_TYPE = "";

        /// <summary>
        /// timestamp记录 时间记录 1521899200000
        /// </summary>
        public static long currTick = 0;

        /// <summary>
        /// 是否有新订单
        /// </summary>
        public static bool hasNewOrder = false;
        /// <summary>
        /// 是否开启弹出式新订单提醒
        /// </summary>
        public static bool is_new_Remind = true;
        /// <summary>
        /// 关闭直接退出
        /// </summary>
        public static bool is_close_exit = false;
        /// <summary>
        /// 是否启动图标化了
        /// </summary>
        public static bool is_Tray = false;
        #region 使用内部浏览器
        public static bool is_proxy_browse = false;
        #endregion
        #region steam 请求是否等待 40秒
        /// <summary>
        /// Starts true, so Steam requests are allowed until code clears it.
        /// </summary>
        public static bool can_req_steam = true;
        #endregion

        #region 请求浏览器
        public static Dictionary<string, dynamic> brows = new Dictionary<string, dynamic>();
        #endregion

        #region steam手机登录失效的steam账号
        /// <summary>
        /// Each steam account string maps to a list of strings; an account appears only after code
        /// adds it.
        /// </summary>
        public static Dictionary<string, List<string>> waitConfirms = new Dictionary<string, List<string>>();
        #endregion
        #region 非vac 冷却账户
        /// <summary>
        /// Empty at start; Contains checks on it compare the exact account string.
        /// </summary>
        public static List<string> NONVACAccounts = new List<string>();
        #endregion

        public static string VPN_IP = "";
        /// <summary>
        /// VPN_NAME has a fixed default, while the address and credentials start empty.
        /// </summary>
        public static string VPN_NAME = "vnetwork3";
        public static string VPN_USERNAME = "";
        public static string VPN_PASSWORD = "";
        #endregion
    }
}
