/*
 * Checks SHA-256 hashing and verification in FileUtils, IniFile writing and deleting at the ini
 * path that ServiceTests also uses, and NetworkUtils choosing a free TCP port.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace ElraNex.Tests
{
    public class UtilsTests
    {
        [Fact]
        public void Sha256IsLowercaseHexAndVerifiedInAnyCase()
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, "abc", Encoding.ASCII);
            const string hash = "ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad";

            Assert.Equal(hash, FileUtils.ComputeSHA256Checksum(path));
            // Verification must match the digest whatever the case of its hex letters.
            Assert.True(FileUtils.VerifySHA256Checksum(path, hash.ToUpperInvariant()));
            // A wrong digest gives false, not an exception.
            Assert.False(FileUtils.VerifySHA256Checksum(path, new string('0', 64)));
            File.Delete(path);
        }

        [Fact]
        public void IniFileIsReplacedWithThePortThenDeleted()
        {
            IniFile.WriteListeningPort(65535);
            // The second write must replace the whole file, so only port 80 remains.
            IniFile.WriteListeningPort(80);

            Assert.Equal(new[] { "[server]", "ListeningPort=80" }, File.ReadAllLines(ServiceTests.IniPath));
            Assert.True(IniFile.IsExists());
            IniFile.Delete();
            Assert.False(IniFile.IsExists());
            // Deleting a missing file is not an error.
            IniFile.Delete();
        }

        [Fact]
        public void FreeTcpPortCanBeBoundOnLoopback()
        {
            int port = NetworkUtils.GetFreeTcpPort();

            // Binding on loopback shows the port was free at that moment.
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            listener.Stop();
            Assert.NotEqual(0, port);
        }
    }
}
