using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace GM_TOOL
{
	/// <summary>
	/// The GM tool's message stream over a connected socket. Framing, both ways: a 4-byte big-endian
	/// body length, then the body. A text message's body is the text in UTF-8, followed by the affix
	/// bytes when there are any; SendRaw sends bytes that are already encoded as one body.
	/// A background thread reads frames into a queue; the main thread takes them with Peek/TopMsg.
	/// Once the socket fails or the peer closes it, Connected is false and sends are dropped.
	/// </summary>
	public class CSharpTcpStream
	{
		public Socket m_socket;

		readonly Queue<TcpMessage> mReceived = new Queue<TcpMessage>();
		volatile bool mClosed;

		public bool Connected
		{
			get { return !mClosed && m_socket != null && m_socket.Connected; }
		}

		public void Start()
		{
			var reader = new Thread(ReceiveLoop);
			reader.IsBackground = true;
			reader.Name = "GMTool receive";
			reader.Start();
		}

		void ReceiveLoop()
		{
			try
			{
				byte[] head = new byte[4];
				while (ReadFull(head))
				{
					int size = (head[0] << 24) | (head[1] << 16) | (head[2] << 8) | head[3];
					if (size < 0)
						break;
					byte[] body = new byte[size];
					if (!ReadFull(body))
						break;
					lock (mReceived)
						mReceived.Enqueue(new TcpMessage(body));
				}
			}
			catch (Exception)
			{
				// A closed or broken socket ends the stream; the next Connected read tells.
			}
			mClosed = true;
		}

		bool ReadFull(byte[] buf)
		{
			for (int got = 0; got < buf.Length; )
			{
				int n = m_socket.Receive(buf, got, buf.Length - got, SocketFlags.None);
				if (n <= 0)
					return false;
				got += n;
			}
			return true;
		}

		/// <summary>
		/// True when a received message waits in the queue.
		/// </summary>
		public bool Peek()
		{
			lock (mReceived)
				return mReceived.Count > 0;
		}

		/// <summary>
		/// Removes and returns the oldest received message, or null when none waits.
		/// </summary>
		public TcpMessage TopMsg
		{
			get
			{
				lock (mReceived)
					return mReceived.Count > 0 ? mReceived.Dequeue() : null;
			}
		}

		public void SendText(string text, byte[] affix = null, int affix_index = 0, int affix_size = -1)
		{
			byte[] body = Encoding.UTF8.GetBytes(text ?? string.Empty);
			if (affix == null)
				affix_size = 0;
			else if (affix_size < 0)
				affix_size = affix.Length - affix_index;
			byte[] frame = Frame(body.Length + affix_size);
			Buffer.BlockCopy(body, 0, frame, 4, body.Length);
			if (affix_size > 0)
				Buffer.BlockCopy(affix, affix_index, frame, 4 + body.Length, affix_size);
			Send(frame);
		}

		public void SendRaw(byte[] data)
		{
			byte[] frame = Frame(data.Length);
			Buffer.BlockCopy(data, 0, frame, 4, data.Length);
			Send(frame);
		}

		static byte[] Frame(int size)
		{
			byte[] frame = new byte[4 + size];
			frame[0] = (byte)(size >> 24);
			frame[1] = (byte)(size >> 16);
			frame[2] = (byte)(size >> 8);
			frame[3] = (byte)size;
			return frame;
		}

		/// <summary>
		/// Whole frames only, one sender at a time: logs may come from any thread. A failure is not
		/// logged, since every log line is sent here again.
		/// </summary>
		void Send(byte[] frame)
		{
			if (!Connected)
				return;
			try
			{
				lock (this)
					m_socket.Send(frame);
			}
			catch (Exception)
			{
				mClosed = true;
			}
		}

		public void Close()
		{
			mClosed = true;
			try
			{
				m_socket.Shutdown(SocketShutdown.Both);
			}
			catch (Exception)
			{
				// Already disconnected.
			}
			m_socket.Close();
		}
	}
}
