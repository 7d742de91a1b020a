// スタブ: 例が接続する Web サイトの代わりになる小さな HTTP サーバー (本物のサイトではない)。
// 受け取った要求をそのまま EUC-JP の本文にして返す。
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace bidderinfo
{
	/// <summary>
	/// 127.0.0.1 の指定ポートで待ち受ける Web サーバーのスタブ (dotnet run --project stubs/httpd -- PORT)
	/// </summary>
	class Httpd
	{
		static void Main(string[] args)
		{
			Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
			Encoding euc = Encoding.GetEncoding("EUC-JP");
			TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
			listener.Start();
			Console.WriteLine("listening on 127.0.0.1:{0}", args[0]);

			while(true)
			{
				using TcpClient client = listener.AcceptTcpClient();
				client.ReceiveTimeout = 5000;
				try
				{
					NetworkStream ns = client.GetStream();
					string request = "";
					int b;

					// 空行まで読み (行末は "\n")、Content-Length があればその分の本文も読む
					while(!request.EndsWith("\n\n") && (b = ns.ReadByte()) >= 0)
						request += (char)b;
					Match length = Regex.Match(request, @"Content-Length: (\d+)");
					for(int i = 0; length.Success && i < int.Parse(length.Groups[1].Value) && (b = ns.ReadByte()) >= 0; i++)
						request += (char)b;

					byte[] reply = euc.GetBytes("HTTP/1.0 200 OK\r\nContent-Type: text/plain; charset=EUC-JP\r\n\r\n" + request);
					ns.Write(reply, 0, reply.Length);
					client.Client.Shutdown(SocketShutdown.Send);
					ns.CopyTo(Stream.Null);	// 相手が閉じるまで待つ
				}
				catch(IOException e)
				{
					Console.WriteLine(e.Message);
				}
			}
		}
	}
}
