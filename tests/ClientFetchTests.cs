using System;
using System.IO;
using Xunit;

namespace ObbeDor
{
    public sealed class ClientFetchTests
    {
        internal const string Url = "https://updates.example/downloads/clients/zenrezo-client.zip";

        [Fact]
        public void ProbeGivesTheServedLengthAndAToken()
        {
            string token;
            long size = ClientFetch.Probe(Url, out token);
            Assert.True(size > 1024 * 1024);
            Assert.NotEqual("", token);
        }
    }
}
