/*
 * Tests the two HTTP calls of Tcp against Peer, a one-shot loopback server that records the
 * request and answers with fixed bytes. Each test passes peer.Port to the client, checks the
 * returned string, then awaits peer.Request to check what was sent. The synchronous call is
 * expected to turn \r\n into \n and to put -1 before failures, while the asynchronous one returns
 * the reply as received. Disposing a Peer stops its listener, which gives later calls a port that
 * refuses connections.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace bidderinfo
{
	/// <summary>
	/// Tcp のテスト (Tcp_AsyncHttpConnect は静的な状態を持つので、すべてこのクラスに置いて順に走らせる)
	/// </summary>
	public class TcpTests
	{
		const string OK = "HTTP/1.0 200 OK\r\nContent-Type: text/plain\r\n\r\nbody\r\n";
		const string URLメッセージ = "URLからサーバー名を取得できませんでした。";
		const string 接続メッセージ = "-1サーバーへの接続エラーです。";

		/// <summary>
		/// 127.0.0.1 のポート 0 で待ち受け、届いた要求 (空行まで、POST は本文も) を記録して与えられた応答を返す相手
		/// </summary>
		sealed class Peer : IDisposable
		{
			/// <summary>
			/// Port 0 lets the system choose a free port, which Port reads back after Start.
			/// </summary>
			readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			public readonly Task<string> Request;
			public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

			/// <summary>
			/// reply が null なら何も返さない
			/// </summary>
			public Peer(byte[] reply)
			{
				listener.Start();
				Request = Task.Run(() => Serve(reply));
			}

			public Peer(string reply) : this(Encoding.ASCII.GetBytes(reply)) { }

			string Serve(byte[] reply)
			{
				using TcpClient client = listener.AcceptTcpClient();
				NetworkStream ns = client.GetStream();
				string request = "";
				int b;
				// The client ends header lines in a bare \n, so the blank line arrives as \n\n.
				while(!request.EndsWith("\n\n") && (b = ns.ReadByte()) >= 0)
					request += (char)b;
				Match length = Regex.Match(request, @"Content-Length: (\d+)");
				// Reads just the advertised body, e.g. 7 bytes for a=1&b=2, rather than reading to
				// end of stream, since the client is still waiting for the reply.
				for(int i = 0; length.Success && i < int.Parse(length.Groups[1].Value); i++)
					request += (char)ns.ReadByte();

				if(reply != null)
				{
					ns.Write(reply, 0, reply.Length);
					client.Client.Shutdown(SocketShutdown.Send);
				}
				ns.CopyTo(Stream.Null);	// 相手が閉じるまで待つ
				return request;
			}

			public void Dispose() => listener.Stop();
		}

		[Fact]
		public async Task GETでクッキーを送りEUCJPの応答を読む()
		{
			byte[] head = Encoding.ASCII.GetBytes("HTTP/1.0 200 OK\r\nContent-Type: text/plain; charset=EUC-JP\r\n\r\n");
			byte[] body = { 0xC6, 0xFC, 0xCB, 0xDC, 0xB8, 0xEC };	// 「日本語」の EUC-JP
			using Peer peer = new Peer([.. head, .. body]);

			// https goes out as http and the cookie as a Cookie header; the EUC-JP reply comes
			// back with \n for \r\n plus a final \n.
			string str = Tcp.Tcp_HttpConnect("https://127.0.0.1/index.html", "", peer.Port, "", "id=1", 3000);

			Assert.Equal("HTTP/1.0 200 OK\nContent-Type: text/plain; charset=EUC-JP\n\n日本語\n", str);
			Assert.Equal("GET http://127.0.0.1/index.html HTTP/1.0\nCookie: id=1\n\n", await peer.Request);
		}

		[Fact]
		public async Task POSTで本文を送る()
		{
			using Peer peer = new Peer(OK);

			string str = Tcp.Tcp_HttpConnect("http://127.0.0.1/post", "", peer.Port, "a=1&b=2", "", 3000);

			Assert.Equal("HTTP/1.0 200 OK\nContent-Type: text/plain\n\nbody\n", str);
			// 7 is the length of a=1&b=2, and an empty cookie sends no Cookie header.
			Assert.Equal("POST http://127.0.0.1/post HTTP/1.0\nContent-Length: 7\n\na=1&b=2", await peer.Request);
		}

		[Fact]
		public async Task プロキシに接続してURLをそのまま送る()
		{
			using Peer peer = new Peer(OK);

			// With a proxy the client connects to the proxy on the given port and keeps the full
			// URL, so the peer sees the original host.
			Tcp.Tcp_HttpConnect("http://example.invalid/p", "127.0.0.1", peer.Port, "", "", 3000);

			Assert.Equal("GET http://example.invalid/p HTTP/1.0\n\n", await peer.Request);
		}

		[Fact]
		public void Found302は200と同じく返る()
		{
			using Peer peer = new Peer("HTTP/1.1 302 Found\r\nLocation: /x\r\n\r\n");

			Assert.Equal("HTTP/1.1 302 Found\nLocation: /x\n\n", Tcp.Tcp_HttpConnect("http://127.0.0.1/", "", peer.Port, "", "", 3000));
		}

		[Fact]
		public void 失敗すると先頭に負1とメッセージを返す()
		{
			using(Peer peer = new Peer("HTTP/1.0 404 Not Found\r\n\r\n"))
			{
				string str = Tcp.Tcp_HttpConnect("http://127.0.0.1/", "", peer.Port, "", "", 3000);
				// An error status gives -1, a message, \r\n and the status line.
				Assert.Equal("-1サーバーからのエラーレスポンスを受信しました。\r\nHTTP/1.0 404 Not Found", str);
			}

			int port;
			using(Peer peer = new Peer(OK))
			{
				port = peer.Port;
				// A URL without a scheme fails before connecting, as the still-pending Request
				// shows.
				Assert.StartsWith("-1" + URLメッセージ, Tcp.Tcp_HttpConnect("127.0.0.1/", "", port, "", "", 3000));
				Assert.False(peer.Request.IsCompleted);
			}

			Assert.StartsWith(接続メッセージ, Tcp.Tcp_HttpConnect("http://127.0.0.1/", "", port, "", "", 3000));

			using(Peer peer = new Peer((byte[])null))
			{
				DateTime start = DateTime.Now;
				Assert.StartsWith(接続メッセージ, Tcp.Tcp_HttpConnect("http://127.0.0.1/", "", peer.Port, "", "", 500));
				Assert.True(DateTime.Now - start < TimeSpan.FromSeconds(5));
			}
		}

		[Fact]
		public async Task 非同期でGETとPOSTを送り応答をそのまま返す()
		{
			using(Peer peer = new Peer(OK))
			{
				Assert.Equal(OK, Tcp.Tcp_AsyncHttpConnect("http://127.0.0.1/index.html", "", peer.Port, "", "id=1", 3000));
				Assert.Equal("GET http://127.0.0.1/index.html HTTP/1.0\nCookie: id=1\n\n", await peer.Request);
			}
			using(Peer peer = new Peer(OK))
			{
				Assert.Equal(OK, Tcp.Tcp_AsyncHttpConnect("http://127.0.0.1/post", "", peer.Port, "a=1&b=2", "", 3000));
				Assert.Equal("POST http://127.0.0.1/post HTTP/1.0\nContent-Length: 7\n\na=1&b=2", await peer.Request);
			}

			// EUC-JP の「日」を 1000 字。頭が 19 バイトなので 1024 バイト目で文字が切れる
			byte[] head = Encoding.ASCII.GetBytes("HTTP/1.0 200 OK\r\n\r\n");
			// 1005 body bytes come before byte 1024, an odd count, so the cut falls inside the
			// 503rd 日.
			byte[] body = new byte[2000];
			for(int i = 0; i < body.Length; i += 2)
				(body[i], body[i + 1]) = ((byte)0xC6, (byte)0xFC);
			using(Peer peer = new Peer([.. head, .. body]))
				Assert.Equal("HTTP/1.0 200 OK\r\n\r\n" + new string('日', 1000), Tcp.Tcp_AsyncHttpConnect("http://127.0.0.1/", "", peer.Port, "", "", 3000));
		}

		[Fact]
		public async Task 非同期の失敗は前回の応答を返さない()
		{
			using(Peer peer = new Peer(OK))
			{
				// Unlike the synchronous call, this message has no -1 before it.
				Assert.StartsWith(URLメッセージ, Tcp.Tcp_AsyncHttpConnect("bad", "", peer.Port, "", "", 3000));
				Assert.False(peer.Request.IsCompleted);
			}

			using(Peer peer = new Peer(OK))
			{
				Assert.Equal(OK, Tcp.Tcp_AsyncHttpConnect("http://127.0.0.1/", "", peer.Port, "", "", 3000));
				await peer.Request;
			}
			// Port 70000 exceeds the TCP maximum of 65535; the call fails straight after a
			// success, so this checks that the earlier OK is not returned.
			Assert.StartsWith(接続メッセージ, Tcp.Tcp_AsyncHttpConnect("http://127.0.0.1/", "", 70000, "", "", 3000));

			int port;
			using(Peer peer = new Peer(OK))
				port = peer.Port;
			// Runs on another task so a hang fails the 5 s Wait instead of blocking the test.
			Task<string> refused = Task.Run(() => Tcp.Tcp_AsyncHttpConnect("http://127.0.0.1/", "", port, "", "", 500));
			Assert.True(refused.Wait(5000));
			Assert.StartsWith(接続メッセージ, refused.Result);

			// 応答しない相手を待つ間に別の呼び出しが来ても、互いの応答を取り違えない
			using Peer silent = new Peer((byte[])null);
			using Peer other = new Peer(OK);
			// first waits up to 1000 ms on the silent peer while second starts 300 ms later
			// against a peer that replies.
			Task<string> first = Task.Run(() => Tcp.Tcp_AsyncHttpConnect("http://127.0.0.1/", "", silent.Port, "", "", 1000));
			await Task.Delay(300);
			Task<string> second = Task.Run(() => Tcp.Tcp_AsyncHttpConnect("http://127.0.0.1/", "", other.Port, "", "", 3000));
			Assert.True(Task.WaitAll([first, second], 5000));
			Assert.StartsWith(接続メッセージ, first.Result);
			Assert.Equal(OK, second.Result);
		}
	}
}
