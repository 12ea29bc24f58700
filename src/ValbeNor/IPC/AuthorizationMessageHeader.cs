/*
 * Defines a WCF message header that carries a passcode blob as one element named "PassCodeBlob".
 * The header is named after the class, "AuthorizationMessageHeader", and its namespace adds "NS"
 * to that name. MustUnderstand is false, so a receiver that does not know the header can ignore
 * it.
 */
using System;
using System.ServiceModel.Channels;
using System.Xml;

namespace MellaTor.ValbeNor.IPC
{
	[Serializable]
	public class AuthorizationMessageHeader : MessageHeader
	{
		public const string BlobKeyName = "PassCodeBlob";

		public AuthorizationMessageHeader()
		{
		}

		public AuthorizationMessageHeader(string pcBlob)
		{
			PassCodeBlob = pcBlob;
		}

		public override bool IsReferenceParameter
		{
			get
			{
				return false;
			}
		}

		public override bool MustUnderstand
		{
			get
			{
				return false;
			}
		}

		public override string Name
		{
			get
			{
				return typeof(AuthorizationMessageHeader).Name;
			}
		}

		public override string Namespace
		{
			get
			{
				return Name + "NS";
			}
		}

		protected override void OnWriteHeaderContents(XmlDictionaryWriter writer, MessageVersion messageVersion)
		{
			 writer.WriteElementString(BlobKeyName, PassCodeBlob);
		}

		public string PassCodeBlob { get; set; }
	}
}
