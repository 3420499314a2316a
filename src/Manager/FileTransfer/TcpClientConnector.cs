/*
 * Opens a TCP connection with a time limit by running the blocking TcpClient constructor on a
 * thread-pool thread while the caller waits on an event. Both sides share a ConnectorState. The
 * worker stores either the client or the exception and then sets Completed. On timeout the caller
 * marks the state Aborted, and a connection that completes later is closed rather than returned.
 */
using System;
using System.Net.Sockets;
using System.Threading;

namespace VELLENO.Manager.FileTransfer
{
	public class TcpClientConnector
	{
		private class ConnectorState
		{
			public string Hostname;
			public int Port;
			public volatile Thread Thread;
			public volatile TcpClient TcpClient;
			public volatile Exception Exception;
			public volatile bool Aborted;
			public readonly ManualResetEvent Completed = new ManualResetEvent(false);

			public void Abort()
			{
				if (!this.Aborted)
				{
					this.Aborted = true;
					try
					{
						this.Thread.Abort();
					}
					catch
					{
					}
				}
			}
		}

		public static TcpClient Connect(string hostname, int port, int millisecondsTimeout)
		{
			TcpClientConnector.ConnectorState connectorState = new TcpClientConnector.ConnectorState();
			connectorState.Hostname = hostname;
			connectorState.Port = port;
			ThreadPool.QueueUserWorkItem(new WaitCallback(TcpClientConnector.ConnectThreaded), connectorState);
			// A failure caught by the worker arrives here as a null TcpClient with Exception set,
			// and it is rethrown on the calling thread.
			if (connectorState.Completed.WaitOne(millisecondsTimeout, false))
			{
				if (connectorState.TcpClient == null)
				{
					throw connectorState.Exception;
				}
				return connectorState.TcpClient;
			}
			else
			{
				connectorState.Abort();
				throw new SocketException(11001);
			}
		}

		private static void ConnectThreaded(object state)
		{
			TcpClientConnector.ConnectorState connectorState = (TcpClientConnector.ConnectorState)state;
			// Recorded so that Abort can target this pool thread after a timeout.
			connectorState.Thread = Thread.CurrentThread;
			try
			{
				TcpClient tcpClient = new TcpClient(connectorState.Hostname, connectorState.Port);
				// Checked after the constructor returns because the caller may have given up in
				// the meantime. No one will receive this client, so it is closed here.
				if (connectorState.Aborted)
				{
					try
					{
						tcpClient.GetStream().Close();
					}
					catch
					{
					}
					try
					{
						tcpClient.Close();
					}
					catch
					{
					}
				}
				else
				{
					connectorState.TcpClient = tcpClient;
					connectorState.Completed.Set();
				}
			}
			catch (Exception exception)
			{
				connectorState.Exception = exception;
				connectorState.Completed.Set();
			}
		}
	}
}
