/*
 * Holds the transport mode and port number for a connection, with HTTP on port 8088 as the
 * defaults.
 */
namespace LorneRex.Common
{
	public enum ConnectionMode{HTTP, TCP}

	public class CConnectionOptions
	{
		public ConnectionMode ConnectionType;
		public int PortNumber;


		/// <summary>
		/// Stores both values as given, without checking the port range.
		/// </summary>
		public CConnectionOptions (ConnectionMode mode, int portnumber)
		{
			ConnectionType = mode;
			PortNumber = portnumber;
		}

		public CConnectionOptions ()
		{
			ConnectionType = ConnectionMode.HTTP;
			PortNumber = 8088;
		}
	}
}
