/*
 * Event data for a URL being replaced by a new one, with a Cancel flag that a handler can set; the
 * hosts are parsed again from the strings each time they are read.
 */
using System;
namespace MellaTor.IdVaultCore.DomainName {
	public class DomainNameChangingEventArgs : EventArgs {
		string url;
		string newUrl;
		bool cancel;
		public string Url { get { return url; } }
		public string NewUrl { get { return newUrl; } }
		public string Host { get { return new Uri(url).Host; } }
		public string NewHost { get { return new Uri(newUrl).Host; } }
		public bool Cancel { get { return cancel; } set { cancel = value; } }
		public DomainNameChangingEventArgs(string url, string newUrl) {
			this.url = url;
			this.newUrl = newUrl;
		}
	}
}
