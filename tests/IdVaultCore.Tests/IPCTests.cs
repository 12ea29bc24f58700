/*
 * Checks three IPC helpers in isolation: the session passcode, the tab-separated authentication
 * packet and a SOAP header that carries an authorization blob.
 */
using System.ServiceModel.Channels;
using MellaTor.ValbeNor.IPC;
using Xunit;

namespace IdVaultCore.Tests
{
    public class IPCTests
    {
        [Fact]
        public void SessionPasscodeIsTheSameForTheSameMachineAndSession()
        {
            string passcode = SessionPasscode.GetSessionPassword();

            Assert.Equal(passcode, SessionPasscode.GetSessionPassword());
            Assert.StartsWith(MellaTor.IdVaultCore.Utils.TrackingIDs.GetMachineGUID(), passcode);
            // Splitting into n+1 parts means 16 '~' separators, so the passcode has 17 fields.
            Assert.Equal(16, passcode.Split('~').Length - 1);
        }

        [Fact]
        public void AuthenticationPacketRoundTripsThroughItsTabSeparatedForm()
        {
            var packet = new IPCAuthenticationPacket { ProcessId = 42, ProcessName = "iexplore", SessionId = "s-1" };

            string text = IPCAuthenticationPacket.Serialize(packet);
            IPCAuthenticationPacket back = IPCAuthenticationPacket.DeSerialize(text);

            // Six tab-separated fields: id, handle, name, two more fields and session.
            // ProcessHandle and the two fields that were never set are written as -1.
            Assert.Equal("42\t-1\tiexplore\t-1\t-1\ts-1", text);
            Assert.Equal(42, back.ProcessId);
            Assert.Equal(-1, back.ProcessHandle);
            Assert.Equal("iexplore", back.ProcessName);
            Assert.Equal("s-1", back.SessionId);
            // An empty string yields null rather than a packet.
            Assert.Null(IPCAuthenticationPacket.DeSerialize(""));
        }

        [Fact]
        public void AuthorizationHeaderWritesItsBlobIntoTheMessage()
        {
            Message message = Message.CreateMessage(MessageVersion.Soap11, "action");
            message.Headers.Add(new AuthorizationMessageHeader("blob-123"));

            int index = message.Headers.FindHeader("AuthorizationMessageHeader", "AuthorizationMessageHeaderNS");
            // The reader starts on the header element, and ReadStartElement steps inside so the
            // element named BlobKeyName can be read.
            using (var reader = message.Headers.GetReaderAtHeader(index))
            {
                reader.ReadStartElement();
                Assert.Equal("blob-123", reader.ReadElementString(AuthorizationMessageHeader.BlobKeyName));
            }
        }
    }
}
