/*
 * Tests the decoder's login and HTTP tunnelling in three ways: against the stub camera process,
 * against a loopback peer that scripts its replies, and by calling the digest helper directly.
 * Each test creates its own camera or server and decoder in using declarations, so the process or
 * listener and the decoder are disposed when the test returns.
 */
using ClassLibraryUno;
using ClassLibraryUnoUWP;
using System;
using Xunit;

namespace Tests
{
    public class AuthenticationTests
    {
        [Fact]
        public void PlaysH264OverTheHTTPTunnel()
        {
            using var camera = new Camera();
            using var decoder = Camera.Start(camera.Url("/h264"), TransportProtocol.eHTTP);
            Camera.AssertRenders(decoder, 20);
            // Rendered samples alone would not show which transport carried them, so the test also
            // checks the log line for the tunnel's GET side.
            Assert.Contains("GET channel established.", decoder.debugLogger.GetLog());
        }

        [Fact]
        public void PlaysADigestProtectedCameraAndRefusesAWrongPassword()
        {
            using var camera = new Camera("admin secret digest");
            // The first decoder is disposed at the end of this block, before the second one
            // starts, so the two sessions never overlap.
            using (var decoder = Camera.Start(camera.Url("/h264"), TransportProtocol.eTCP, "admin", "secret"))
            {
                Camera.AssertRenders(decoder, 10);
            }
            using (var decoder = Camera.Start(camera.Url("/h264"), TransportProtocol.eTCP, "admin", "wrong"))
            {
                // The status has to match the whole text. The actual status is passed as the
                // message so a failure shows what was reported instead.
                Assert.True(Camera.WaitFor(() => decoder.sStatus == "Authentication failed: the camera refused the user name or password."), decoder.sStatus);
            }
        }

        [Fact]
        public void ComputesTheDigestOfRFC2617()
        {
            var header = new DigestAuthenticationHeader("Digest realm=\"testrealm@host.com\", qop=\"auth,auth-int\", nonce=\"dcd98b7102dd2f0e8b11d0f600bfb0c093\", opaque=\"5ccc069c403ebaf9f0171e9517f40e41\"");
            // The nonce count 1 must appear as eight hex digits (00000001). Only the path of the
            // URI goes into uri=. Of the offered qop list "auth,auth-int", the helper answers with
            // qop=auth.
            string sLine = Utility.DigestAuthHeader("Mufasa", "Circle Of Life", header, 1, new Uri("http://www.nowhere.org/dir/index.html"), "GET", "0a4f113b");
            Assert.Contains("uri=\"/dir/index.html\", qop=auth, nc=00000001, cnonce=\"0a4f113b\", response=\"6629fae49393a05397450978507c4ef1\", opaque=\"5ccc069c403ebaf9f0171e9517f40e41\"", sLine);
            Assert.StartsWith("Authorization: Digest username=\"Mufasa\", realm=\"testrealm@host.com\"", sLine);
        }

        [Fact]
        public void RepeatsATunnelGETRefusedWith401WithCredentials()
        {
            // Requests other than GET get a null answer, so nothing is written back to the POST
            // side. A GET without an Authorization header gets a 401 with a digest challenge, and
            // a GET with one gets 200.
            using var server = new LoopbackServer(sRequest => !sRequest.StartsWith("GET") ? null : sRequest.Contains("Authorization:") ?
                "HTTP/1.0 200 OK\r\n\r\n" : "HTTP/1.0 401 Unauthorized\r\nWWW-Authenticate: Digest realm=\"cam\", nonce=\"n1\"\r\n\r\n");
            using var decoder = Camera.Start("rtsp://127.0.0.1:" + server.iPort + "/cam", TransportProtocol.eHTTP, "admin", "secret");
            // Waits for the tunnel's POST before looking at what was sent.
            Assert.True(Camera.WaitFor(() => server.Requests.Contains("POST /cam HTTP/1.0")), server.Requests);
            // Splitting on "GET /cam" gives the text before the first GET, then the first GET,
            // then the repeated GET at index 2. That repeat must answer realm "cam" and nonce "n1"
            // with the user name.
            Assert.Contains("Authorization: Digest username=\"admin\", realm=\"cam\", nonce=\"n1\", uri=\"/cam\"", server.Requests.Split("GET /cam")[2]);
            Assert.Contains("Accept: application/x-rtsp-tunnelled", server.Requests);
        }
    }
}
