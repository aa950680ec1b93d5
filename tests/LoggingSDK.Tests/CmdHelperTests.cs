using LoggingSDK.Helpers;
using Xunit;

namespace LoggingSDK.Tests
{
    public class CmdHelperTests
    {
        [Fact]
        public void QuoteArgumentStripsQuotesAndWrapsNullAsEmpty()
        {
            Assert.Equal("\"ab\"", CmdHelper.QuoteArgument("a\"b"));
            Assert.Equal("\"\"", CmdHelper.QuoteArgument(null));
        }

        [Fact]
        public void ExecuteReportsWhetherTheProcessRanAndReturnsItsOutput()
        {
            Assert.False(CmdHelper.Execute("/no/such/program", ""));
            Assert.Equal("one two", CmdHelper.ExecuteAndGetOutput("/bin/echo", "one two"));
        }
    }
}
