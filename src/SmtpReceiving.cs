using System;
using System.IO;
using System.Net.Sockets;

/// <summary>
/// Runs one complete server-side SMTP session inside its constructor and keeps the raw command
/// lines; the accessors parse them on demand and return null on any parse failure.
/// </summary>
public class SmtpReceiving
{
	private const string badsequence = "503 bad sequence of commands";
	private const string cmdnotrecognized = "500 command not recognized";

	private readonly SmtpProperties prop;

	// stream handling
	private StreamWriter writer;
	private StreamReader reader;

	// transaction content
	private string ehlo;
	private String mailfrom;
	private String rcpto;
	private String data;

	// transaction status: false = something wrong, true = success
	private bool isValid = true;

	// constructor
	public SmtpReceiving(TcpClient client, SmtpProperties prop)
	{
		this.prop = prop;

		// init to failed
		this.isValid = false;

		// create read/write channel
		NetworkStream stream = client.GetStream();
		stream.ReadTimeout = 300000; // 5 minutes, the server timeout of RFC 5321
		this.writer = new StreamWriter(stream);
		this.reader = new StreamReader(stream);

		// handle the protocol
		HandleProtocol();
	}

	//
	// public member funtions
	//

	// status of transaction
	public bool IsValid
	{
		get
		{
			return isValid;
		}
	}

	// ehlo host
	public string EhloHost
	{
		get
		{
			string rc;

			try
			{
				// Example: "EHLO client.example" gives "client.example".
				rc = ehlo.Split(' ')[1];
			}
			catch (Exception)
			{
				rc = null;
			}

			return rc;
		}
	}

	// mailfrom reversepath
	public string MailFromReversePath
	{
		get
		{
			string rc;

			try
			{
				rc = mailfrom.Split(new char[]{'<'})[1].Split(new char[]{'>'})[0];
			}
			catch (Exception)
			{
				rc = null;
			}

			return rc;
		}
	}

	// mailfrom parameters
	public string MailFromParameters
	{
		get
		{
			string rc;

			try
			{
				// This is the second angle-bracket group, the same form SmtpSending writes.
				rc = mailfrom.Split(new char[] { '<' })[2].Split(new char[] { '>' })[0];
			}
			catch (Exception)
			{
				rc = null;
			}

			return rc;
		}
	}


	// rcpto forwardpath
	public string RcpToForwardPath
	{
		get
		{
			string rc;

			try
			{
				rc = rcpto.Split(new char[]{'<'})[1].Split(new char[]{'>'})[0];
			}
			catch (Exception)
			{
				rc = null;
			}

			return rc;
		}
	}

	// rcpto forwardpath host
	public string RcpToForwardHost
	{
		get
		{
			string rc;

			try
			{
				rc = RcpToForwardPath.Split('@')[1];
			}
			catch (Exception)
			{
				rc = null;
			}

			return rc;
		}
	}


	// rcpto parameters
	public string RcpToParameters
	{
		get
		{
			string rc;

			try
			{
				rc = rcpto.Split(new char[] { '<' })[2].Split(new char[] { '>' })[0];
			}
			catch (Exception)
			{
				rc = null;
			}

			return rc;
		}
	}

	// data
	public string Data
	{
		get
		{
			string rc;

			try
			{
				// Example: "DATA\r\nHi\r\n.\r\n" becomes "Hi\r\n." after Substring and Trim, then
				// "Hi" once the last three characters are cut.
				rc = data.Substring(4).Trim(); // strip 'DATA '
				rc = rc.Substring(0, rc.Length-3);				
			}
			catch (Exception)
			{
				rc = null;
			}

			return rc;
		}
	}

	// handle smtp
	private void HandleProtocol()
	{
		// some autorejecting
		if (prop.autoreject)
		{
			// Rejected sessions still wait for QUIT, so the client gets a 221 reply.
			sendMessage("554", prop.greetings);
			processQuit();

			return;
		}

		// the protocol steps

		// 220
		sendMessage("220", prop.greetings);

		// ehlo
		if (!processEhlo())
			return;

		// mailfrom
		if (!processMailFrom())
			return;

		// rcpto
		if (!processRcpto())
			return;

		// data
		if (!processData())
			return;

		// quit
		if (!processQuit())
			return;

		// Only a session that passed every step, including a QUIT without stray commands, counts
		// as valid.
		isValid = true;
	}
	

	// send return code only
	private void sendMessage(string cmd)
	{
		sendMessage(cmd, "");
	}

	// send message and return code
	private void sendMessage(string cmd, string msg)
	{
		writer.WriteLine("{0} {1}", cmd, msg);
		writer.Flush();
	}

	// read a line, a closed connection ends the session
	private string readLine()
	{
		// Timeouts and closed connections surface as IOException, which abandons the whole session
		// from the constructor.
		string line = reader.ReadLine();
		if (line == null)
			throw new IOException("Connection closed.");
		return line;
	}

	// handling quit
	private bool processQuit()
	{
		// Any line other than QUIT gets 503 and marks the step failed; 221 is sent once QUIT
		// arrives.
		bool ret = true;

		// get and answer quit
		while (!readLine().ToUpper().Equals("QUIT"))
		{
			ret = false;
			sendMessage(badsequence);
		}

		// answer quit
		sendMessage("221", "see you.");

		return ret;
	}

	// handling ehlo
	private bool processEhlo()
	{
		// first read, will time out on fail
		ehlo = readLine();

		// check
		if (!ehlo.ToUpper().StartsWith("EHLO "))
		{
			// One wrong greeting is tolerated; a second one ends the session.
			sendMessage(cmdnotrecognized);

			// second read, will exit at timeout
			this.ehlo = readLine();
			if (!ehlo.ToUpper().StartsWith("EHLO "))
			{
				sendMessage("554", "wrong EHLO message");
				processQuit();
				return false;
			}
		}

		// answer ehlo
		sendMessage("250", "Hello "+ EhloHost +", give it to me baby!");

		return true;
	}

	// handling mailfrom
	private bool processMailFrom()
	{
		this.mailfrom = readLine();

		// check
		if (!mailfrom.ToUpper().StartsWith("MAIL FROM:"))
		{
			sendMessage(badsequence);
			processQuit();
			return false;
		}

		// answer mailfrom
		sendMessage("250", "OK");

		return true;
	}

		// handling rcpto
	private bool processRcpto()
	{
		this.rcpto = readLine();

		// check
		if (!rcpto.ToUpper().StartsWith("RCPT TO:"))
		{
			sendMessage(badsequence);
			processQuit();
			return false;
		}

		// answer rcpto
		sendMessage("250", "OK");

		return true;
	}

	// handling data
	private bool processData()
	{
		// A closed connection leaves just "\r\n" here, which fails the check; processQuit then
		// throws on its read.
		this.data = reader.ReadLine() + "\r\n";

		// check
		if (!data.ToUpper().StartsWith("DATA"))
		{
			sendMessage("503", "missing start sequence 'DATA <CR><LF>'");
			processQuit();
			return false;
		}

		// answer data
		sendMessage("354");

		// read data until .<CR><LF> is send
		while (!data.EndsWith("\r\n.\r\n"))
		{
			// The "\r\n" appended after DATA lets a lone "." on the next line end the loop with an
			// empty body.
			string line = reader.ReadLine();
			if (line == null)
				throw new IOException("Connection closed before end of data.");
			data = data + line + "\r\n";
		}

		// respond to final end signal
		sendMessage("250", "OK");

		return true;
	}
}
