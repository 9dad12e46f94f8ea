/*
 * Wraps asynchronous TCP socket calls in blocking Connect, Send and Receive methods, each waiting
 * up to five seconds on the instance's wait handle for the completion callback. Connect must run
 * first, since it creates the socket the others use. Send and Receive report failure as text
 * instead of throwing, and a call that times out returns its default result.
 */
using System;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SocketClient
{
	public class SocketClient
	{
		private const int TIMEOUT_MILLISECONDS = 5000;
		private const int MAX_BUFFER_SIZE = 2048;
		/// <summary>
		/// Each instance has its own wait handle, so two clients working at once do not wake each
		/// other.
		/// </summary>
		private ManualResetEvent clientDone = new ManualResetEvent(false);
		private Socket socketClient;

		public bool Connect(string hostName, int portNumber) {
			bool result = false;
			DnsEndPoint hostEntry = new DnsEndPoint(hostName, portNumber);
			this.socketClient = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			SocketAsyncEventArgs socketEventArg = new SocketAsyncEventArgs();
			socketEventArg.RemoteEndPoint = hostEntry;
			socketEventArg.Completed += new EventHandler<SocketAsyncEventArgs>(
				delegate(object sender, SocketAsyncEventArgs e) {
					// Success is recognized by the SocketError name, so any other error or a
					// timeout leaves result false.
					result = e.SocketError.ToString().Equals("success",StringComparison.OrdinalIgnoreCase);
					clientDone.Set();
				});
			// The handle is reset before the operation starts so a Set from an earlier call cannot
			// end this wait.
			clientDone.Reset();
			socketClient.ConnectAsync(socketEventArg);
			clientDone.WaitOne(TIMEOUT_MILLISECONDS);
			return result;
		}

		public string Receive() {
			string response = "Operation Timeout";
			if (this.socketClient != null) {
				SocketAsyncEventArgs socketEventArg = new SocketAsyncEventArgs();
				socketEventArg.RemoteEndPoint = this.socketClient.RemoteEndPoint;
				// One call reads at most 2048 bytes, so a longer message needs several Receive
				// calls.
				socketEventArg.SetBuffer(new Byte[MAX_BUFFER_SIZE], 0, MAX_BUFFER_SIZE);
				socketEventArg.Completed += new EventHandler<SocketAsyncEventArgs>(
					delegate(object s, SocketAsyncEventArgs e) {
						if (e.SocketError == SocketError.Success) {
							response = Encoding.UTF8.GetString(e.Buffer, e.Offset, e.BytesTransferred);
							// Decodes only the bytes transferred as UTF-8 and strips NUL
							// characters at either end.
							response = response.Trim('\0');
						} else {
							response = e.SocketError.ToString();
						}
						clientDone.Set();
					});
				clientDone.Reset();
				this.socketClient.ReceiveAsync(socketEventArg);
				clientDone.WaitOne(TIMEOUT_MILLISECONDS);
			} else {
				response = "Socket is not initialized";
			}
			return response;
		}

		public string Send(String data2Send) {
			string response = "Operation Timeout";
			if (this.socketClient != null) {
				SocketAsyncEventArgs socketEventArg = new SocketAsyncEventArgs();
				socketEventArg.RemoteEndPoint = this.socketClient.RemoteEndPoint;
				socketEventArg.UserToken = null;
				socketEventArg.Completed += new EventHandler<SocketAsyncEventArgs>(
					delegate(object s, SocketAsyncEventArgs e) {
						// The result is the SocketError name, such as "Success", rather than any
						// reply from the server.
						response = e.SocketError.ToString();
						clientDone.Set();
					});
				byte[] payload = Encoding.UTF8.GetBytes(data2Send);
				socketEventArg.SetBuffer(payload, 0, payload.Length);
				clientDone.Reset();
				this.socketClient.SendAsync(socketEventArg);
				clientDone.WaitOne(TIMEOUT_MILLISECONDS);
			} else {
				response = "Socket is not initialized";
			}
			return response;
		}

		public void Close() {
			this.socketClient.Close();
		}
	}
}
