namespace bidderinfo
{
	/// <summary>
	/// パスワードを簡易的に暗号化するクラス
	/// </summary>
	public class Password
	{
		/// <summary>
		/// Applying it twice restores the input, e.g. 'a' (97) becomes '~' (126); characters
		/// outside 33..126 are dropped.
		/// </summary>
		public static string PasswordEndec(string Str)
		{
			string re_str;
			int code;
			int i;

			re_str="";

			//入力文字列を一文字ずつ調べて処理する
			for(i=0;i<Str.Length;i++)
			{
				//char 型を int 型にキャストできるかを利用して文字コードを取得する
				code=Str[i];
				if(code>=97&&code<=126)
				{
					// 96 と 127 を逆転（'abc'と'~}|'で入出力できる）
					re_str+=(char)(126 - (code-97));
				}
				else if(code>=33&&code<=95)
				{
					// 96 で逆転ではない
					re_str+=(char)(95 - (code-33));
				}
			}

			return re_str;
		}
	}
}
