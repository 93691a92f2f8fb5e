/*
 * Runs SmtpProxy, SmtpServer, SmtpSending and CPQueue over loopback sockets and threads, and
 * checks the replies and the mails that come out. Proxy tests start a relay SmtpServer whose
 * smtpReceived event fills a BlockingCollection, point the proxy's forward port at it, and read
 * each forwarded mail back with Take. Other tests drive the server with raw command lines through
 * Talk, drive SmtpSending against a hand-written TcpListener peer, run the program as a separate
 * mono process, and load CPQueue from several threads.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

// one class, so that the tests run one after another and may take over the console
public class SmtpProxyTests
{
	/// <summary>
	/// Binding to port 0 lets the OS pick an unused port; the listener is stopped again so the
	/// proxy or relay can bind that number.
	/// </summary>
	private static int FreePort()
	{
		TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		int port = ((IPEndPoint)listener.LocalEndpoint).Port;
		listener.Stop();
		return port;
	}

	// next hop: an SmtpServer whose received mails are collected
	private static SmtpServer StartRelay(BlockingCollection<SmtpReceiving> mails)
	{
		SmtpServer relay = new SmtpServer(new SmtpProperties { port = FreePort() }, 2, 2);
		// Each mail the relay receives is queued here, so Take can wait for it.
		relay.smtpReceived += mails.Add;
		relay.Start();
		return relay;
	}

	private static SmtpProxy StartProxy(SmtpProxyProperties prop, int port, int poolSize)
	{
		// The same poolSize fills both pool arguments.
		SmtpProxy proxy = new SmtpProxy(prop, new SmtpProperties { port = port }, poolSize, poolSize);
		proxy.Start();
		return proxy;
	}

	// sends each command on a plain socket, returns the codes of the greeting and of each reply
	private static string Talk(int port, params string[] commands)
	{
		using (TcpClient client = new TcpClient("127.0.0.1", port))
		{
			StreamReader reader = new StreamReader(client.GetStream());
			StreamWriter writer = new StreamWriter(client.GetStream()) { NewLine = "\r\n", AutoFlush = true };
			// The greeting is read before any command is sent, so the first code in the result is
			// always the greeting's.
			List<string> replies = new List<string> { reader.ReadLine() };
			foreach (string command in commands)
			{
				writer.WriteLine(command);
				// Only one line is read per command, so the peer must answer each command with a
				// single-line reply.
				replies.Add(reader.ReadLine());
			}
			// Keeps the three-digit code of each reply, so a greeting "220 ..." and an EHLO answer
			// "250 ..." give "220 250".
			return string.Join(" ", replies.Select(reply => reply.Substring(0, 3)));
		}
	}

	private static SmtpReceiving Take(BlockingCollection<SmtpReceiving> mails)
	{
		SmtpReceiving recv;
		// Waits at most ten seconds for the relay to receive a mail.
		Assert.True(mails.TryTake(out recv, 10000), "no mail arrived");
		return recv;
	}

	[Fact]
	public void LogOnlyWritesTheMailToTheConsole()
	{
		TextWriter console = Console.Out;
		StringWriter log = new StringWriter();
		// The proxy writes from its own threads while the test reads the log, so the writer is
		// synchronized. The original console is put back in finally.
		Console.SetOut(TextWriter.Synchronized(log));
		int port = FreePort();
		SmtpProxy proxy = StartProxy(new SmtpProxyProperties("localhost") { logonly = true }, port, 2);
		try
		{
			Assert.True(new SmtpSending("me", "a@x.org", "b@localhost", "Hello").Send("127.0.0.1", port));
			string expected = "Received mail from a@x.org to b@localhost (localhost)" + Environment.NewLine + "Data:Hello";
			// The log is written asynchronously, so it is polled for up to ten seconds, and the
			// log text is shown if it fails.
			Assert.True(SpinWait.SpinUntil(() => log.ToString().Contains(expected), 10000), log.ToString());
		}
		finally
		{
			proxy.Stop();
			Console.SetOut(console);
		}
	}

	// to the forward host, or else to the recipient's own host
	[Theory]
	[InlineData("127.0.0.1", "b@y.org")]
	[InlineData(null, "someone@localhost")]
	public void ForwardsTheMail(string forwardhost, string recipient)
	{
		BlockingCollection<SmtpReceiving> mails = new BlockingCollection<SmtpReceiving>();
		SmtpServer relay = StartRelay(mails);
		int port = FreePort();
		// With forwardhost null, the recipient someone@localhost decides the host. forwardport is
		// the relay's port in both cases.
		SmtpProxy proxy = StartProxy(new SmtpProxyProperties("proxy.test") { forwardhost = forwardhost, forwardport = relay.port }, port, 2);
		try
		{
			// The mail carries MAIL and RCPT parameters and two data lines, and each must reach
			// the relay unchanged.
			Assert.True(new SmtpSending("me", "a@x.org", "SIZE=5", recipient, "NOTIFY=NEVER", "Hello\r\nWorld").Send("127.0.0.1", port));
			SmtpReceiving recv = Take(mails);
			// The EHLO name the relay sees is the proxy's configured host, not the sender's "me".
			Assert.Equal("proxy.test", recv.EhloHost);
			Assert.Equal("a@x.org", recv.MailFromReversePath);
			Assert.Equal("SIZE=5", recv.MailFromParameters);
			Assert.Equal(recipient, recv.RcpToForwardPath);
			Assert.Equal("NOTIFY=NEVER", recv.RcpToParameters);
			Assert.Equal("Hello\r\nWorld", recv.Data);
		}
		finally
		{
			proxy.Stop();
			relay.Stop();
		}
	}

	[Theory]
	[InlineData("--bogus", "Invalid option: --bogus")]
	[InlineData("--port abc", "Invalid port!")]
	public void BadCommandLineEndsWithMinusOne(string args, string message)
	{
		// Runs the proxy assembly under mono with the given arguments, capturing its output.
		ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + typeof(SmtpProxy).Assembly.Location + "\" " + args)
		{
			UseShellExecute = false,
			RedirectStandardOutput = true,
			RedirectStandardInput = true
		};
		using (Process process = Process.Start(start))
		{
			// Closing stdin gives the process end of input, in case it reads from it.
			process.StandardInput.Close();
			// Output is read to the end before waiting, so a full pipe cannot block the child.
			string output = process.StandardOutput.ReadToEnd();
			Assert.True(process.WaitForExit(30000));
			Assert.Contains(message, output);
			// On Unix an exit status of -1 is seen as 255.
			Assert.Equal(255, process.ExitCode);
		}
	}

	[Fact]
	public void StopClosesThePort()
	{
		int port = FreePort();
		StartProxy(new SmtpProxyProperties("localhost") { logonly = true }, port, 2).Stop();
		// Once stopped, nothing listens on the port, so the connection is refused.
		Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", port));
	}

	// one handler and one sender: a bad session that stopped them, or went on as a mail, shows at the good mail
	[Fact]
	public void BadSessionsAreNotHandedOnAndDoNotStopTheProxy()
	{
		BlockingCollection<SmtpReceiving> mails = new BlockingCollection<SmtpReceiving>();
		SmtpServer relay = StartRelay(mails);
		int port = FreePort();
		SmtpProxy proxy = StartProxy(new SmtpProxyProperties("localhost") { forwardhost = "127.0.0.1", forwardport = relay.port }, port, 1);
		try
		{
			// The sessions are, in order: hang up after the greeting, hang up after EHLO, quit
			// without a mail, and a doubled HELO.
			Talk(port);
			Talk(port, "EHLO x");
			Talk(port, "EHLO x", "QUIT");
			Talk(port, "HELO x", "HELO x", "QUIT");
			Assert.True(new SmtpSending("me", "a@x.org", "b@y.org", "Hello").Send("127.0.0.1", port));
			Assert.Equal("a@x.org", Take(mails).MailFromReversePath);
		}
		finally
		{
			proxy.Stop();
			relay.Stop();
		}
	}

	// one sender: a mail with no host to send to, that stopped it, shows at the good mail
	[Fact]
	public void MailWithNoHostToSendToDoesNotStopTheProxy()
	{
		BlockingCollection<SmtpReceiving> mails = new BlockingCollection<SmtpReceiving>();
		SmtpServer relay = StartRelay(mails);
		int port = FreePort();
		SmtpProxy proxy = StartProxy(new SmtpProxyProperties("localhost") { forwardport = relay.port }, port, 1);
		try
		{
			// "postmaster" has no host part, and no forwardhost is set, so this mail has nowhere
			// to go.
			Assert.True(new SmtpSending("me", "a@x.org", "postmaster", "Hello").Send("127.0.0.1", port));
			Assert.True(new SmtpSending("me", "c@x.org", "b@localhost", "Hello").Send("127.0.0.1", port));
			Assert.Equal("c@x.org", Take(mails).MailFromReversePath);
		}
		finally
		{
			proxy.Stop();
			relay.Stop();
		}
	}

	[Theory]
	[InlineData(false, "EHLO x|MAIL FROM:<a@x.org>|RCPT TO:<b@y.org>|DATA|Hi\r\n.|QUIT", "220 250 250 250 354 250 221")]
	[InlineData(false, "HELO x|HELO x|QUIT", "220 500 554 221")]
	[InlineData(false, "EHLO x|RCPT TO:<b@y.org>|QUIT", "220 250 503 221")]
	[InlineData(true, "QUIT", "554 221")]
	public void ReceivingAnswersEachStep(bool autoreject, string commands, string codes)
	{
		SmtpServer server = new SmtpServer(new SmtpProperties { port = FreePort(), autoreject = autoreject }, 1, 1);
		server.Start();
		try
		{
			// Splitting on '|' gives one command per reply. "Hi\r\n." goes out in one write as the
			// data line and the ending dot, and the single 250 that follows it is read.
			Assert.Equal(codes, Talk(server.port, commands.Split('|')));
		}
		finally
		{
			server.Stop();
		}
	}

	[Fact]
	public void SendingReadsMultiLineReplies()
	{
		TcpListener peer = new TcpListener(IPAddress.Loopback, 0);
		peer.Start();
		Task<string> received = Task.Run(() =>
		{
			using (TcpClient client = peer.AcceptTcpClient())
			{
				StreamReader reader = new StreamReader(client.GetStream());
				StreamWriter writer = new StreamWriter(client.GetStream()) { NewLine = "\r\n", AutoFlush = true };
				// A '-' after the code marks a continuation line, so the sender must read on to
				// the line with a space.
				writer.WriteLine("220-peer\r\n220 ready");
				reader.ReadLine();
				writer.WriteLine("250-peer\r\n250-SIZE 1000\r\n250 HELP");
				string lines = "";
				// These replies answer MAIL FROM, RCPT TO and DATA, and each command is recorded.
				foreach (string reply in new[] { "250 OK", "250 OK", "354 go" })
				{
					lines += reader.ReadLine() + "|";
					writer.WriteLine(reply);
				}
				// Collects the data lines up to the lone dot, so the two-line body appears as
				// "Hi|there|".
				for (string line; (line = reader.ReadLine()) != "."; )
					lines += line + "|";
				writer.WriteLine("250 OK");
				// Reads QUIT.
				reader.ReadLine();
				writer.WriteLine("221 bye");
				// waits for the sender to hang up
				reader.ReadLine();
				return lines;
			}
		});
		try
		{
			Assert.True(new SmtpSending("me", "a@x.org", "b@y.org", "Hi\r\nthere").Send("127.0.0.1", ((IPEndPoint)peer.LocalEndpoint).Port));
			Assert.True(received.Wait(10000));
			Assert.Equal("MAIL FROM:<a@x.org>|RCPT TO:<b@y.org>|DATA|Hi|there|", received.Result);
		}
		finally
		{
			peer.Stop();
		}
	}

	[Fact]
	public void SendingFailsWhenTheNextHopHangsUp()
	{
		TcpListener peer = new TcpListener(IPAddress.Loopback, 0);
		peer.Start();
		// The peer accepts and closes at once, so Send finds the stream ended while waiting for
		// the greeting.
		Task.Run(() => peer.AcceptTcpClient().Close());
		try
		{
			// The failure surfaces as a thrown IOException rather than a false result.
			Assert.Throws<IOException>(() => new SmtpSending("me", "a@x.org", "b@y.org", "Hi").Send("127.0.0.1", ((IPEndPoint)peer.LocalEndpoint).Port));
		}
		finally
		{
			peer.Stop();
		}
	}

	[Fact]
	public void QueueEnqueueBlocksWhileFull()
	{
		CPQueue queue = new CPQueue(1);
		queue.Enqueue("a");
		ManualResetEvent added = new ManualResetEvent(false);
		new Thread(() => { queue.Enqueue("b"); added.Set(); }).Start();
		// With capacity 1 and one item queued, the second Enqueue must still be blocked after 300
		// ms.
		Assert.False(added.WaitOne(300));
		Assert.Equal("a", queue.Dequeue());
		Assert.True(added.WaitOne(10000));
		Assert.Equal("b", queue.Dequeue());
	}

	// several producers and consumers at once: each item comes out once
	[Fact]
	public void QueueHandsOnEachItemOnceUnderConcurrentUse()
	{
		CPQueue queue = new CPQueue(8);
		ConcurrentBag<int> taken = new ConcurrentBag<int>();
		// Four producers enqueue disjoint ranges of 20000 numbers, and four consumers each take
		// 20000, so all 80000 must pass through the eight-item queue. LongRunning gives each task
		// its own thread, so tasks blocked in the queue do not hold up the others.
		Task[] tasks = Enumerable.Range(0, 4).Select(p => Task.Factory.StartNew(() =>
		{
			for (int i = 0; i < 20000; i++)
				queue.Enqueue(p * 20000 + i);
		}, TaskCreationOptions.LongRunning)).Concat(Enumerable.Range(0, 4).Select(c => Task.Factory.StartNew(() =>
		{
			for (int i = 0; i < 20000; i++)
				taken.Add((int)queue.Dequeue());
		}, TaskCreationOptions.LongRunning))).ToArray();
		Assert.True(Task.WaitAll(tasks, 20000), "items were lost");
		// Sorting and comparing with 0 to 79999 fails on any lost or duplicated item.
		Assert.Equal(Enumerable.Range(0, 80000), taken.OrderBy(i => i));
	}
}
