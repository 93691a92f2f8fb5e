using System;
using System.Collections;
using System.IO;
using System.Threading;
using System.Net.Sockets;

/// <summary>
/// Accepts connections on one thread and hands each one to a pool of poolSize threads through a
/// queue of at most maxConn clients.
/// </summary>
public class TcpServer
{
	// connection handler
	public delegate void ConnectionHandler(TcpClient client);
	protected ConnectionHandler connhandler;

	// server attributes
	public readonly int port;
	public readonly int poolSize;
	public readonly int maxConn;

	private TcpListener listener;
	private AcceptWorker acceptWorker;
	private Thread acceptThread;

	// create instance
	public TcpServer(int port, int poolSize, int maxConn, ConnectionHandler connhandler)
	{
		this.port = port;
		this.poolSize = poolSize;
		this.maxConn = maxConn;
		this.connhandler = connhandler;
	}

	// start server
	public void Start()
	{
		// already started
		if (listener != null)
			return;

		// Repeated Start calls are ignored while a listener exists.
		listener = new TcpListener(port);
		listener.Start();

		// create thread pools
		acceptWorker = new AcceptWorker(listener, poolSize, maxConn, connhandler);

		// create accept thread
		acceptThread = new Thread(new ThreadStart(acceptWorker.accept));
		acceptThread.Start();
	}

	// stop accepting new clients
	// wait for current to quit
	public void Stop()
	{
		// stop workers
		acceptWorker.Stop();

		// stop accept thread, stopping the listener ends a blocked accept
		acceptThread.Abort();
		listener.Stop();
		acceptThread.Join();

		// clear
		listener = null;
		acceptThread = null;
		acceptWorker = null;
	}


}

class AcceptWorker
{
	// pool size
	public readonly int poolSize;

	// connection queue size
	public readonly int maxConn;

	// listener to accept from
	private readonly TcpListener listener;

	// queue for handling "queue"-incoming connections
	private CPQueue queue;

	// worker threads
	private ArrayList workerThreads = new ArrayList();

	public AcceptWorker(TcpListener listener, int poolSize, int maxConn, TcpServer.ConnectionHandler connhandler)
	{
		// init vars
		this.listener = listener;
		this.poolSize = poolSize;
		this.maxConn = maxConn;

		// check input
		if (poolSize < 1)
			throw new Exception("Thread pool must contain at least one thread.");

		if (maxConn < 1)
			throw new Exception("Thread pool must contain at least one thread.");

		// creates a queue to handle maximum maxConn incoming connections
		queue = new CPQueue(maxConn);

		// creates a thread pool with threads that post connections to the appropriate handlers
		for (int i = 0; i < poolSize; i++)
		{
			HandleWorker worker = new HandleWorker(queue, connhandler);
			Thread workerThread = new Thread(new ThreadStart(worker.postAccept));
			workerThreads.Add(workerThread);
			workerThread.Start();
		}
	}

	public void Stop()
	{
		// stop worker threads
		foreach (Thread workerThread in workerThreads)
			workerThread.Abort();

		// wait worker threads to stop
		foreach (Thread workerThread in workerThreads)
			workerThread.Join();

	}

	// accept function for accept thread
	public void accept()
	{
		while(true)
		{
			TcpClient client = listener.AcceptTcpClient();
			// This blocks when maxConn clients are already waiting; later clients stay in the
			// listener backlog until a worker takes one.
			queue.Enqueue(client);
		}
	}
}

class HandleWorker
{
	// handler
	private readonly TcpServer.ConnectionHandler connhandler;

	// queue to handle connections from
	private CPQueue queue;

	public HandleWorker(CPQueue queue, TcpServer.ConnectionHandler connhandler)
	{
		this.queue = queue;
		this.connhandler = connhandler;
	}

	// processing incoming connections
	public void postAccept()
	{
		while(true)
		{
			try
			{
				// The client is disposed when the handler returns or throws, so handlers must not
				// keep the connection.
				using (TcpClient client = (TcpClient)queue.Dequeue())
				{
					if (connhandler != null)
						connhandler(client);
				}
			}
			catch (IOException)
			{
				// An IOException ends only the current connection; the worker goes on serving.
				Console.WriteLine("IO error");
			}
		}
	}
}
