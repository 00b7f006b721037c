using System.IO;
using EldeTra.Util.Ini;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EldeTra.Tests
{
    /// <summary>
    /// Tests run one at a time because they replace the static Global.CONFIG.
    /// </summary>
    public class GlobalTests
    {
        [Fact]
        public void HumanReadableTraffic_PicksTheUnitUpToGB()
        {
            Assert.Equal("0 B", Global.HumanReadableTraffic(0));
            // N1 makes the expected text follow the current culture's separator; 1536 bytes is 1.5
            // KB.
            Assert.Equal((1.5).ToString("N1") + " KB", Global.HumanReadableTraffic(1536));
            // 2 TB stays in GB: 2 × 1024⁴ / 1024³ = 2048.
            Assert.Equal((2048.0).ToString("N1") + " GB", Global.HumanReadableTraffic(2L * 1024 * 1024 * 1024 * 1024));
        }

        [Fact]
        public void GetForeignStatus_ChangesAt50And150()
        {
            // Both limits belong to the lower band: 50 is GOOD, 150 is WARN.
            Assert.Equal("GOOD", Global.getForeignStatus(50));
            Assert.Equal("WARN", Global.getForeignStatus(51));
            Assert.Equal("WARN", Global.getForeignStatus(150));
            Assert.Equal("BAD", Global.getForeignStatus(151));
        }

        [Fact]
        public void SHA256Hash_GivesLowerCaseHex()
        {
            Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", Global.SHA256Hash("abc"));
        }

        [Fact]
        public void DefaultConfig_ReadsBackAndKeepsAChange()
        {
            using (new TestEnv())
            {
                Global.CONFIG = new IniFile();
                Global.ReadConfig();
                Assert.Equal("OpenVPN", Global.CONFIG["Option"]["VPN"].ToString());
                Assert.False(Global.CONFIG["Option"]["IdPwSave"].ToBool(true));
                Assert.Equal(1, Global.CONFIG["Option"]["VPNAutoChangeMin"].ToInt(0));
                Assert.Equal("C", Global.CONFIG["Option"]["IpChangeHotKey"].ToString());
                Assert.Equal("", Global.CONFIG["Entry"]["Password"].ToString());

                Global.CONFIG["Option"]["VPNAutoChangeMin"] = 5;
                Global.SaveConfig();
                // A fresh IniFile, so 5 can only come from the saved file.
                Global.CONFIG = new IniFile();
                Global.ReadConfig();
                Assert.Equal(5, Global.CONFIG["Option"]["VPNAutoChangeMin"].ToInt(0));
            }
        }

        [Fact]
        public void IniFile_SkipsCommentsAndBlankLines_AndGivesEmptyForAMissingKey()
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, "; comment\n\n[Option]\n  DNS1 = 1.1.1.1 \n;DNS2=8.8.8.8\nBootStart=yes\n");
            var ini = new IniFile();
            // Set before Load to show that Load drops what was there.
            ini["Old"]["Key"] = "gone";
            ini.Load(path, false);
            File.Delete(path);

            Assert.Equal("1.1.1.1", ini["Option"]["DNS1"].ToString());
            Assert.Equal("", ini["Option"]["DNS2"].ToString());
            Assert.Equal("", ini["Old"]["Key"].ToString());
            Assert.True(ini["Option"]["BootStart"].ToBool(true));
            // DNS1 is not an integer, so ToInt gives its default.
            Assert.Equal(7, ini["Option"]["DNS1"].ToInt(7));
        }
    }
}
