// Stand-in for the HybridWebSocket plug-in: hands on to .NET's System.Net.WebSockets.ClientWebSocket
// (WebSocketSharp-netstandard 1.0.1 cannot be used: its WebSocket.open() calls delegate BeginInvoke,
// which .NET throws PlatformNotSupportedException for, so it never receives a message).
// Events fire on a pool thread, as with the plug-in's native socket; callers queue them.
using System;
using System.IO;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace HybridWebSocket
{
	public delegate void WebSocketOpenEventHandler();
	public delegate void WebSocketMessageEventHandler(byte[] data);
	public delegate void WebSocketErrorEventHandler(string errorMsg);
	public delegate void WebSocketCloseEventHandler(WebSocketCloseCode closeCode);

	public enum WebSocketState
	{
		Connecting,
		Open,
		Closing,
		Closed
	}

	// Close codes of RFC 6455; a code the server sends that is not listed is kept as its number.
	public enum WebSocketCloseCode
	{
		Undefined = 0,
		Normal = 1000,
		Away = 1001,
		ProtocolError = 1002,
		UnsupportedData = 1003,
		NoStatus = 1005,
		Abnormal = 1006,
		InvalidData = 1007,
		PolicyViolation = 1008,
		TooBig = 1009,
		MandatoryExtension = 1010,
		ServerError = 1011,
		TlsHandshakeFailure = 1015
	}

	public static class WebSocketFactory
	{
		public static WebSocket CreateInstance(string url)
		{
			return new WebSocket(url);
		}
	}

	public class WebSocket
	{
		public event WebSocketOpenEventHandler OnOpen;
		public event WebSocketMessageEventHandler OnMessage;
		public event WebSocketErrorEventHandler OnError;
		public event WebSocketCloseEventHandler OnClose;

		private readonly string url;
		private readonly ClientWebSocket ws = new ClientWebSocket();
		private readonly SemaphoreSlim sendLock = new SemaphoreSlim(1, 1);
		private volatile bool closeRequested;
		private int closeRaised;

		public WebSocket(string url)
		{
			this.url = url;
		}

		// Does not block: connects and then receives on a pool thread; ends in OnClose (after OnError on failure).
		public void Connect()
		{
			Task.Run(Run);
		}

		private async Task Run()
		{
			try
			{
				await ws.ConnectAsync(new Uri(url), CancellationToken.None);
			}
			catch (Exception e)
			{
				OnError?.Invoke(e.Message);
				RaiseClose(WebSocketCloseCode.Abnormal);
				return;
			}
			OnOpen?.Invoke();

			var buffer = new byte[16384];
			var message = new MemoryStream();
			try
			{
				while (true)
				{
					WebSocketReceiveResult result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
					if (result.MessageType == WebSocketMessageType.Close)
					{
						if (ws.State == System.Net.WebSockets.WebSocketState.CloseReceived)
							await SendClose(result.CloseStatus ?? WebSocketCloseStatus.NormalClosure);
						RaiseClose((WebSocketCloseCode)(int)(result.CloseStatus ?? (WebSocketCloseStatus)WebSocketCloseCode.NoStatus));
						return;
					}
					// Text frames arrive as their UTF-8 bytes, like binary ones.
					message.Write(buffer, 0, result.Count);
					if (result.EndOfMessage)
					{
						byte[] bytes = message.ToArray();
						message.SetLength(0);
						OnMessage?.Invoke(bytes);
					}
				}
			}
			catch (Exception e)
			{
				if (!closeRequested)
					OnError?.Invoke(e.Message);
				RaiseClose(closeRequested ? WebSocketCloseCode.Normal : WebSocketCloseCode.Abnormal);
			}
		}

		// Does not block. A socket still connecting is aborted; an open one sends the close frame and
		// OnClose follows when the server answers.
		public void Close(WebSocketCloseCode code = WebSocketCloseCode.Normal)
		{
			closeRequested = true;
			if (ws.State == System.Net.WebSockets.WebSocketState.Open)
				Task.Run(() => SendClose((WebSocketCloseStatus)code));
			else if (ws.State == System.Net.WebSockets.WebSocketState.None || ws.State == System.Net.WebSockets.WebSocketState.Connecting)
				ws.Abort();
		}

		private async Task SendClose(WebSocketCloseStatus status)
		{
			await sendLock.WaitAsync();
			try { await ws.CloseOutputAsync(status, "", new CancellationTokenSource(5000).Token); }
			catch (Exception) { ws.Abort(); }
			finally { sendLock.Release(); }
		}

		public void Send(byte[] data)
		{
			sendLock.Wait();
			try { ws.SendAsync(new ArraySegment<byte>(data), WebSocketMessageType.Binary, true, CancellationToken.None).GetAwaiter().GetResult(); }
			catch (Exception e) { OnError?.Invoke(e.Message); }
			finally { sendLock.Release(); }
		}

		public WebSocketState GetState()
		{
			switch (ws.State)
			{
				case System.Net.WebSockets.WebSocketState.None:
				case System.Net.WebSockets.WebSocketState.Connecting: return WebSocketState.Connecting;
				case System.Net.WebSockets.WebSocketState.Open: return WebSocketState.Open;
				case System.Net.WebSockets.WebSocketState.CloseSent:
				case System.Net.WebSockets.WebSocketState.CloseReceived: return WebSocketState.Closing;
				default: return WebSocketState.Closed;
			}
		}

		private void RaiseClose(WebSocketCloseCode code)
		{
			if (Interlocked.Exchange(ref closeRaised, 1) == 0)
				OnClose?.Invoke(code);
		}
	}
}
