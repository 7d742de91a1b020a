/*
 * Checks that PasswordEndec maps characters so that two calls restore the input, and that it drops
 * characters outside its range.
 */
using Xunit;

namespace bidderinfo
{
	/// <summary>
	/// Password.PasswordEndec のテスト
	/// </summary>
	public class PasswordTests
	{
		[Fact]
		public void 文字を逆転し二度で元に戻る()
		{
			Assert.Equal("~}|", Password.PasswordEndec("abc"));
			Assert.Equal("abc", Password.PasswordEndec("~}|"));
			Assert.Equal("_", Password.PasswordEndec("!"));

			string pass = "Pass_w0rd!{9}~";
			Assert.Equal(pass, Password.PasswordEndec(Password.PasswordEndec(pass)));
		}

		[Fact]
		public void 範囲外の文字は落とされる()
		{
			// Of space, a, backquote and あ, only a survives, as ~.
			Assert.Equal("~", Password.PasswordEndec(" a`あ"));
		}
	}
}
