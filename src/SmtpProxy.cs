/*
 * Runs an SMTP relay. `Main` turns command-line flags into listener and relay settings, then
 * starts the proxy and stops it when input arrives. The server raises `smtpReceived` on its
 * handler threads after each session, and `OnSmtpReceived` puts successful sessions into a bounded
 * queue. A pool of `SenderWorker` threads takes mails from that queue, logs them if asked, and
 * forwards them with `SmtpSending`. Call `Start` before `Stop`.
 */
using System;
using System.Collections;
using System.IO;
using System.Net.Sockets;
using System.Threading;

public class SmtpProxy
{
	private readonly SmtpProxyProperties prop;
	private readonly int poolSize;

	private readonly SmtpServer server;
	private readonly CPQueue queue;
	private ArrayList workerThreads = new ArrayList();

	public SmtpProxy(SmtpProxyProperties proxyprop, SmtpProperties smtpprop, int poolSize, int maxConn)
	{
		// Capacity equals `poolSize`. When the queue is full, `Enqueue` blocks the server's
		// handler thread until a sender takes a mail.
		queue = new CPQueue(poolSize);

		this.poolSize = poolSize;

		prop = proxyprop;
		server = new SmtpServer(smtpprop, poolSize, maxConn);
		// The event also fires for failed or rejected sessions, so the handler filters them.
		server.smtpReceived += new SmtpServer.ReceivingHandler(this.OnSmtpReceived);
	}

	public void Start()
	{
		// Mails that arrive before the senders exist wait in the queue, up to its capacity.
		server.Start();

		// create sender workers pool
		for (int i = 0; i < poolSize; i++)
		{
			SenderWorker worker = new SenderWorker(prop, queue);
			// `sendMail` never returns on its own, so only the abort in `Stop` ends these threads.
			Thread workerThread = new Thread(new ThreadStart(worker.sendMail));
			workerThreads.Add(workerThread);
			workerThread.Start();
		}
	}

	public void Stop()
	{
		// The server is stopped first so nothing new is queued while senders are aborted. Mails
		// still queued are left unsent.
		server.Stop();

		// stop worker threads
		foreach (Thread workerThread in workerThreads)
			workerThread.Abort();

		// wait worker threads to stop
		foreach (Thread workerThread in workerThreads)
			workerThread.Join();

		// clear collection
		workerThreads.Clear();
	}

	private void OnSmtpReceived(SmtpReceiving recv)
	{
		// `IsValid` is true only when EHLO, MAIL FROM, RCPT TO, DATA and QUIT all succeeded in
		// order.
		if (recv.IsValid)
			queue.Enqueue(recv);
	}

	private static void DisplayHelp()
	{
		Console.WriteLine("This is a simple SMTP Proxy.");
		Console.WriteLine("");
		Console.WriteLine("Usage:");
		Console.WriteLine("   <binary> [--myhost host] [--port port] [--log-only] [--log] [--forward host] [--forward-port port] [--help]");
		Console.WriteLine("");
		Console.WriteLine("Hit return to quit...");
	}

