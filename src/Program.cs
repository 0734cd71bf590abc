/*
 * Runs the service as a console process: it prints the SDK assembly versions and its own assembly
 * GUID, initializes the SDK, and builds a WCF host on localhost whose scheme follows XPBS_USE_TLS
 * and whose port follows XPBS_WEB_PORT. The host stays open until a line arrives on standard
 * input, then it is closed before the SDK logout. Any exception, caught in Main or unhandled
 * elsewhere, is written to standard error and ends the process with exit code 1.
 */
using System;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Description;

using System.Reflection;
using System.Linq;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Net.Sockets;

namespace XProtectBridge
{
    class Program
    {
        /// <summary>
        /// The static constructor runs before Main, so the handler is in place for exceptions that
        /// no code catches, on any thread.
        /// </summary>
        static Program()
        {
            AppDomain.CurrentDomain.UnhandledException += (x, y) => DumpException(y.ExceptionObject as Exception, 1);
        }

        static void Main(string[] args)
        {
            try
            {
                printVersions();
                printCurrentAssemblyAppGuid();
                // Initialize comes before the host is built and opened, since the service
                // operations use the SDK environment.
                VideoOS.Platform.SDK.Environment.Initialize();
                ServiceHost host = GetHost();
                host.Open();
                Console.WriteLine("running: " + host.BaseAddresses.First());
                // Blocks until the launching process writes a line or closes standard input,
                // either of which starts shutdown.
                Console.ReadLine();
                host.Close();
                // Logging out after host.Close means no new requests arrive while the SDK session
                // ends.
                MIPService.close();
            }
            catch (Exception ex)
            {
                DumpException(ex, 1);
            }
        }

        private static void printVersions(){
            printVersion(typeof(VideoOS.Platform.ConfigItem).Assembly);
            printVersion(typeof(VideoOS.Platform.SDK.Environment).Assembly);
        }

        private static void printVersion(Assembly assembly)
        {
            var fileVersionInfo = FileVersionInfo.GetVersionInfo(assembly.Location);
            Console.WriteLine(fileVersionInfo.OriginalFilename + ": " + fileVersionInfo.ProductVersion);
        }

        private static void printCurrentAssemblyAppGuid()
        {
            string guidString = "";
            object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(GuidAttribute), false);
            if (attributes.Any())
            {
                // With no GuidAttribute on the assembly, the line is printed with nothing after
                // the colon.
                guidString = (attributes.First() as GuidAttribute).Value;
            }
            Console.WriteLine("APP_GUID:" + guidString);
        }

        private static ServiceHost GetHost()
        {
            int tcpPort = GetTcpPort();
            String use_tls = System.Environment.GetEnvironmentVariable("XPBS_USE_TLS"); // initial process launching XPBS should set this

            string baseUri = "";

            // Only the exact text "true" selects HTTPS; MIPServiceBehavior runs the same test to
            // decide whether the key header is required, so both stay in step.
            if ("true".Equals(use_tls))
            {
                // HTTPS
                baseUri = "https://localhost:" + tcpPort + "/";
            }
            else
            {
                // Unsecured HTTP
                baseUri = "http://localhost:" + tcpPort + "/";
            }

            ServiceHost host = new ServiceHost(typeof(MIPService), new Uri(baseUri));
            ServiceMetadataBehavior metadataRestBehavior = new ServiceMetadataBehavior();
            metadataRestBehavior.HttpGetEnabled = true;

            // if HTTPS requested
            if ("true".Equals(use_tls))
            {
                // HTTPS gets an explicit endpoint with transport security and no client credential
                // type, leaving access control to the SessionId header check.
                BasicHttpBinding binding = new BasicHttpBinding();
                binding.Security.Mode = BasicHttpSecurityMode.Transport;
                binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.None;
                ContractDescription contract = ContractDescription.GetContract(typeof(IMIPService), typeof(MIPService));
                EndpointAddress endpointAddress = new EndpointAddress(baseUri);
                ServiceEndpoint se = new ServiceEndpoint(contract, binding, endpointAddress);
                host.Description.Endpoints.Add(se);

                // Metadata is then served over HTTPS at the base address, and plain HTTP metadata
                // is switched off.
                metadataRestBehavior.HttpGetEnabled = false;
                metadataRestBehavior.HttpsGetEnabled = true;
                metadataRestBehavior.HttpsGetUrl = new Uri(baseUri);
            }

            // Each behavior is removed by type before the add because the collection allows one
            // entry per type, and the service attribute has already put a MIPServiceBehavior
            // there.
            host.Description.Behaviors.Remove(typeof(ServiceMetadataBehavior));
            host.Description.Behaviors.Add(metadataRestBehavior);

            host.Description.Behaviors.Remove(typeof(MIPServiceBehavior));
            host.Description.Behaviors.Add(new MIPServiceBehavior());

            host.Description.Behaviors.Remove(typeof(ServiceDebugBehavior));
            // Exception details are included in fault replies sent to clients.
            host.Description.Behaviors.Add(new ServiceDebugBehavior() { IncludeExceptionDetailInFaults = true });
            return host;
        }

        private static int GetTcpPort()
        {
            String webPort = System.Environment.GetEnvironmentVariable("XPBS_WEB_PORT");
            int port;
            int retValue;

            // Unset gives 9117; "dynamic" binds loopback port 0 so the system picks a free port,
            // which is read and released; any other value must parse and then be bindable.
            if (webPort != null)
            {
                if (webPort.Equals("dynamic"))
                {
                    TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
                    listener.Start();
                    port = ((IPEndPoint)listener.LocalEndpoint).Port;
                    listener.Stop();
                    return port;
                }
                else
                {
                    // "0" passes this range check and, through the bind below, ends up as a
                    // system-chosen port just like "dynamic", while "70000" or "abc" throw.
                    if (!Int32.TryParse(webPort, out port) || port < 0 || port > 65535)
                    {
                        throw new UriFormatException("Invalid port or port range (valid range 1 to 65535) specified :" + webPort);
                    }

                    try
                    {
                        // The brief bind tests that the port is free; a port in use makes Start
                        // throw, which ends start-up through Main's catch.
                        TcpListener listener = new TcpListener(IPAddress.Loopback, port);
                        listener.Start();
                        port = ((IPEndPoint)listener.LocalEndpoint).Port;
                        listener.Stop();
                        retValue = port;
                    }
                    catch (Exception ex)
                    {
                        throw ex;
                    }
                }
            }
            else
            {
                retValue = 9117;
            }
            return retValue;
        }

        // Writes exception stack trace to standard error
        private static void DumpException(Exception e, int exitCode)
        {
            Console.Error.WriteLine(e.GetType());
            Console.Error.WriteLine(e.Message);
            // With a debugger attached the stack trace is printed too, and the process waits for a
            // line before exiting so the output stays visible.
            if (Debugger.IsAttached)
            {
                Console.Error.WriteLine(e.StackTrace);
                Console.ReadLine();
            }
            System.Environment.Exit(exitCode);
        }
    }
}
