/*
 * Two unrelated pieces live here: a viewport camera that fits its viewport to the screen rectangle
 * between two world transforms, and a TCP client that streams game logs as JSON to a remote tool.
 * Load or ReconnectServer creates the TcpClient component and starts an asynchronous connect. The
 * socket callback only raises a flag, and the next Update then runs OnConnect on the main thread.
 * OnConnect wraps the socket in a stream, hooks Unity's log callback, sends device info and
 * flushes packets that fprintf cached before the stream existed. A small JSON file beside the
 * asset root persists settings such as the server IP.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;
using LitJson;
using Waste;

[ExecuteInEditMode]
[RequireComponent(typeof(Camera))]
[AddComponentMenu("NGUI/UI/Viewport Camera")]
public class UIViewport : MonoBehaviour
{
	public Camera			sourceCamera;
	public Transform		topLeft;
	public Transform		bottomRight;
	public float			fullSize = 1.0f;
	
	private Camera			mCam;

	void Start ()
	{
		mCam = GetComponent<Camera>();

		if (sourceCamera == null) sourceCamera = Camera.main;
	}

	/// <summary>
	/// Projects both corners through sourceCamera and normalizes by screen size. Example: on a
	/// 1000x500 screen with top-left at (100,400) and bottom-right at (600,150), rect is (0.1, 0.3,
	/// 0.5, 0.5) and size is fullSize*0.5. Screen y grows upward, so the bottom-right y gives the
	/// rect's bottom.
	/// </summary>
	void LateUpdate ()
	{
		if (topLeft != null && bottomRight != null)
		{
			if (topLeft.gameObject.activeInHierarchy)
			{
				Vector3 tl = sourceCamera.WorldToScreenPoint(topLeft.position);
				Vector3 br = sourceCamera.WorldToScreenPoint(bottomRight.position);

				Rect rect = new Rect(tl.x / Screen.width, br.y / Screen.height,
					(br.x - tl.x) / Screen.width, (tl.y - br.y) / Screen.height);

				float size = fullSize * rect.height;

				// Update the camera's viewport rectangle and size
				if (rect != mCam.rect) mCam.rect = rect;
				// Values are assigned only when they differ, so an unchanged frame writes nothing
				// to the camera.
				if (mCam.orthographicSize != size) mCam.orthographicSize = size;
				mCam.enabled = true;
			}
			else
			{
				mCam.enabled = false;
			}
		}
	}
}


namespace GM_TOOL {
	public class LogTool
	{
		volatile static int g_MainThreadId = 0;
		/// <summary>
		/// Guards Application.logMessageReceived so the handler is subscribed at most once and
		/// removed only if it was added.
		/// </summary>
		static   bool       _isInit1st     = false;
		
		/// <summary>
		/// Assert, Error and Exception all collapse to VerboseError, Log to Verbose and Warning to
		/// VerboseWarning; any other value becomes Note.
		/// </summary>
		static LOG_TYPE SystemLogType2GMLogType(LogType type)
		{
			switch(type)
			{
			case LogType.Assert:
				return LOG_TYPE.VerboseError;
				
			case LogType.Error:
				return LOG_TYPE.VerboseError;
				
			case LogType.Exception:
				return LOG_TYPE.VerboseError;
				
			case LogType.Log:
				return LOG_TYPE.Verbose;
				
			case LogType.Warning:
				return LOG_TYPE.VerboseWarning;
				
			default:
				return LOG_TYPE.Note;
			}
		}

		/// <summary>
		/// Only Exception gets its own prefix; Assert, Error and every other type fall through to
		/// the default "&lt;Error&gt;".
		/// </summary>
		public static string GetErrorPrefix(LogType type)
		{
			switch(type)
			{
			case LogType.Error:
			default:
				return "<Error>";
				
			case LogType.Exception:
				return "<UncaughtException>";
			}
		}
		
		/// <summary>
		/// Error-like entries are sent as prefix, message and stack trace in one text, and other
		/// entries as the bare message. Neither passes format arguments, so braces in the log text
		/// are never run through string.Format by fprintf.
		/// </summary>
		public static void LogHandler(string condition, string stack, LogType type)
		{
			LOG_TYPE logType = LogTool.SystemLogType2GMLogType(type);
			switch(type)
			{
			case LogType.Assert:
			case LogType.Error:
			case LogType.Exception: {
				TcpClient.fprintf( logType,
								   string.Format("{0}: {1}\nStackTrack:\n{2}",
								   LogTool.GetErrorPrefix(type), condition, stack) );
			}
				break;
				
			default: {
				TcpClient.fprintf( logType,
								   condition );
			}
				break;
			}
		}
		
		public static void RegisterVerboseLogs()
		{
			if(_isInit1st) {
				return ;
			}
			_isInit1st = true;
			
			// 获得主线程的线程ID
			g_MainThreadId = Thread.CurrentThread.ManagedThreadId;
			
			// 监听错误
			Application.logMessageReceived += LogTool.LogHandler;
		}
		
		public static void UnregisterVerboseLogs()
		{
			if(!_isInit1st) {
				return ;
			}
			_isInit1st = false;
			
			Application.logMessageReceived -= LogTool.LogHandler;
		}
		
	}
	
	
	/// <summary>
	/// The indexer returns null for an absent key instead of throwing; data must be assigned before
	/// indexing.
	/// </summary>
	internal class EventInfo
	{
		public string this[ string name ] {
			get {
				string result ;
				if (!data.TryGetValue(name, out result))
				{
					return null ;
				}
				return result ;
			}
		}
		
		public Dictionary<string, string>   data ;
		
		public byte[]       m_byData ;
	}
	
	public class TcpClient : MonoBehaviour
	{
		public const ushort             port        = 37406;

		private CSharpTcpStream         m_tcpstream ;
		private Socket                  m_connection;
		private Exception               m_connectionException;
		/// <summary>
		/// Written on the socket callback thread and read in Tick on the main thread; it signals
		/// that a connect attempt finished, whether or not it succeeded.
		/// </summary>
		private bool                    m_asyncConnected;
		/// <summary>
		/// True only for the client created by Load, so a failed first connect is dropped silently;
		/// reconnect paths set it false so failures are logged and retried.
		/// </summary>
		private bool                    m_ByConnectFirst = true;
		
		public static TcpClient         instance { get; protected set; }
		
		static object                   async_locker        = new object();
		/// <summary>
		/// Holds JSON packets produced before the stream exists; async_locker guards it, and Load
		/// sets it to null to turn off both caching and fprintf.
		/// </summary>
		static List<string>             m_cachedPacket      = new List<string>();

		static Dictionary<string,string> GMConfigData = null;

		/// <summary>
		/// Non-null from ConnectServer until OnConnect hands the socket to the stream or
		/// CloseConnection closes it.
		/// </summary>
		public bool IsConnecting
		{
			get
			{
				return m_connection != null;
			}
		}

		public bool TcpConnected
		{
			get
			{
				return m_tcpstream != null && m_tcpstream.Connected;
			}
		}

		public string ServerIP { get; set; }
		
		/// <summary>
		/// ServerIP must parse as an IP address, or IPAddress.Parse throws before any connect
		/// starts.
		/// </summary>
		public void ConnectServer()
		{
			this.m_connection = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			IPAddress ip = IPAddress.Parse(this.ServerIP);
			IPEndPoint remote = new IPEndPoint(ip, port);
			this.m_connection.BeginConnect(remote, new AsyncCallback(this.OnConnectAsync), null);
		}

		/// <summary>
		/// Only records the outcome, since this runs off the main thread; all Unity calls wait for
		/// Tick.
		/// </summary>
		void OnConnectAsync (IAsyncResult ar)
		{
			try
			{
				this.m_connection.EndConnect(ar);
			}
			catch (Exception e)
			{
				this.m_connectionException = e;
			}
			this.m_asyncConnected = true;
		}
		
		/// <summary>
		/// On failure a non-first client logs the exception and calls Reconnect, which replaces
		/// this component and retries after a delay.
		/// </summary>
		void OnConnect()
		{
			if (this.m_connectionException != null)
			{
				if (this.m_ByConnectFirst) {
					return ;
				}
				TcpClient.fprintf(LOG_TYPE.Error, "GMTool OnConnect error : {0}", this.m_connectionException.ToString());
				Reconnect(this.ServerIP);
				return;
			}
			try
			{
				CSharpTcpStream stream = new CSharpTcpStream ();
				stream.m_socket = this.m_connection;
				this.m_tcpstream = stream;
				this.m_tcpstream.Start();

				// The stream now owns the socket; clearing the field keeps CloseConnection from
				// closing it twice.
				this.m_connection = null ;

				TcpClient.fprintf ( LOG_TYPE.Warning, "GMTool client connected" );

				LogTool.RegisterVerboseLogs () ;

				// 发送系统信息
				TcpClient.SendSystemInfo();
				
				{
					// The cache is copied and cleared under the lock and sent outside it. Packets
					// sent between the stream assignment and this point go out before the cached
					// ones.
					int cachedCount = 0;
					List<string> list = new List<string>(64);
					lock (async_locker)
					{
						cachedCount = m_cachedPacket.Count;
						for (int j = 0; j < cachedCount; j++)
						{
							list.Add (m_cachedPacket[j]);
						}
						m_cachedPacket.Clear ();
					}
					int count = list.Count;
					for (int k = 0; k < count; k++)
					{
						this.m_tcpstream.SendText (list [k]);
					}
				}
				
			}
			catch (Exception e)
			{
				TcpClient.fprintf(LOG_TYPE.Error, "GMTool OnConnect error : {0}", e.ToString());
			}
		}
		
		/// <summary>
		/// Each field is nulled after closing, so a second call only unregisters the log handler
		/// again.
		/// </summary>
		public void CloseConnection()
		{
			if (this.m_connection != null)
			{
				this.m_connection.Close();
				this.m_connection = null;
			}
			if (this.m_tcpstream != null)
			{
				this.m_tcpstream.Close();
				this.m_tcpstream = null;
			}

			LogTool.UnregisterVerboseLogs () ;
		}
		
		/// <summary>
		/// 销毁
		/// </summary>
		void OnDestroy()
		{
			CloseConnection ();
		}
		
		/// <summary>
		/// 更新
		/// </summary>
		void Update()
		{
			if (instance == null)
			{
				return;
			}
			instance.Tick ();
		}
		
		public void Reconnect(string ip)
		{
			CloseConnection ();
			DoReconnect (ip);
		}

		IEnumerator waitForConnect ()
		{
			yield return CoroutineTool.waitForSeconds_5;
			ConnectServer();
		}
		
		/// <summary>
		/// A new component, created on GameApp's object, becomes instance; it waits through the
		/// coroutine and then connects, while this component destroys itself.
		/// </summary>
		void DoReconnect(string ip)
		{
			TcpClient tcpClient = CreateTcpClient (GameApp.mInstance.gameObject);
			tcpClient.m_ByConnectFirst = false;
			tcpClient.ServerIP = ip;
			tcpClient.StartCoroutine (tcpClient.waitForConnect ());
			
			GameObject.Destroy (this);
		}
		
		/// <summary>
		/// 激活Tcp数据
		/// </summary>
		private void Tick()
		{
			// Until the stream is up, each Tick checks for a finished connect attempt and runs
			// OnConnect once per attempt.
			if (!this.TcpConnected)
			{
				if (this.m_asyncConnected)
				{
					this.m_asyncConnected = false;
					this.OnConnect ();
				}
				return;
			}
			while (this.m_tcpstream.Peek ())
			{
				TcpMessage curMsg = this.m_tcpstream.TopMsg;
				if( curMsg == null ) {
					return ;
				}
				
				if( this.m_tcpstream == null ) {
					return ;
				}
			}
		}

		void SendRawData( byte[] rawData )
		{
			if( m_tcpstream != null ) {
				m_tcpstream.SendRaw( rawData );
			}
		}
		
		public void SendText(string t, byte[] affix = null, int affix_index = 0, int affix_size = -1)
		{
			if (m_tcpstream != null)
			{
				m_tcpstream.SendText(t, affix, affix_index, affix_size);
			}
		}

		public static TcpClient CreateTcpClient(GameObject go)
		{
			instance = go.AddComponent<TcpClient> ();
			return instance;
		}

		/// <summary>
		/// Loads the file once; a missing file yields an empty dictionary, so later lookups and
		/// saves still work.
		/// </summary>
		private static void MakeConfig()
		{
			if (GMConfigData != null)
				return ;

			string dir_name = AssetBundleUri.m_dir_root + "gh/" ;
			string config_path = dir_name + "GMTool.json" ;
			
			if (!System.IO.File.Exists(config_path))
			{
				GMConfigData = new Dictionary<string,string> ();
				return ;
			}
			
			string text = System.IO.File.ReadAllText(config_path, System.Text.Encoding.UTF8);
			GMConfigData = JsonMapper.ToObject<Dictionary<string,string>> ( text );
		}

		/// <summary>
		/// A null value removes the key. The whole dictionary is rewritten as UTF-8 without a byte
		/// order mark.
		/// </summary>
		public static void SaveConfig (string name, string value)
		{
			MakeConfig ();
			string dir_name = AssetBundleUri.m_dir_root + "gh/";
			
			AssetBundleUri.VerifyDir ( dir_name );

			string config_path = dir_name + "GMTool.json";

			if (value == null) {
				GMConfigData.Remove (name);
			} else {
				GMConfigData [name] = value;
			}

			string json = JsonMapper.ToJson (GMConfigData);
			
			System.IO.File.WriteAllText(config_path, json, new System.Text.UTF8Encoding(false));
		}
		/// <summary>
		/// An empty string is returned as null, the same as a missing key.
		/// </summary>
		public static string LoadConfig (string name)
		{
			MakeConfig ();
			
			string value = GCOptimize.X_TryGetValue ( GMConfigData, name );
			if (value == null || value.Length == 0) {
				return null;
			}
			return value;
		}
		public static void SaveIP (string ip)
		{
			SaveConfig ("server_ip", ip);
		}
		public static string LoadIP ()
		{
			return LoadConfig ("server_ip");
		}
		/// <summary>
		/// An existing client reconnects through the delayed path. A new client connects at once
		/// and has m_ByConnectFirst cleared so failures are retried.
		/// </summary>
		public static void ReconnectServer (string ip)
		{
			if (instance != null) {
				instance.Reconnect (ip);
				return;
			}
			TcpClient t = CreateTcpClient (GameApp.mInstance.gameObject);
			t.m_ByConnectFirst = false;
			t.ServerIP = ip;
			t.ConnectServer ();
		}
		public static void DisconnectServer ()
		{
			if (instance == null) {
				return;
			}
			instance.CloseConnection ();

			GameObject.Destroy ( instance );
			instance = null ;
		}
		/// <summary>
		/// 加载配置
		/// </summary>
		private static string LoadConfigIP()
		{
			string result = LoadIP ();

			if (result == null)
				result = "192.168.1.4";
			return result;
		}
		/// <summary>
		/// 加载
		/// </summary>
		public static void Load(GameObject obj)
		{
			if (instance != null)
				return ;

			string ip = LoadConfigIP();
			if ( ip == null ) {
				lock(async_locker) {
					m_cachedPacket = null ;
				}

				return ;
			}
			
			TcpClient t = CreateTcpClient ( obj ) ;
			t.ServerIP = ip;
			t.ConnectServer ();
			
		}

		
		/// <summary>
		/// Messages are dropped while there is no instance or caching is disabled. Formatting
		/// happens only when arguments are given.
		/// </summary>
		public static void fprintf(LOG_TYPE t, string msg, params object[] args)
		{
			if (instance == null)
			{
				return;
			}
			List<string> pc = m_cachedPacket ;
			if (pc == null)
			{
				return;
			}
			if (args != null && args.Length > 0)
			{
				msg = string.Format (msg, args);
			}
			
			JsonData packet = new JsonData ();
			packet ["event"] = "log";
			packet ["type"] = t.ToString ();
			packet ["text"] = msg;

			string jsonString = packet.ToJson ();
			
			// Until the stream is up the packet waits in the cache, which OnConnect sends.
			if (instance.m_tcpstream == null)
			{
				lock (async_locker) { pc.Add (jsonString); }
				return;
			}
			instance.SendText(jsonString);
		}

		public static void SendRaw ( byte[] rawData )
		{
			if( instance == null ) {
				return ;
			}
			instance.SendRawData ( rawData ) ;
		}

		public static bool Connected
		{
			get
			{
				if (instance == null)
				{
					return false;
				}
				if (instance.TcpConnected)
				{
					return true;
				}
				return false;
			}
		}

		/// <summary>
		/// Runs from OnConnect after the stream is set, so instance.SendText reaches the server
		/// rather than being dropped.
		/// </summary>
		private static void SendSystemInfo()
		{
			JsonData packet = new JsonData ();
			packet ["event"] = "SystemInfo";

			packet ["UnityEngine.SystemInfo.deviceModel"] = SystemInfo.deviceModel;
			packet ["UnityEngine.SystemInfo.deviceName"] = SystemInfo.deviceName;
			packet ["UnityEngine.SystemInfo.deviceType"] = SystemInfo.deviceType.ToString ();
			packet ["UnityEngine.SystemInfo.deviceUniqueIdentifier"] = SystemInfo.deviceUniqueIdentifier;
			packet ["UnityEngine.SystemInfo.graphicsDeviceName"] = SystemInfo.graphicsDeviceName;
			packet ["UnityEngine.SystemInfo.graphicsDeviceVendor"] = SystemInfo.graphicsDeviceVendor.ToString ();
			packet ["UnityEngine.SystemInfo.graphicsDeviceVersion"] = SystemInfo.graphicsDeviceVersion.ToString ();
			packet ["UnityEngine.SystemInfo.graphicsMemorySize"] = SystemInfo.graphicsMemorySize.ToString ();
			packet ["UnityEngine.SystemInfo.graphicsShaderLevel"] = SystemInfo.graphicsShaderLevel.ToString ();
			packet ["UnityEngine.SystemInfo.operatingSystem"] = SystemInfo.operatingSystem.ToString ();
			packet ["UnityEngine.SystemInfo.processorCount"] = SystemInfo.processorCount.ToString ();
			packet ["UnityEngine.SystemInfo.processorType"] = SystemInfo.processorType.ToString ();
			packet ["UnityEngine.SystemInfo.systemMemorySize"] = SystemInfo.systemMemorySize.ToString ();

			string jsonString = packet.ToJson ();
			
			instance.SendText(jsonString);
			
		}
	}
}
