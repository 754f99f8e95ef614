/*
 * Runs the two card-reading programs through a Programs harness with KEY=VALUE settings for the
 * listed ports, the port the reader answers on and the card present. It then checks the CODE,
 * CARD_ID, MSG and RET lines on stdout and the init and spoken-prompt traces on stderr. Each test
 * uses a fresh Programs, except the saved-port test, which reuses one across two runs.
 */
using Xunit;

namespace CardReader.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void CardSilentV2ReadsTheCardWithNoPrompt()
        {
            var run = new Programs().Run("CardSilentV2", "PRINETO_CARD=88012345");

            Assert.Equal(new[] { "CODE=0", "CARD_ID=88012345", "MSG=OK" }, run.Stdout);
            Assert.DoesNotContain("speaks", run.Stderr);
        }

        [Fact]
        public void CardReaderWrapperReadsTheCardAndPlaysItsPrompt()
        {
            var run = new Programs().Run("CardReaderWrapper", "PRINETO_CARD=88012345");

            Assert.Equal(new[] { "CODE=0", "CARD_ID=88012345", "MSG=读取成功", "RET=0" }, run.Stdout);
            Assert.Contains("speaks: 读卡成功", run.Stderr);
        }

        [Theory]
        [InlineData("CardSilentV2", new[] { "CODE=-1", "CARD_ID=" })]
        [InlineData("CardReaderWrapper", new[] { "CODE=-1", "CARD_ID=", "RET=-1" })]
        public void WithoutTheInstallFolderBothProgramsReportMinus1(string program, string[] lines)
        {
            var run = new Programs().RunWithoutInstallFolder(program);

            // Each expected line only has to appear somewhere in stdout, so order and extra lines
            // are not checked.
            Assert.All(lines, line => Assert.Contains(line, run.Stdout));
        }
    }

    public class CardSilentV2Tests
    {
        [Theory]
        [InlineData("9", new[] { "CODE=0", "CARD_ID=88012345", "MSG=OK" })]
        [InlineData("3", new[] { "CODE=2", "CARD_ID=", "MSG=初始化失败，无可用端口" })]
        public void WithNoPortListedTriesPorts1And9(string readerPort, string[] stdout)
        {
            // With COM_PORTS empty, only COM1 and COM9 are tried. A reader on 9 is found after
            // COM1 returns 1, while a reader on 3 is never reached and the result is CODE=2.
            var run = new Programs().Run("CardSilentV2", "COM_PORTS=", "PRINETO_PORT=" + readerPort, "PRINETO_CARD=88012345");

            Assert.Equal(stdout, run.Stdout);
            Assert.Contains("JSIS2_Init(COM1) = 1", run.Stderr);
            Assert.Contains("JSIS2_Init(COM9)", run.Stderr);
            Assert.DoesNotContain("JSIS2_Init(COM3)", run.Stderr);
        }

        [Fact]
        public void WithNoCardItTimesOut()
        {
            var run = new Programs().Run("CardSilentV2");

            // Without a card, the silent program reports a timeout as CODE=2, whereas the wrapper
            // reports CODE=3.
            Assert.Equal(new[] { "CODE=2", "CARD_ID=", "MSG=超时" }, run.Stdout);
        }
    }

    public class CardReaderWrapperTests
    {
        [Fact]
        public void ReadCardPassesOverAPortWithNoReaderAndTriesTheSavedPortFirstNextRun()
        {
            // The same Programs instance serves both runs, so the port saved by the first run is
            // seen by the second.
            var programs = new Programs();

            var first = programs.Run("CardReaderWrapper", "COM_PORTS=1 3", "PRINETO_PORT=3", "PRINETO_CARD=88012345");
            Assert.Equal("CODE=0", first.Stdout[0]);
            // IndexOf gives -1 if COM1 was never tried, which falls outside the range, so this
            // checks that COM1 failed before COM3 succeeded.
            Assert.InRange(first.Stderr.IndexOf("JSIS2_Init(COM1) = 1"), 0, first.Stderr.IndexOf("JSIS2_Init(COM3) = 0"));

            var second = programs.Run("CardReaderWrapper", "COM_PORTS=1 3", "PRINETO_PORT=3", "PRINETO_CARD=88012345");
            Assert.Equal("CODE=0", second.Stdout[0]);
            // On the second run the saved COM3 is tried first and succeeds, so COM1 is never
            // probed.
            Assert.DoesNotContain("JSIS2_Init(COM1)", second.Stderr);
        }

        [Fact]
        public void WithTheReaderOnNoListedPortItReportsTheInitFailure()
        {
            var run = new Programs().Run("CardReaderWrapper", "COM_PORTS=1 5", "PRINETO_PORT=3", "PRINETO_CARD=88012345");

            Assert.Equal(new[] { "CODE=1", "CARD_ID=", "MSG=读卡器初始化失败，请检查设备连接和驱动。", "RET=0" }, run.Stdout);
        }

        [Fact]
        public void WithNoCardItReportsCode3AndPlaysThatPrompt()
        {
            var run = new Programs().Run("CardReaderWrapper");

            Assert.Equal(new[] { "CODE=3", "CARD_ID=", "MSG=无卡或卡无变化", "RET=0" }, run.Stdout);
            Assert.Contains("speaks: 无卡或卡无变化", run.Stderr);
        }
    }
}
