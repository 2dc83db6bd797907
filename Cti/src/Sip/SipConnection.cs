using System;
using System.Threading;
using Independentsoft.Sip;
using UtilitiesLib.Tasks;

namespace Cti.Sip
{
	/// <summary>
	/// One registration at a SIP server: REGISTER, its refresh before the expiry the server gave,
	/// and un-REGISTER. A refresh that fails ends the connection through the error callback.
	/// </summary>
	internal class SipConnection
	{
		/// <summary>
		/// Expiry asked for in REGISTER (seconds); also used when the server names none.
		/// </summary>
		private const int RequestedExpires = 3600;

		public SipConnection( SipInfo sipInfo , SipClient client , int expires , Action<SipInfo , Response , Exception> onError , SerialTaskRunner taskRunner )
		{
			_sipInfo = sipInfo;
			_client = client;
			_onError = onError;
			_taskRunner = taskRunner;
			// Refreshed at half the expiry, so one lost refresh still leaves time for the next.
			_refreshInterval = TimeSpan.FromSeconds( ( expires > 0 ? expires : RequestedExpires ) / 2.0 );
			_lastRegistered = DateTime.Now;
			_timer = new Timer( Refresh , null , _refreshInterval , Timeout.InfiniteTimeSpan );
		}

		public static RequestResponse Register( SipClient client , SipInfo sipInfo )
		{
			return Register( client , sipInfo , RequestedExpires );
		}

		/// <summary>
		/// A registration holds when the server answers 200 and still lists a binding (Contact).
		/// </summary>
		public static bool IsRegistered( Response response )
		{
			return response != null && response.StatusCode == 200 && response.Contact != null;
		}

		/// <summary>
		/// Any request from the server shows it is there: a refresh that times out after that is
		/// retried at the next interval instead of ending the connection.
		/// </summary>
		public void Received()
		{
			_lastReceived = DateTime.Now;
		}

		public void Stop()
		{
			_isStopped = true;
			_timer.Dispose();
		}

		/// <summary>
		/// REGISTER with expiry 0 removes the binding.
		/// </summary>
		public void Unregister()
		{
			Register( _client , _sipInfo , 0 );
		}

		private static RequestResponse Register( SipClient client , SipInfo sipInfo , int expires )
		{
			var request = new Request {
				Method = SipMethod.REGISTER ,
				Uri = sipInfo.GetServerUri() ,
				From = new ContactInfo( sipInfo.GetFrom() ) ,
				To = new ContactInfo( sipInfo.GetFrom() ) ,
				Contact = new Contact( sipInfo.GetContact( client.LocalIPEndPoint ) ) ,
			};
			request.Header[ StandardHeader.Expires ] = expires.ToString();
			if( sipInfo.IsExistProxy() ) {
				request.Header[ StandardHeader.Route ] = sipInfo.GetRouteValue();
			}

			return client.SendRequest( request );
		}

		private void Refresh( object state )
		{
			Response response = null;
			Exception exception = null;
			using( _taskRunner.Begin( true ) ) {
				if( _isStopped ) {
					return;
				}

				try {
					response = Register( _client , _sipInfo ).Response;
					if( IsRegistered( response ) ) {
						_lastRegistered = DateTime.Now;
						_timer.Change( _refreshInterval , Timeout.InfiniteTimeSpan );
						return;
					}
				}
				catch( Independentsoft.Sip.TimeoutException ) when( _lastReceived > _lastRegistered ) {
					_lastRegistered = DateTime.Now;
					_timer.Change( _refreshInterval , Timeout.InfiniteTimeSpan );
					return;
				}
				catch( Exception ex ) {
					exception = ex;
				}
			}

			_onError( _sipInfo , response , exception );
		}

		private readonly SipInfo _sipInfo;
		private readonly SipClient _client;
		private readonly Action<SipInfo , Response , Exception> _onError;
		private readonly SerialTaskRunner _taskRunner;
		private readonly TimeSpan _refreshInterval;
		private readonly Timer _timer;
		private volatile bool _isStopped;
		private DateTime _lastRegistered;
		private DateTime _lastReceived;
	}
}
