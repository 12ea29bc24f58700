using System;
using System.Net;

namespace MellaTor.IdVaultCore.DomainName {
	/// <summary>
	/// Finds the registrable domain of an address: "https://www.amazon.com/x" gives "amazon.com",
	/// "http://shop.example.co.uk" gives "example.co.uk".
	/// </summary>
	public static class DomainName {
		static readonly string[] secondLevelLabels = { "co", "com", "net", "org", "gov", "edu", "ac", "ltd", "plc" };

		/// <summary>
		/// Returns an empty string for an address that has no host; an IP address or a one-label host
		/// is returned as it is.
		/// </summary>
		public static string GetDomainName(string url) {
			if (string.IsNullOrEmpty(url))
				return string.Empty;
			Uri uri;
			if (!Uri.TryCreate(url, UriKind.Absolute, out uri) && !Uri.TryCreate("http://" + url, UriKind.Absolute, out uri))
				return string.Empty;
			string host = uri.Host.ToLowerInvariant().TrimEnd('.');
			IPAddress address;
			if (host.Length == 0 || IPAddress.TryParse(host, out address))
				return host;
			string[] labels = host.Split('.');
			if (labels.Length < 2)
				return host;
			int count = 2;
			if (labels.Length > 2 && labels[labels.Length - 1].Length == 2 && Array.IndexOf(secondLevelLabels, labels[labels.Length - 2]) >= 0)
				count = 3;
			return string.Join(".", labels, labels.Length - count, count);
		}
	}
}
