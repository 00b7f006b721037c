using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using EldeTra.Util;
using Xunit;

namespace EldeTra.Tests
{
    public class UtilTests
    {
        [Fact]
        public void AES256_DecryptsWhatItEncrypted()
        {
            string cipher = AES256.EncryptString("비밀 password");
            // The same text encrypts differently each time, so results are checked by decrypting.
            Assert.NotEqual(cipher, AES256.EncryptString("비밀 password"));
            Assert.Equal("비밀 password", AES256.DecryptString(cipher));
        }

        private static void WriteRing(string path, uint count, Func<uint, long> stamp)
        {
            var data = new byte[8 + 2048 * 512];
            BitConverter.GetBytes(0xbadbabeu).CopyTo(data, 0);
            BitConverter.GetBytes(count).CopyTo(data, 4);
            for (uint n = count > 2048 ? count - 2048 : 0; n < count; n++)
            {
                int offset = 8 + (int)(n % 2048) * 512;
                BitConverter.GetBytes(stamp(n)).CopyTo(data, offset);
                Encoding.UTF8.GetBytes("line " + n).CopyTo(data, offset + 8);
            }
            File.WriteAllBytes(path, data);
        }

        [Fact]
        public void Ringlogger_FollowsLinesAfterTheTimeAcrossTheWrap()
        {
            string path = Path.GetTempFileName();
            // 2050 lines: lines 2048 and 2049 sit in slots 0 and 1, over the oldest ones.
            WriteRing(path, 2050, n => 1000 + n);
            var logger = new Ringlogger(path, "GUI");
            uint cursor = Ringlogger.CursorAll;

            var lines = logger.FollowOverTimeFromCursor(ref cursor, new Ringlogger.UnixTimestamp(1000 + 2046));
            Assert.Equal(new[] { "line 2047", "line 2048", "line 2049" }, lines);
            Assert.Equal(2050u, cursor);

            // After the file grows to 2052 lines, only the two new since the cursor are read.
            WriteRing(path, 2052, n => 1000 + n);
            lines = logger.FollowOverTimeFromCursor(ref cursor, new Ringlogger.UnixTimestamp(0));
            Assert.Equal(new[] { "line 2050", "line 2051" }, lines);
            File.Delete(path);

            // Once the file is gone, following yields no lines.
            Assert.Empty(logger.FollowOverTimeFromCursor(ref cursor, new Ringlogger.UnixTimestamp(0)));
        }

        [Fact]
        public async Task RestApi_PostsToTheServerAndGivesNullWhenItFails()
        {
            using (var env = new TestEnv())
            {
                Global.appGuid = "guid-1";
                env.Answers["version"] = "{\"version\":\"9.9.9.9\",\"download_url\":\"http://127.0.0.1/setup.exe\"}";
                env.Answers["error_log"] = "{\"result\":\"ok\"}";

                var version = await Global.restApi.getLastVersion();
                Assert.Equal("9.9.9.9", version["version"].ToString());
                Assert.Equal("guid-1", env.RequestTo("version")["guid"]);

                Assert.True(await Global.restApi.sendErrorLog("691", "refused"));
                Assert.Equal("691", env.RequestTo("error_log")["code"]);
                Assert.Equal("refused", env.RequestTo("error_log")["msg"]);

                // No "login" answer means a 404, and a failed call gives null.
                Assert.Null(await Global.restApi.login("user", "pw"));
            }
        }
    }
}
