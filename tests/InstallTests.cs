/*
 * Checks Install.Quote against how a Windows program splits its command line. An argument with a
 * space, a quote or no text is quoted, and backslashes are doubled only where they come before a
 * quote or the closing quote.
 */
using Xunit;

namespace Dorlaria.Launcher.Tests
{
	public class InstallTests
	{
		[Fact]
		public void Quote_writes_what_a_windows_program_reads_back_as_its_argv()
		{
			Assert.Equal("plain -Pa=1", Install.Quote(new[] { "plain", "-Pa=1" }));
			Assert.Equal("\"two words\"", Install.Quote(new[] { "two words" }));
			Assert.Equal("\"say \\\"hi\\\"\"", Install.Quote(new[] { "say \"hi\"" }));
			Assert.Equal("\"a\\\\\\\"b\"", Install.Quote(new[] { "a\\\"b" }));
			Assert.Equal("\"C:\\My Games\\\\\"", Install.Quote(new[] { "C:\\My Games\\" }));
			Assert.Equal("a \"\" b", Install.Quote(new[] { "a", "", "b" }));
		}
	}
}
