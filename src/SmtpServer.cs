using System.Net.Sockets;

public class SmtpServer : TcpServer
{
	// server config
	private readonly SmtpProperties prop;

	// event for receiving clients
	public delegate void ReceivingHandler(SmtpReceiving recv);
	public event ReceivingHandler smtpReceived;

	// create instance
	public SmtpServer(SmtpProperties prop, int poolSize, int maxConn):base(prop.port, poolSize, maxConn, null)
	{
		this.prop = prop;
		// This is set here because the base constructor call cannot refer to this. It must be in
		// place before Start hands it to the accept workers.
		this.connhandler = new ConnectionHandler(this.HandleConnection);
	}

	// handling mail
	private void HandleConnection(TcpClient client)
	{
		// The whole SMTP session runs inside this constructor; the event fires afterwards with the
		// finished transaction.
		SmtpReceiving recv = new SmtpReceiving(client, prop);

		// event for receiving mail
		if (smtpReceived != null)
			smtpReceived(recv);
	}
}
