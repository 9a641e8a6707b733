namespace GM_TOOL
{
	/// <summary>
	/// One message received from the GM server: the body of one frame of CSharpTcpStream.
	/// </summary>
	public class TcpMessage
	{
		public readonly byte[] data;

		public TcpMessage(byte[] data)
		{
			this.data = data;
		}
	}
}
