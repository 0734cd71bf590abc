/*
 * Start-up tests launch the program with different environment variables through RunningProgram.
 * They check the lines it prints, the port serving the WSDL, the exit on an unparsable port, and
 * that TLS mode with an auth key passes only calls that carry the key. The TLS test makes a
 * throwaway self-signed certificate with the openssl command and points mono's HttpListener at it
 * through XDG_CONFIG_HOME. It then posts hand-built SOAP envelopes so the SessionId header can be
 * left out or set to any value.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace XProtectBridge.Tests
{
    public class StartTests
    {
        [Fact]
        public void DefaultStartPrintsVersionsAndGuidAndServesTheWsdlOnPort9117()
        {
            // A null value unsets XPBS_WEB_PORT, so the program falls back to its default port
            // 9117.
            using (var program = new RunningProgram(new Dictionary<string, string> { { "XPBS_WEB_PORT", null } }))
            {
                // Output ends at the running line, so this counts two version lines, the APP_GUID
                // line and the running line.
                Assert.Equal(4, program.Output.Count);
                Assert.All(program.Output.GetRange(0, 2), line => Assert.StartsWith("VideoOS.Platform.dll: ", line));
                Assert.Equal("APP_GUID:2e929631-fca4-40bd-8be3-7e0d363835b3", program.Output[2]);
                Assert.Equal("running: http://localhost:9117/", program.Output[3]);
                // The WSDL served under ?wsdl must describe the LoginBasic operation.
                Assert.Contains("<wsdl:operation name=\"LoginBasic\">", new WebClient().DownloadString("http://localhost:9117/?wsdl"));
            }
        }

        [Fact]
        public void DynamicPortServesOnThePortThatItPrints()
        {
            using (var program = new RunningProgram())
            {
                // Any port number is accepted, as long as the WSDL is served at the printed
                // address.
                Assert.Matches("^http://localhost:[0-9]+/$", program.BaseAddress);
                Assert.Contains("wsdl:definitions", new WebClient().DownloadString(program.BaseAddress + "?wsdl"));
            }
        }

        [Fact]
        public void InvalidPortWritesUriFormatExceptionAndExitsWith1()
        {
            using (var program = new RunningProgram(new Dictionary<string, string> { { "XPBS_WEB_PORT", "abc" } }))
            {
                // The constructor has already returned, because standard output closed without a
                // running line. The process must then exit within 30 seconds with code 1, and its
                // error output must name the exception and the bad port text.
                Assert.True(program.Process.WaitForExit(30000));
                Assert.Equal(1, program.Process.ExitCode);
                string error = program.Process.StandardError.ReadToEnd();
                Assert.Contains("System.UriFormatException", error);
                Assert.Contains("specified :abc", error);
            }
        }

        [Fact]
        public void HttpsLetsOnlyCallsWithTheKeyThroughAndKeepsRunning()
        {
            // Port 0 lets the system pick a free port. The listener is stopped at once so the
            // program can bind that port, whose number also names the folder and certificate
            // files.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // mono's HttpListener takes the certificate for the port from $XDG_CONFIG_HOME/.mono/httplistener
            string config = Path.Combine(Path.GetTempPath(), "xpbs-tls-" + port);
            string dir = Path.Combine(config, ".mono", "httplistener");
            Directory.CreateDirectory(dir);
            // Self-signed certificate for localhost with an unencrypted RSA key, valid for two
            // days.
            OpenSsl("req -x509 -newkey rsa:2048 -nodes -days 2 -subj /CN=localhost -keyout " + dir + "/key.pem -out " + dir + "/cert.pem");
            // The certificate in DER form and the key in PVK form without a password, each named
            // after the port, as mono's listener reads them.
            OpenSsl("x509 -in " + dir + "/cert.pem -outform DER -out " + dir + "/" + port + ".cer");
            OpenSsl("rsa -in " + dir + "/key.pem -outform PVK -pvk-none -out " + dir + "/" + port + ".pvk");
            // Accepts any server certificate for all later web requests in this test process, so
            // the self-signed one passes.
            ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => true;

            // TLS on, expected key "key-1", the freed port, and the folder holding the
            // certificate.
            var environment = new Dictionary<string, string> { { "XPBS_USE_TLS", "true" }, { "XPBS_AUTH_KEY", "key-1" }, { "XPBS_WEB_PORT", port.ToString() }, { "XDG_CONFIG_HOME", config } };
            using (var program = new RunningProgram(environment))
            {
                Assert.Equal("https://localhost:" + port + "/", program.BaseAddress);
                // A missing header and a wrong key both get HTTP 401, while the right key gets a
                // normal response; the process must still be running after the refusals.
                Assert.Equal("Unauthorized", GetConfiguration(program.BaseAddress, ""));
                Assert.Equal("Unauthorized", GetConfiguration(program.BaseAddress, "<SessionId xmlns=\"http://tempuri.org/\">key-2</SessionId>"));
                Assert.Contains("GetConfigurationResponse", GetConfiguration(program.BaseAddress, "<SessionId xmlns=\"http://tempuri.org/\">key-1</SessionId>"));
                Assert.False(program.Process.HasExited);
            }
            // Removes the certificate folder once the program has been disposed.
            Directory.Delete(config, true);
        }

        // the answer's body, or its HTTP status where the call fails
        private static string GetConfiguration(string address, string header)
        {
            var client = new WebClient();
            // SOAP 1.1 over basic HTTP needs a text/xml content type and a quoted SOAPAction
            // naming the contract operation.
            client.Headers["Content-Type"] = "text/xml; charset=utf-8";
            client.Headers["SOAPAction"] = "\"http://tempuri.org/IMIPService/GetConfiguration\"";
            try
            {
                return client.UploadString(address, "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Header>" + header
                    + "</s:Header><s:Body><GetConfiguration xmlns=\"http://tempuri.org/\"/></s:Body></s:Envelope>");
            }
            catch (WebException e) when (e.Response != null)
            {
                // Only failures that carry an HTTP response are turned into a status name such as
                // "Unauthorized"; connection errors still throw.
                return ((HttpWebResponse)e.Response).StatusCode.ToString();
            }
        }

        private static void OpenSsl(string arguments)
        {
            // Standard error is redirected and read to the end before waiting, which keeps
            // openssl's progress messages out of the test output; any non-zero exit fails the
            // test.
            var openssl = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("openssl", arguments) { UseShellExecute = false, RedirectStandardError = true });
            openssl.StandardError.ReadToEnd();
            openssl.WaitForExit();
            Assert.Equal(0, openssl.ExitCode);
        }
    }
}