	public static void Main(string[] args)
	{
		// `myhost` is the name this proxy gives in the EHLO it sends to the next hop.
		SmtpProxyProperties proxyprop = new SmtpProxyProperties("localhost");
		SmtpProperties smtpprop = new SmtpProperties();
		smtpprop.greetings = "mail.relayhost.example My Simple SMTP Server";

		// An option that takes a value and is the last argument fails its length check and falls
		// to the invalid-option branch. For example, a trailing "--port" exits with -1.
		for (int i = 0; i < args.Length; i++)
		{
			if (args[i].Equals("--log-only"))
			{
				proxyprop.logonly = true;
			}
			else if (args[i].Equals("--myhost") && i < args.Length - 1)
			{
				// Pre-incrementing `i` consumes the value, so the loop does not read it again as
				// an option.
				proxyprop.myhost = args[++i];
			}
			else if (args[i].Equals("--log"))
			{
				proxyprop.log = true;
			}
			else if (args[i].Equals("--help"))
			{
				// Help does not exit here. Parsing continues and the proxy still starts.
				DisplayHelp();
			}
			else if (args[i].Equals("--forward") && i < args.Length - 1)
			{
				proxyprop.forwardhost = args[++i];

			}
			else if (args[i].Equals("--forward-port") && i < args.Length - 1)
			{
				try
				{
					// A non-numeric value such as "abc" throws `FormatException`, which prints a
					// message and exits with -1.
					proxyprop.forwardport = Int32.Parse(args[++i]);
				}
				catch (FormatException)
				{
					Console.WriteLine("Invalid port!");
					Environment.Exit(-1);
				}

			}
			else if (args[i].Equals("--port") && i < args.Length - 1)
			{
				try
				{
					smtpprop.port = Int32.Parse(args[++i]);
				}
				catch (FormatException)
				{
					Console.WriteLine("Invalid port!");
					Environment.Exit(-1);
				}

			}
			else
			{
				Console.WriteLine("Invalid option: " + args[i]);
				Console.WriteLine("");
				DisplayHelp();
				Environment.Exit(-1);
			}
		}

		Console.WriteLine("");
		Console.WriteLine("Press return to quit...\n");

		// configure and start server
		SmtpProxy proxy = new SmtpProxy(proxyprop, smtpprop, 10, 10);
		proxy.Start();

		// wait for return pressed
		Console.Read();

		// stop the server
		proxy.Stop();
	}
}

/// <summary>
/// All sender threads share one instance and only read it after `Start`. A null `forwardhost` means
/// each mail goes to its recipient's domain.
/// </summary>
public class SmtpProxyProperties
{
	public bool log;
	public bool logonly;
	public int forwardport = 25;
	public string forwardhost;
	public string myhost;

	public SmtpProxyProperties(string myhost)
	{
		this.myhost = myhost;
	}
}

class SenderWorker
{
	// queue to read receiving mails from
	private readonly CPQueue queue;

	// proxy config
	private readonly SmtpProxyProperties prop;

	// create instance
	public SenderWorker(SmtpProxyProperties prop, CPQueue queue)
	{
		this.queue = queue;
		this.prop = prop;
	}

	// thread spawned function
	public void sendMail()
	{
		// get receiving mail from queue and send
		while(true)
		{
			// Blocks until the server has queued a successful session.
			SmtpReceiving recv = (SmtpReceiving)queue.Dequeue();

			// there is a receiving mail to process
			if (prop.logonly || prop.log)
				Log(recv);

			if (!prop.logonly)
			{
				// Parameter values are null when the received command had no second bracket.
				// `SmtpSending` then leaves them out.
				SmtpSending sender = new SmtpSending(prop.myhost, recv.MailFromReversePath, recv.MailFromParameters, recv.RcpToForwardPath, recv.RcpToParameters, recv.Data);

				// `ArgumentNullException` comes from a null host, for example when the recipient
				// address has no '@' and `RcpToForwardHost` is null.
				try
				{
					bool sent;
					if (prop.forwardhost != null)
						sent = sender.Send(prop.forwardhost, prop.forwardport);
					else
						sent = sender.Send(recv.RcpToForwardHost, prop.forwardport);
					// False means a reply code was unexpected. `CheckAnswer` has already sent
					// QUIT.
					if (!sent)
						Console.WriteLine("Error when sending mail.");
				}
				catch (ArgumentNullException)
				{
					Console.WriteLine("Error when sending mail.");
				}
				catch (SocketException)
				{
					Console.WriteLine("Error when sending mail.");
				}
				catch (IOException)
				{
					Console.WriteLine("Error when sending mail.");
				}
			}
		}
	}

	// receiving mail to console
	private void Log(SmtpReceiving recv)
	{
		// The host in parentheses is the delivery target used when no forward host is set.
		Console.WriteLine("Received mail from " + recv.MailFromReversePath + " to " + recv.RcpToForwardPath + " (" + recv.RcpToForwardHost + ")");
		Console.WriteLine("Data:" + recv.Data);
	}
}
