/*
 * Checks that ReadCard returns -1000 with its no-port message when no COM port is listed.
 */
using CYNEVIA.DeviceLink.PrineTo;
using System;
using System.IO;
using Xunit;

namespace CardReader.Tests
{
    public class ReadCardTests
    {
        [Fact]
        public void WithNoComPortListedReadCardReturnsMinus1000()
        {
            // A fresh GUID folder under the temp path gives Mono an empty registry, so no port is
            // found.
            string emptyRegistry = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", emptyRegistry);

            var result = ELDETIACardHelper.Instance.ReadCard();

            Assert.Equal(-1000, result.Code);
            Assert.Equal("读卡失败，未获取到串口信息，请检查设备是否连接或驱动是否安装。", result.Msg);
        }
    }
}
