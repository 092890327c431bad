namespace Calbevia.DotNet.Extensions
{
	/// <summary>
	/// An HTTP.sys URL as it is registered, beside a form of it that parses as a URI.
	/// </summary>
	public class UriPair<TUri, TString>
	{
		public UriPair(TUri parsableUri, TString httpApiUri)
		{
			ParsableUri = parsableUri;
			HttpApiUri = httpApiUri;
		}

		/// <summary>
		/// The URL with its wildcard host replaced, so that it parses.
		/// </summary>
		public TUri ParsableUri { get; }

		/// <summary>
		/// The URL as HTTP.sys holds it.
		/// </summary>
		public TString HttpApiUri { get; }
	}
}
