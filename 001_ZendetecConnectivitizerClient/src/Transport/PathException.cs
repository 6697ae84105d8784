namespace Zendetec.Connectivitizer.Client.Transport;

/// <summary>
/// A path ended for a reason its peer or relay named; <see cref="ErrorCode"/> carries that
/// reason.
/// </summary>
public sealed class PathException(string errorCode, string message, Exception? innerException = null)
	: IOException(message, innerException)
{
	/// <summary>
	/// A protocol code such as PathErrorCodes.PathRefused or a relay's close description, kept
	/// apart from the readable message.
	/// </summary>
	public string ErrorCode { get; } = errorCode;
}
