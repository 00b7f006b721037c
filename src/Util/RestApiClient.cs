using System;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using RestSharp;

namespace EldeTra.Util
{
    /// <summary>
    /// Form POSTs to the service's API under Global.WEBSITE, answered in JSON. A failed call is
    /// logged and gives null (or false).
    /// </summary>
    public class RestApiClient
    {
        /// <summary>
        /// Every call sends guid, and access_token too while logged in, an empty string when
        /// userInfo has none.
        /// </summary>
        private async Task<JObject> Post(string name, params (string key, object value)[] parameters)
        {
            try
            {
                var client = new RestClient(Global.WEBSITE);
                var request = new RestRequest("/service/myip/api/" + name + ".php", Method.POST);
                request.AddParameter("guid", Global.appGuid);
                if (Global.mainViewModel != null && Global.mainViewModel.IsLoggedIn)
                {
                    request.AddParameter("access_token", Global.mainViewModel.userInfo["access_token"]?.ToString() ?? "");
                }
                foreach (var (key, value) in parameters)
                {
                    request.AddParameter(key, value);
                }

                var response = await client.ExecuteAsync(request);
                // A non-2xx status or a transport failure is logged and gives null; the status is
                // 0 when no response came.
                if (!response.IsSuccessful)
                {
                    Global.log.Information("API {0} : {1} {2}", name, (int)response.StatusCode, response.ErrorMessage);
                    return null;
                }
                // A body that is not a JSON object throws here and is caught below, giving null.
                return JObject.Parse(response.Content);
            }
            catch (Exception e)
            {
                Global.log.Information(e.ToString());
                return null;
            }
        }

        private static bool IsOk(JObject answer)
        {
            // Only a result of exactly "ok" counts; a null answer gives false.
            return answer?["result"]?.ToString() == "ok";
        }

        public Task<JObject> getLastVersion()
        {
            return Post("version");
        }

        public async Task<bool> sendErrorLog(string code, string msg)
        {
            return IsOk(await Post("error_log", ("code", code), ("msg", msg)));
        }

        public Task<JObject> login(string userid, string password)
        {
            return Post("login", ("userid", userid), ("password", password));
        }

        public Task<JObject> requestUseIP(string ip)
        {
            return Post("use_ip", ("ip", ip));
        }

        public async Task<bool> saveMemo(int ipIndex, string memo)
        {
            return IsOk(await Post("memo", ("ip_index", ipIndex), ("memo", memo)));
        }

        public async Task<bool> saveMemo(string connId, string memo)
        {
            return IsOk(await Post("memo", ("conn_id", connId), ("memo", memo)));
        }
    }
}
