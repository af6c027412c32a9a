namespace Evletia.CommLib.HttpLib
{
	/// <summary>
	/// This enum specifically defines the differing content types that can
	/// be sent to the web server in an HTTP POST. Although the HTTP POST
	/// mechanism is in a standard format, the content of the POST request
	/// can vary. These identifiers are used within the HTTP POST headers.
	/// </summary>
	public enum PostModeContent
	{
		/// <summary>
		/// Entirely Name-Value Pair driven. Typically common
		/// for any POST requests from forms (modulo file-upload
		/// forms).
		/// </summary>
		Application_WWWFormURLEncoded = 0,
		/// <summary>
		/// Mixture of Name-Value pairs and raw data contents.
		/// Typically any form that contains a file upload as part
		/// of the form submit (eg use this for testing ASP pages
		/// which accept uploads).
		/// </summary>
		Multipart_FormData = 1,
		/// <summary>
		/// Page content is in Xml. Known to be used by Web services.
		/// </summary>
		Text_Xml = 2,
		/// <summary>
		/// Page content is in HTML.
		/// </summary>
		Text_Html = 3,
		/// <summary>
		/// The content type is neither Name-Value driven and the
		/// content is not a well known text/HTML content. An example
		/// use for this would be when you need to transmit a raw
		/// image (eg upload a photo or thumbnail to a server). This
		/// is an unusual case for a HTTP POST, however is needed by
		/// some applications.
		/// </summary>
		Other = 4
	}
}
