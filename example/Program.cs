using System;

namespace bidderinfo
{
	/// <summary>
	/// 使い方の例
	///   password TEXT
	///   sync URL PORT [POSTDATA [COOKIE [PROXY]]]
	///   async URL PORT [POSTDATA [COOKIE [PROXY]]]
	/// </summary>
	class Program
	{
		static void Main(string[] args)
		{
			if(args[0]=="password")
			{
				Console.WriteLine(Password.PasswordEndec(args[1]));
				return;
			}

			// 省いた引数は ""
			string Arg(int i) => i < args.Length ? args[i] : "";
			int port = int.Parse(args[2]);

			if(args[0]=="sync")
				Console.WriteLine(Tcp.Tcp_HttpConnect(args[1], Arg(5), port, Arg(3), Arg(4), 5000));
			else
				Console.WriteLine(Tcp.Tcp_AsyncHttpConnect(args[1], Arg(5), port, Arg(3), Arg(4), 5000));
		}
	}
}
