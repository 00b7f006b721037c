using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using EldeTra.Util;
using EldeTra.VPNTool;
using Xunit;

namespace EldeTra.Tests
{
    public class MainViewModelTests
    {
        private const string UserInfo = "{\"result\":\"ok\",\"userid\":\"user\",\"access_token\":\"at\",\"refresh_token\":\"rt\"," +
            "\"ip_list\":[{\"product_type\":\"static\",\"ip\":\"203.0.113.7\",\"conn_id\":\"user@930\",\"memo\":\"a\"}," +
            "{\"product_type\":\"static\",\"ip\":\"203.0.113.8\",\"conn_id\":\"user@931\",\"memo\":\"b\"}]," +
            "\"wg\":{\"client_real_ip\":\"198.51.100.1\",\"client_private_key\":\"k\",\"client_public_key\":\"p\",\"tunnel_ip\":\"10.7.0.2\",\"server_public_key\":\"s\"}}";

        [Fact]
        public async Task Login_FillsTheUserTheRowsAndTheConnection()
        {
            using (var env = new TestEnv())
            {
                env.Answers["login"] = UserInfo;
                // Checked addresses are stored as the uint read from the address's network-order
                // bytes. Only the second row's address is listed, so only that row comes back
                // selected.
                File.WriteAllText(Global.CHECKED_IP_FILE, "[" + BitConverter.ToUInt32(IPAddress.Parse("203.0.113.8").GetAddressBytes(), 0) + "]");
                var vm = Global.mainViewModel;
                // The method set before login decides the VPN class: IKEv2 gives RasVpn.
                vm.VpnMethod = "IKEv2";
                vm.IdPwSave = true;

                Assert.True(await vm.Login("user", "secret"));

                Assert.True(vm.IsLoggedIn);
                Assert.Equal("user", vm.userInfo["userid"].ToString());
                Assert.Equal("secret", env.RequestTo("login")["password"]);
                Assert.Equal(2, vm.IpLists.Count);
                Assert.False(vm.IpLists[0].Selected);
                Assert.True(vm.IpLists[1].Selected);
                Assert.IsType<RasVpn>(Global.vpn);
                // With IdPwSave the password is kept in the INI file encrypted, so it is compared
                // after decrypting.
                Assert.Equal("secret", AES256.DecryptString(Global.CONFIG["Entry"]["Password"].ToString()));
                Assert.Equal("rt", Global.CONFIG["Entry"]["RefreshToken"].ToString());

                // Changing the method after login replaces Global.vpn right away.
                vm.VpnMethod = "WireGuard";
                Assert.IsType<WG>(Global.vpn);
            }
        }

        [Fact]
        public async Task Login_WithoutSaveKeepsNoPassword()
        {
            using (var env = new TestEnv())
            {
                env.Answers["login"] = UserInfo;
                Global.mainViewModel.IdPwSave = false;
                Assert.True(await Global.mainViewModel.Login("user", "secret"));
                Assert.Equal("", Global.CONFIG["Entry"]["Password"].ToString());
                // A fresh view model's method makes login pick OpenVpn.
                Assert.IsType<OpenVpn>(Global.vpn);
            }
        }

        [Fact]
        public async Task Login_RefusedStaysLoggedOut()
        {
            using (var env = new TestEnv())
            {
                env.Answers["login"] = "{\"result\":\"fail\",\"msg\":\"비밀번호가 틀립니다.\"}";
                Assert.False(await Global.mainViewModel.Login("user", "wrong"));
                Assert.False(Global.mainViewModel.IsLoggedIn);
                Assert.Equal("비밀번호가 틀립니다.", Global.mainViewModel.LoginMessage);
                // A refused login creates no VPN object.
                Assert.Null(Global.vpn);
            }
        }
    }
}
