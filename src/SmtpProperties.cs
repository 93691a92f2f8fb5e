/// <summary>
/// Settings for the SMTP listener: port, greeting text, and reject-all mode.
/// </summary>
public class SmtpProperties
{
	/// <summary>
	/// The port the listener binds to; `Main` overrides it with --port.
	/// </summary>
	public int port = 25;
	/// <summary>
	/// Text sent after the 220 reply, or after 554 when autoreject is set.
	/// </summary>
	public string greetings = "";
	/// <summary>
	/// When true, each session gets 554 and then waits for QUIT, so no mail is accepted.
	/// </summary>
	public bool autoreject = false;
}
