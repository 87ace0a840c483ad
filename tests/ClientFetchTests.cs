/*
 * Checks ClientFetch against the archive at Launcher.Url, taking a full WebClient download as the
 * expected bytes. It covers Probe's length and token, a save stopped and then resumed, and a
 * leftover part that carries another token.
 */
using System.IO;
using System.Net;
using Xunit;

namespace ObbeDor
{
    public sealed class ClientFetchTests
    {
        [Fact]
        public void ProbeGivesTheServedLengthAndAToken()
        {
            string token;
            Assert.Equal(Served().Length, ClientFetch.Probe(Launcher.Url, out token));
            Assert.NotEqual("", token);
        }

        [Fact]
        public void AStoppedSaveResumesWhereItStopped()
        {
            string zip = Path.Combine(Launcher.TempFolder(), "zenrezo-client.zip");
            string token;
            long size = ClientFetch.Probe(Launcher.Url, out token);
            bool halt = false;
            // The first progress report sets halt, so the stop callback ends this save after its
            // first chunk and leaves only part files.
            ClientFetch.Save(Launcher.Url, size, zip, token, delegate(long got, long all) { halt = true; },
                delegate() { return halt; });
            Assert.False(File.Exists(zip));
            Assert.True(File.Exists(zip + ".part.map"));
            long first = 0;
            ClientFetch.Save(Launcher.Url, size, zip, token,
                delegate(long got, long all) { first = first == 0 ? got : first; }, delegate() { return false; });
            Assert.True(first >= 2 * 1024 * 1024, "the second run began at the start");
            Assert.Equal(Served(), File.ReadAllBytes(zip));
            Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(zip), "*.part*"));
            Assert.True(ClientFetch.Fresh(zip, size, token));
            Assert.False(ClientFetch.Fresh(zip, size, "\"another\""));
        }

        [Fact]
        public void APartOfAnotherArchiveIsDownloadedAnew()
        {
            string zip = Path.Combine(Launcher.TempFolder(), "zenrezo-client.zip");
            // A 100-byte part whose map names a token unlike the served one; the save must still
            // produce the exact served bytes.
            File.WriteAllBytes(zip + ".part", new byte[100]);
            File.WriteAllText(zip + ".part.map", "\"another\"\n100");
            string token;
            long size = ClientFetch.Probe(Launcher.Url, out token);
            ClientFetch.Save(Launcher.Url, size, zip, token, delegate(long got, long all) { },
                delegate() { return false; });
            Assert.Equal(Served(), File.ReadAllBytes(zip));
        }

        static byte[] Served()
        {
            using (WebClient client = new WebClient())
            {
                return client.DownloadData(Launcher.Url);
            }
        }
    }
}
