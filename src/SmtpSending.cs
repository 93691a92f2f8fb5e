/*
 * Delivers one mail as an SMTP client. `Send` opens a TCP connection and runs the greeting, EHLO,
 * MAIL FROM, RCPT TO, DATA and QUIT steps in fixed order. Each step writes one command and checks
 * the reply prefix through `CheckAnswer`. The first mismatch sends QUIT and makes `Send` return
 * false, and a closed connection throws `IOException`.
 */
using System;
using System.IO;
using System.Net.Sockets;

public class SmtpSending
{
	// transaction content
	private readonly string myhost;
	private readonly string mailfrom;
	/// <summary>
	/// Null or empty means MAIL FROM is sent without a parameter part.
	/// </summary>
	private readonly string mailfromparams;
	private readonly string rcpto;
	private readonly string rcptoparams;
	private readonly string data;

	// constructor
	public SmtpSending(string myhost, string mailfrom, string mailfromparams, string rcpto, string rcptoparams, string data)
	{
		this.myhost = myhost;
		this.mailfrom = mailfrom;
		this.mailfromparams = mailfromparams;
		this.rcpto = rcpto;
		this.rcptoparams = rcptoparams;
		this.data = data;
	}

	// constructor
	public SmtpSending(string myhost, string mailfrom, string rcpto, string data):this(myhost, mailfrom, null, rcpto, null, data)
	{ }

	// go
	public bool Send(string host, int port)
	{
		// create TCP-Connection to host on port, closed when done
		using (TcpClient client = new TcpClient(host, port))
		{
			Stream stream = client.GetStream();
			StreamReader reader = new StreamReader(stream);
			StreamWriter writer = new StreamWriter(stream);

			// read 220
			if (!CheckAnswer(reader, writer, "220"))
				return false;

			// procress ehlo, mailfrom, rcpto, data
			if (!ProcessEhlo(reader, writer))
				return false;
			if (!ProcessMailFrom(reader, writer))
				return false;
			if (!ProcessRcpTo(reader, writer))
				return false;
			if (!ProcessData(reader, writer))
				return false;
			// The QUIT reply decides the result even though the mail was already accepted.
			return ProcessQuit(reader, writer);
		}
	}

	// send message
	private void SendMessage(StreamWriter writer, string msg)
	{
		// Writes CRLF explicitly so the line ending does not depend on the writer's `NewLine`.
		// `Flush` pushes the command out before the reply is read.
		writer.Write(msg + "\r\n");
		writer.Flush();
	}

	// check answer
	private bool CheckAnswer(StreamReader reader, StreamWriter writer, string begins)
	{
		string rlf = reader.ReadLine();
		// Continuation lines of a multi-line reply have '-' as their fourth character and are
		// skipped. For "250-mx", "250-SIZE", "250 HELP", only "250 HELP" is checked.
		while (rlf != null && rlf.Length > 3 && rlf[3] == '-')
			rlf = reader.ReadLine();
		if (rlf == null)
			throw new IOException("Connection closed.");
		// Only the prefix is compared, so "250 OK" matches "250".
		if (!rlf.StartsWith(begins))
		{
			// The QUIT reply is not read here. The connection closes when `Send` disposes the
			// client.
			SendMessage(writer, "QUIT");
			return false;
		}
		return true;
	}

	// quit
	private bool ProcessQuit(StreamReader reader, StreamWriter writer)
	{
		SendMessage(writer, "QUIT");
		return CheckAnswer(reader, writer, "221");
	}

	// ehlo
	private bool ProcessEhlo(StreamReader reader, StreamWriter writer)
	{
		SendMessage(writer, "EHLO " + myhost);
		return CheckAnswer(reader, writer, "250");
	}

	// mailfrom
	private bool ProcessMailFrom(StreamReader reader, StreamWriter writer)
	{
		string msg;

		msg = "MAIL FROM:<" + mailfrom + ">";

		// For example, mailfrom "a@b" with params "SIZE=10" gives "MAIL FROM:<a@b> <SIZE=10>".
		if (mailfromparams != null && mailfromparams.Length>0)
			msg = msg + " <" + mailfromparams + ">";

		SendMessage(writer, msg);
		return CheckAnswer(reader, writer, "250");
	}

	// rcpto
	private bool ProcessRcpTo(StreamReader reader, StreamWriter writer)
	{
		string msg;

		msg = "RCPT TO:<" + rcpto + ">";

		if (rcptoparams != null && rcptoparams.Length > 0)
			msg = msg + " <" + rcptoparams + ">";
		
		SendMessage(writer, msg);
		return CheckAnswer(reader, writer, "250");
	}

	// data
	private bool ProcessData(StreamReader reader, StreamWriter writer)
	{
		SendMessage(writer, "DATA");
		if (!CheckAnswer(reader, writer, "354"))
			return false;
		// `SmtpReceiving.Data` drops the final CRLF and dot. This line adds them back, and
		// `SendMessage` adds the last CRLF, which gives the "\r\n.\r\n" terminator.
		SendMessage(writer, data + "\r\n.");
		return CheckAnswer(reader, writer, "250");
	}
}
