/*
 * Sends one HTTP/1.0 GET or POST request over a raw TCP connection, either to the URL's host or
 * through a proxy, and returns the reply decoded as EUC-JP text. Tcp_HttpConnect does this
 * synchronously with TcpClient and accepts only a 200 OK or 302 Found status line.
 * Tcp_AsyncHttpConnect uses Socket Begin/End calls instead. Their callbacks signal three static
 * ManualResetEvent objects, and the calling thread waits on them in order: connect, then send,
 * then receive. The callbacks also write the shared static response field. Connection failures
 * come back as strings starting with "-1" rather than as exceptions.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using System.Runtime.CompilerServices;


namespace bidderinfo
{
	public class Tcp
	{
        /// <summary>
        /// On success this returns the status line and every following line, each ended by "\n",
        /// because ReadLine strips the server's own line endings. TimeOut is in milliseconds and
        /// applies to each send and receive on the client.
        /// </summary>
        public static string Tcp_HttpConnect(string HttpUrl,string ProxyServer,int PortNum,
                        string	PostData,string Cookie,int TimeOut)
        {
	
            string	server_name="";
            string	send_str,return_str,str;
            byte[]   bdata;
            NetworkStream	ns;
            StreamReader	sr	;


            // HttpからURL部分を取得してサーバー名を取得する
            if(ProxyServer=="")
            {	
                if(Regex.IsMatch(HttpUrl,"https*://[^/]+.*"))
                {
                    Match	res;
                    res			 =  Regex.Match(HttpUrl,"https*://([^/]+)(.*)");
                    server_name  =  res.Groups[1].ToString();
                    HttpUrl      =  "http://"+res.Groups[1].ToString()+res.Groups[2].ToString();	
                }
                else
                {
                    str  = "-1" ;
                    str += "URLからサーバー名を取得できませんでした。\r\n";
                    str += "http://***の形式であることを確認してください。";
                    return str;
                }
            }
            else
            {	
                server_name = ProxyServer;			
            }

    
            TcpClient	tcp_client	=	new	TcpClient();
            try
            {
                tcp_client.ReceiveTimeout	=	TimeOut ;
                tcp_client.SendTimeout		=	TimeOut ;
                // From here on, any failure lands in the catch and is reported as a connection
                // error, including a name that cannot be resolved.
                tcp_client.Connect(server_name,PortNum); 

                // GetEncoding can find this code page only after the provider has been registered.
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);	// EUC-JP を使えるようにする
                Encoding	respond_encode	 = Encoding.GetEncoding("x-euc-jp");	//レスポンス文字コード
        
                ns				=	tcp_client.GetStream(); 
                sr				=	new StreamReader(tcp_client.GetStream(),respond_encode);
    
                // Requests use bare "\n" line endings. A POST takes its Content-Length from
                // PostData.Length and adds the body after the blank line, followed by two more
                // newlines.
                if(PostData=="")
                {
                    send_str	 =	"GET "+ HttpUrl +" HTTP/1.0\n" ;
                    
                    if(Cookie!="")
                        send_str = send_str + "Cookie: " + Cookie + "\n";

                    send_str	+=	"\n";
                }
                else
                {
                    send_str	 =	"POST "+ HttpUrl +" HTTP/1.0\n" ;

                    send_str	 =  send_str +"Content-Length: " + PostData.Length.ToString() + "\n";

                    if(Cookie != "")
                        send_str = send_str + "Cookie: " + Cookie + "\n";

                    send_str	+=	"\n"+ PostData +"\n\n";
                }

                // Encoding.ASCII turns any non-ASCII character in the URL, cookie or body into
                // '?'.
                bdata = Encoding.ASCII.GetBytes(send_str); //バイト変換
                ns.Write(bdata,0,bdata.Length);

                // If the server closes the connection before sending a status line, return_str is
                // null and Regex.IsMatch throws, which ends up in the catch as a connection error.
                return_str		=	sr.ReadLine();
                str				=	return_str+"\n";
                if(Regex.IsMatch(return_str,@"^HTTP/1\.[01]\s+(200\s+OK|302\s+Found)"))
                {
                        
                    // Under HTTP/1.0 the server closes the connection after the body, so reading
                    // until ReadLine returns null collects the whole reply.
                    while(true)
                    {
                        return_str	=	sr.ReadLine();
                        if(return_str==null)break;
                        str			=	str+return_str+"\n";

                    }

                    tcp_client.Close();
                    return str;
                } 
                else
                {
                    // Any other status returns "-1", the message and the status line, and nothing
                    // else.
                    str		 =  "-1";
                    str     +=	"サーバーからのエラーレスポンスを受信しました。\r\n";
                    str     +=	return_str;
                    tcp_client.Close();
                    return str ;
                }
            }
            catch
            {	
                str		 = "-1"			;
                str     += "サーバーへの接続エラーです。\r\n";
                str	    +="ネットワーク接続、ファイヤーウォールの設定、セキュリティ系ソフトの設定、プロキシサーバーの設定を確認してください。\r\n";

                tcp_client.Close();
                return str ;
            }
        }

        /// <summary>
        /// Carries the state of one receive through BeginReceive: the socket, a 1024-byte buffer
        /// reused for every read, and the text decoded so far.
        /// </summary>
        public class StateObject
        {
            public	Socket	workSocket = null;
            public	const	int	BufferSize = 1024	;
            public	byte[]	buffer		= new byte[BufferSize];
            public	StringBuilder	sb	= new StringBuilder()	;
            public	Decoder	decoder	= Encoding.GetEncoding("x-euc-jp").GetDecoder();	// 受信の区切りをまたぐ文字も続けて読む
        }

        /// <summary>
        /// The callbacks set these and Tcp_AsyncHttpConnect waits on them. Because they are static,
        /// every call shares them, so they are reset at the start of each request.
        /// </summary>
        private	static	ManualResetEvent	connectDone	= new ManualResetEvent(false);
        private	static	ManualResetEvent	sendDone	= new ManualResetEvent(false);
        private	static	ManualResetEvent	receiveDone	= new ManualResetEvent(false);
        /// <summary>
        /// ReceiveCallback sets this when the server closes the connection, and
        /// Tcp_AsyncHttpConnect returns it.
        /// </summary>
        private	static	String	response		= String.Empty;



        [MethodImpl(MethodImplOptions.Synchronized)]	// 静的なイベントと応答を共有するので、一度に一つずつ
        public static	string	Tcp_AsyncHttpConnect(string HttpUrl,string ProxyServer,int PortNum,
                                   string PostData,string Cookie,int TimeOut)
        {
                string	server_name="";
                String	send_str,str;
                Socket	client	=	null;
           
                // Host extraction and URL rewriting work the same way as in Tcp_HttpConnect.
                if(ProxyServer=="")
                {	
                    if(Regex.IsMatch(HttpUrl,"https*://[^/]+.*"))
                    {
                        Match	res;
                        res			 =  Regex.Match(HttpUrl,"https*://([^/]+)(.*)");
                        server_name  =  res.Groups[1].ToString();
                        HttpUrl      =  "http://"+res.Groups[1].ToString()+res.Groups[2].ToString();	
                    }
                    else
                    {
                        str  = "URLからサーバー名を取得できませんでした。\r\n";
                        str += "http://***の形式であることを確認してください。";
                        return str;
                    }
                }
                else
                {	
                    server_name = ProxyServer;			
                }

                try
                {
                    // Resetting before any Begin call stops a signal left over from an earlier
                    // request from ending a wait too early.
                    connectDone.Reset();
                    sendDone.Reset();
                    receiveDone.Reset();
                    response	=	String.Empty;		// 前回の応答を返さないように消す
          
                    // Only the first resolved address is used, and the socket is IPv4.
                    IPHostEntry	ipHost	=	Dns.Resolve(server_name);
                    IPAddress	ipAddress	=	ipHost.AddressList[0] ;
                    IPEndPoint	remoteEP	=	new IPEndPoint(ipAddress,PortNum);

                    client	=	new	Socket(AddressFamily.InterNetwork,SocketType.Stream,ProtocolType.Tcp);

                    // ConnectCallback sets connectDone only after EndConnect succeeds. If
                    // EndConnect throws, connectDone stays unset and the wait below can end only
                    // by timing out.
                    client.BeginConnect(remoteEP,
                        new	AsyncCallback(ConnectCallback),client);

                    if(TimeOut==0)	TimeOut	=	Timeout.Infinite;	// 同期版と同じく 0 は無制限
                    if(!connectDone.WaitOne(TimeOut))	throw new TimeoutException();	// コネクト完了するのを待つ

                    // The request text is built the same way as in Tcp_HttpConnect.
                    if(PostData=="")
                    {
                        send_str	 =	"GET "+ HttpUrl +" HTTP/1.0\n" ;
                    
                        if(Cookie!="")
                            send_str = send_str + "Cookie: " + Cookie + "\n";

                        send_str	+=	"\n";
                    }
                    else
                    {
                        send_str	 =	"POST "+ HttpUrl +" HTTP/1.0\n" ;

                        send_str	 =  send_str +"Content-Length: " + PostData.Length.ToString() + "\n";

                        if(Cookie != "")
                            send_str = send_str + "Cookie: " + Cookie + "\n";

                        send_str	+=	"\n"+ PostData +"\n\n";
                    }
					
                    Send(client,send_str);						// 送信
		
                    if(!sendDone.WaitOne(TimeOut))	throw new TimeoutException();	// 送信が完了するのを待つ	
					
                    // Receiving starts only after the send has finished. Unlike Tcp_HttpConnect,
                    // the status line is not checked here, so the raw reply is returned whatever
                    // its status, headers included.
                    Receive(client);
                    if(!receiveDone.WaitOne(TimeOut))	throw new TimeoutException();

                    Console.WriteLine("Response received : {0}",response);

                    client.Shutdown(SocketShutdown.Both)	;
                    client.Close();
				
                }
                catch(Exception e)
                {
                    Console.WriteLine(e.ToString());
                    // client is still null if the failure happened before the socket was created,
                    // for example in Dns.Resolve.
                    client?.Close();
                    response	=	"-1サーバーへの接続エラーです。\r\n";	// 失敗を成功に見せない
                }
                return response;
        }



        /// <summary>
        /// アドレスを解決して、コネクトを行う
        /// </summary>
        private static	void	ConnectCallback(IAsyncResult	ar)
        {
            try
            {
                Socket	client	=	(Socket)ar.AsyncState ;
                client.EndConnect(ar);
                Console.WriteLine("Socket connected to {0}",client.RemoteEndPoint.ToString ());

                connectDone.Set() ;	// メインスレッドにコネクト完了を伝える
            }
            catch(Exception e)
            {
                Console.WriteLine(e.ToString());
            }
        }

        /// <summary>
        /// 受信処理　非同期で行う
        /// </summary>
        private	static	void	Receive(Socket	client)
        {
            try
            {
                // This must run before new StateObject, because the decoder field initializer in
                // StateObject looks up x-euc-jp.
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);	// 応答は EUC-JP
                StateObject	state = new	StateObject() ;
                state.workSocket	=	client ;

                client.BeginReceive(state.buffer,0,StateObject.BufferSize,0, new AsyncCallback(ReceiveCallback),state);
            }
            catch(Exception	e)
            {
                Console.WriteLine(e.ToString()) ;
            }
        }

        /// <summary>
        ///受信が完了した時の処理
        /// </summary>
        /// <param name="ar"></param>
        private	static	void	ReceiveCallback(IAsyncResult	ar)
        {
            try
            {
                StateObject	state	=	(StateObject)ar.AsyncState	;
                Socket		client	=	state.workSocket		;

                // EndReceive returns 0 once the server has closed its side of the connection.
                int	bytRead	=	client.EndReceive(ar);

                if (0 < bytRead)
                {
                    // GetCharCount sizes the array, and GetChars fills it. Only the count that
                    // GetChars returns is appended, so bytes the decoder holds back wait for the
                    // next read.
                    char[]	chars	=	new char[state.decoder.GetCharCount(state.buffer,0,bytRead)];
                    state.sb.Append(chars,0,state.decoder.GetChars(state.buffer,0,bytRead,chars,0));

                    // Each read with data starts the next read, and this chain continues until a
                    // read returns 0 bytes.
                    client.BeginReceive(state.buffer,0,StateObject.BufferSize,0,new AsyncCallback(ReceiveCallback),state);
                }
                else
                {
                    // If the decoded text is zero or one character long, response stays the empty
                    // string set at the start of the request.
                    if(1 < state.sb.Length)
                    {
                        response	=	state.sb.ToString() ;
                    }
                    receiveDone.Set() ;	// メインスレッドに受信終了を伝える
                }
            }
            catch(Exception e)
            {
                Console.WriteLine(e.ToString()) ;
            }
        }


        /// <summary>
        /// 送信処理
        /// </summary>
        /// <param name="client"></param>
        /// <param name="data"></param>
        private	static	void	Send(Socket	client,String	data)
        {
            // The whole request goes out in a single BeginSend. SendCallback logs the byte count
            // from EndSend and then signals sendDone.
            byte[] byteData	= Encoding.ASCII.GetBytes(data);
            client.BeginSend(byteData,0,byteData.Length,0,new AsyncCallback(SendCallback),client);
        }


        /// <summary>
        /// 送信が完了した時の処理
        /// </summary>
        /// <param name="ar"></param>
        private	static	void	SendCallback(IAsyncResult	ar)
        {
            try
            {
                Socket	client	=	(Socket)ar.AsyncState ;
                int	bytesSent	=	client.EndSend(ar)	; 
                Console.WriteLine("Sent {0} bytes to server.",bytesSent)	;

                sendDone.Set();	// メインスレッドに送信終了を伝える
            }
            catch(Exception	e)
            {
                Console.WriteLine(e.ToString()) ;
            }
        }



    }
}
