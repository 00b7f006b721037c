using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using SocketIOClient;

namespace EldeTra.Util
{
    /// <summary>
    /// The Socket.IO session with the service, opened after log in. It tells the server which
    /// connection is in use and fetches the user info again. Until it is connected every call
    /// returns at once.
    /// </summary>
    public class ManageSocketIO
    {
        private SocketIO client = null;

        private bool IsConnected => client != null && client.Connected;

        public async Task Connect()
        {
            try
            {
                if (client != null)
                {
                    await client.DisconnectAsync();
                    client.Dispose();
                }
                client = new SocketIO(Global.WEBSITE, new SocketIOOptions
                {
                    Query = new Dictionary<string, string>
                    {
                        { "userid", Global.mainViewModel.userInfo["userid"]?.ToString() ?? "" },
                        { "access_token", Global.mainViewModel.userInfo["access_token"]?.ToString() ?? "" },
                        { "guid", Global.appGuid }
                    }
                });
                await client.ConnectAsync();
            }
            catch (Exception e)
            {
                Global.log.Information(e.ToString());
            }
        }

        public async Task SetVPNInfo(string productType, string method, string connId, string tunnelIp, string serverIp)
        {
            if (!IsConnected)
            {
                return;
            }
            await client.EmitAsync("set_vpn_info", new
            {
                product_type = productType,
                method = method,
                conn_id = connId,
                tunnel_ip = tunnelIp,
                server_ip = serverIp
            });
        }

        public async Task DelVPNInfo()
        {
            if (!IsConnected)
            {
                return;
            }
            await client.EmitAsync("del_vpn_info");
        }

        /// <summary>
        /// Asks for the user info again; the answer goes to the main view model.
        /// </summary>
        public async Task userInfoUpdate()
        {
            if (!IsConnected)
            {
                return;
            }
            await client.EmitAsync("user_info", response =>
            {
                var info = JObject.Parse(response.GetValue(0).GetRawText());
                Global.mainViewModel.SetUserInfo(info);
            });
        }
    }
}
