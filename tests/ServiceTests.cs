/*
 * Tests that drive the service's pipe reading, pipe writing and API requests over real named pipe
 * pairs. Requests go to an HttpListener started by LicenceApiStub at the ApiUrl setting, which
 * answers every request with the refusal JSON. Connect builds a connected pair under a unique
 * name, and ReadAll closes the server end so that the client can read and parse everything the
 * service wrote. The last test stops the listener to force a failed request and restarts it in
 * finally, which is why parallel runs are disabled.
 */
using IxleZa;
using Stubs;
using System;
using System.Configuration;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

// Un test arrête le stand-in de l'API : pas d'exécution en parallèle
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class ServiceTests
    {
        /// <summary>
        /// This is the exact body LicenceApiStub writes, so any field expected to carry the API
        /// answer must equal it.
        /// </summary>
        private const string Refusal = "{\"msg_type\":\"Error\"}";

        // Le service comme Windows le démarre (sous Mono la boucle de la pipe s'arrête aussitôt)
        private class TestService : Service1
        {
            public TestService()
            {
                // Each test builds the service through this constructor, so OnStart and then
                // OnStop have both run before any method under test is called.
                OnStart(new string[0]);
                OnStop();
            }
        }

        /// <summary>
        /// Static, so the listener starts once when ServiceTests is first used and all tests share
        /// it; the no-listener test reassigns it after restarting.
        /// </summary>
        private static HttpListener _licenceApi = LicenceApiStub.Start(ConfigurationManager.AppSettings["ApiUrl"]);

        // Paire de pipes sans PipeSecurity, que Mono refuse
        private static NamedPipeClientStream Connect(out NamedPipeServerStream server)
        {
            // A fresh GUID keeps each pair apart from pipes opened by other tests, and the server
            // accepts a single instance.
            string name = "BadgPipeTest" + Guid.NewGuid().ToString("N");
            server = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            var client = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
            // The wait starts before Connect so the server is already listening; Connect gives up
            // after 5000 ms.
            Task connection = server.WaitForConnectionAsync();
            client.Connect(5000);
            connection.Wait();
            return client;
        }

        // Ce que le client lit une fois la pipe fermée par le service
        private static Md_Message_Dictionnary ReadAll(NamedPipeClientStream client, NamedPipeServerStream server)
        {
            // Disposing the server end lets ReadToEnd reach end of stream; without it the read
            // would block.
            server.Dispose();
            return new Md_Message_Dictionnary(new StreamReader(client).ReadToEnd());
        }

        [Fact]
        public async Task ReadMessageFromPipe_ReadsMessageLongerThanBuffer()
        {
            // 1500 padding characters push the message past a single read, as the test name
            // requires.
            string pad = new string('x', 1500);
            using (NamedPipeClientStream client = Connect(out NamedPipeServerStream server))
            using (server)
            {
                byte[] message = Encoding.UTF8.GetBytes("{\"Action\":2,\"Pad\":\"" + pad + "\"}");
                client.Write(message, 0, message.Length);
                client.Flush();

                // Action is a JSON number, so it is read back as its text "2" and then parsed.
                Md_Message_Dictionnary read = await new TestService().ReadMessageFromPipeAsync(server, CancellationToken.None);

                Assert.True(read.TryGetValueAsString("Action", out string action));
                Assert.Equal(2, int.Parse(action));
                Assert.True(read.TryGetValueAsString("Pad", out string readPad));
                Assert.Equal(pad, readPad);

                // Message reçu en deux morceaux
                Task<Md_Message_Dictionnary> reading = new TestService().ReadMessageFromPipeAsync(server, CancellationToken.None);
                // The first 10 bytes arrive alone and the rest 200 ms later, so the reader must
                // wait for the whole message rather than parse the first chunk.
                client.Write(message, 0, 10);
                client.Flush();
                await Task.Delay(200);
                client.Write(message, 10, message.Length - 10);
                client.Flush();
                Assert.Equal(pad, (await reading)["Pad"]);

                // Message de 1024 octets exactement, accolade et guillemet dans une chaîne : rien d'autre n'arrive
                message = Encoding.UTF8.GetBytes("{\"Key\":\"a{\\\"\",\"Pad\":\"" + pad.Substring(0, 1001) + "\"}");
                // 21 bytes of opening text, 1001 padding bytes and the closing quote and brace
                // make exactly 1024 bytes; the brace and escaped quote inside the Key string must
                // not be taken for the end of the object.
                client.Write(message, 0, message.Length);
                client.Flush();
                reading = new TestService().ReadMessageFromPipeAsync(server, CancellationToken.None);
                // WhenAny against a 5000 ms delay turns a reader that keeps waiting for more bytes
                // into a failed assertion instead of a hang.
                Assert.Same(reading, await Task.WhenAny(reading, Task.Delay(5000)));
                // The JSON escape decodes to a plain quote, so Key reads back as a{".
                Assert.Equal("a{\"", reading.Result["Key"]);
            }
        }

        [Fact]
        public async Task WriteMessageFromPipe_ClientReadsDictionary()
        {
            string text = new string('y', 3000);
            using (NamedPipeClientStream client = Connect(out NamedPipeServerStream server))
            {
                // The client parses what was written with Md_Message_Dictionnary, so the response
                // must be one complete JSON object with the 3000-character value intact.
                await new TestService().WriteMessageToPipeAsync(new Md_Response_Dictionnary { { "CheckStatus", "true" }, { "OrderRead", text } }, server, CancellationToken.None);

                Md_Message_Dictionnary read = ReadAll(client, server);

                Assert.Equal("true", read["CheckStatus"]);
                Assert.Equal(text, read["OrderRead"]);
            }
        }

        [Fact]
        public async Task AskAuthApi_WritesSendAuthWithRefusal()
        {
            using (NamedPipeClientStream client = Connect(out NamedPipeServerStream server))
            {
                // Because the listener refuses, the test expects a SendAuth response that carries
                // the posted JSON containing AskAccess and the raw refusal body.
                await new TestService().AskAuthApi(CancellationToken.None, server);

                Md_Message_Dictionnary read = ReadAll(client, server);

                Assert.Equal("SendAuth", read["GetToSend"]);
                Assert.Contains("\"AskAccess\"", (string)read["JsonSendAPI"]);
                Assert.Equal(Refusal, read["JsonGetAPI"]);
            }
        }

        [Fact]
        public async Task AskOldDLLApi_WritesSendLibrary()
        {
            using (NamedPipeClientStream client = Connect(out NamedPipeServerStream server))
            {
                await new TestService().AskOldDLLApi(CancellationToken.None, server);

                Md_Message_Dictionnary read = ReadAll(client, server);

                Assert.Equal("SendLibrary", read["GetToSend"]);
                // After a refusal the test expects a SendLibrary response without any
                // C_Message_EC5 entry.
                Assert.False(read.ContainsKey("C_Message_EC5"));
            }
        }

        [Fact]
        public async Task VerifAskServiceApi_ReturnsRefusal()
        {
            // JsonSendAPI holds the dictionary serialized by JsonConvert, and JsonGetAPI holds the
            // raw body returned by AskServiceApi called without a token.
            Md_Response_Dictionnary response = await Utils.VerifAskServiceApi(new Md_Dictionnary { { "AskAccess", "" }, { "Authorization", "" } });

            Assert.Equal("{\"AskAccess\":\"\",\"Authorization\":\"\"}", response["JsonSendAPI"]);
            Assert.Equal(Refusal, response["JsonGetAPI"]);
        }

        [Fact]
        public async Task AskServiceApi_NoListener_ReturnsEmptyAndLogs()
        {
            string logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Service1.log");
            // The length is taken before the call, or 0 when the log does not exist yet, so the
            // final check only needs the file to have grown.
            long logLength = File.Exists(logPath) ? new FileInfo(logPath).Length : 0;

            // Plus rien n'écoute à l'adresse ApiUrl
            _licenceApi.Stop();
            try
            {
                // With nothing listening, SendAsync throws; AskServiceApi catches the exception,
                // logs it and returns "". Token "T" also takes the Bearer header branch.
                Assert.Equal("", await Utils.AskServiceApi(new Md_Dictionnary { { "AskAccess", "B12" } }, new IxleZa.Authorization { Token = "T" }));
            }
            finally
            {
                // The listener restarts in finally, so later tests still find one even if the
                // assertion above fails.
                _licenceApi = LicenceApiStub.Start(ConfigurationManager.AppSettings["ApiUrl"]);
            }

            // Log appends a line on both the error-status path and the exception path, so any
            // growth shows the failure was logged.
            Assert.True(new FileInfo(logPath).Length > logLength);
        }
    }
}
