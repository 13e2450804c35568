using System;
using System.Data;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using Six.Renlefen.Client1;

namespace Six.Renlefen.Client
{
	/// <summary>
	/// Entry point of the session API: sessions to a market-data server over protocol V2.
	/// </summary>
	public class Client : IDisposable
	{
		public string Version
		{
			get { return typeof(Client).Assembly.GetName().Version.ToString(); }
		}

		/// <summary>
		/// A session to address ("host:port"); nothing is sent before Login.
		/// </summary>
		public ISession CreateSession(string address, ProxySettings proxy)
		{
			return new Session(address, proxy);
		}

		public void Dispose()
		{
		}
	}

	/// <summary>
	/// The proxy settings of the session API: the same settings as Client1's, so one object serves both.
	/// </summary>
	public class ProxySettings : Six.Renlefen.Client1.ProxySettings
	{
	}

	public interface ISession : IDisposable
	{
		void Connect();
		void Login(ClassicLogin login);
		ISnapshotRequester CreateSnapshotRequester();
	}

	public interface ISnapshotRequester : IDisposable
	{
		DataSet Query(string prl, TimeSpan timeout);
	}

	/// <summary>
	/// User name and password for Login.
	/// </summary>
	public class ClassicLogin
	{
		public ClassicLogin(string user, string password)
		{
			User = user;
			Password = password;
		}

		public string User { get; private set; }
		public string Password { get; private set; }
	}

	/// <summary>
	/// A V2 streaming client made and connected on Login; a failed login throws.
	/// </summary>
	internal class Session : ISession
	{
		private readonly string m_address;
		private readonly ProxySettings m_proxy;
		private RenlefenRequestClient m_requests;

		public Session(string address, ProxySettings proxy)
		{
			m_address = address;
			m_proxy = proxy;
		}

		public void Connect()
		{
		}

		public void Login(ClassicLogin login)
		{
			var requests = new RenlefenRequestClient(RenlefenStreamingClient.Create("v2:" + m_address, login.User, login.Password, -1, m_proxy));
			try
			{
				requests.Connect();
			}
			catch
			{
				requests.Dispose();
				throw;
			}
			m_requests = requests;
		}

		public ISnapshotRequester CreateSnapshotRequester()
		{
			if (m_requests == null)
				throw new InvalidOperationException("Not logged in");
			return new SnapshotRequester(m_requests);
		}

		public void Dispose()
		{
			if (m_requests != null)
				m_requests.Dispose();
			m_requests = null;
		}
	}

	/// <summary>
	/// Snapshots over a session's client; disposing it leaves the session open.
	/// </summary>
	internal class SnapshotRequester : ISnapshotRequester
	{
		private readonly RenlefenRequestClient m_requests;

		public SnapshotRequester(RenlefenRequestClient requests)
		{
			m_requests = requests;
		}

		/// <summary>
		/// The table at prl; throws TimeoutException when it takes longer than timeout.
		/// </summary>
		public DataSet Query(string prl, TimeSpan timeout)
		{
			var query = Task.Run(() => m_requests.Query(prl));
			try
			{
				if (!query.Wait(timeout))
					throw new TimeoutException(string.Format("No answer for {0} within {1}", prl, timeout));
			}
			catch (AggregateException ex)
			{
				ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
			}
			return query.Result;
		}

		public void Dispose()
		{
		}
	}
}
