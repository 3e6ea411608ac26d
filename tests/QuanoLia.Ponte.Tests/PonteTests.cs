/*
 * Starts the built Ponte executable once per request, writes a JSON request to its stdin and
 * parses its stdout as JSON, with a one-request local HTTP listener as the server. The tests cover
 * three cases: a POST answered with a status and a base64 body, a 302 reported rather than
 * followed, and a closed port reported as a connection error.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Xunit;

namespace QuanoLia.Ponte.Tests
{
    // Runs the built Ponte as its caller does: a JSON request on stdin, the JSON answer on stdout.
    public class PonteTests
    {
        /// <summary>
        /// Asks the system for a free loopback port by binding to port 0, then releases it so the
        /// test can use it.
        /// </summary>
        static int PortaLivre()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int porta = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return porta;
        }

        static Dictionary<string, object> Executar(Dictionary<string, object> pedido)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "QuanoLia.Ponte.exe");
            var info = new ProcessStartInfo(exe)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            using (var p = Process.Start(info))
            {
                // The request is written as UTF-8 without a BOM; closing stdin gives the process
                // end of input.
                var entrada = new StreamWriter(p.StandardInput.BaseStream, new UTF8Encoding(false));
                entrada.Write(new JavaScriptSerializer().Serialize(pedido));
                entrada.Close();
                // Stdout is read to the end before waiting, so a full pipe cannot stall the child;
                // the wait is capped at 60 seconds.
                string saida = p.StandardOutput.ReadToEnd();
                Assert.True(p.WaitForExit(60000));
                return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(saida);
            }
        }

        /// <summary>
        /// Serves exactly one request on a background task and then closes the response. Exceptions
        /// are swallowed, including a GetContext failure once the listener is disposed by the
        /// caller's using block.
        /// </summary>
        static HttpListener Servidor(int porta, Action<HttpListenerContext> responder)
        {
            var s = new HttpListener();
            s.Prefixes.Add("http://127.0.0.1:" + porta + "/");
            s.Start();
            Task.Run(() =>
            {
                try { var ctx = s.GetContext(); responder(ctx); ctx.Response.Close(); }
                catch (Exception) { }
            });
            return s;
        }

        [Fact]
        public void RespostaSimples_TrazStatusECorpo()
        {
            int porta = PortaLivre();
            string recebido = null;
            using (Servidor(porta, ctx =>
            {
                recebido = ctx.Request.HttpMethod + " " + new StreamReader(ctx.Request.InputStream).ReadToEnd();
                byte[] b = Encoding.UTF8.GetBytes("{\"ok\":true}");
                ctx.Response.StatusCode = 201;
                ctx.Response.OutputStream.Write(b, 0, b.Length);
            }))
            {
                var r = Executar(new Dictionary<string, object>
                {
                    ["url"] = "http://127.0.0.1:" + porta + "/ativar",
                    ["metodo"] = "POST",
                    ["corpoBase64"] = Convert.ToBase64String(Encoding.UTF8.GetBytes("chave=1")),
                    ["tipoConteudo"] = "application/json",
                });
                Assert.Equal("ok", r["resultado"]);
                // JavaScriptSerializer turns the status into an int, which is why it compares
                // equal to 201.
                Assert.Equal(201, r["status"]);
                Assert.Equal("{\"ok\":true}", Encoding.UTF8.GetString(Convert.FromBase64String((string)r["corpoBase64"])));
                Assert.Equal("POST chave=1", recebido);
            }
        }

        [Fact]
        public void Redirecionamento_NaoESeguido()
        {
            int porta = PortaLivre();
            using (Servidor(porta, ctx =>
            {
                ctx.Response.StatusCode = 302;
                // The redirect target is port 1; the test expects this Location to come back
                // unchanged inside the answer.
                ctx.Response.RedirectLocation = "http://127.0.0.1:1/outro";
            }))
            {
                var r = Executar(new Dictionary<string, object> { ["url"] = "http://127.0.0.1:" + porta + "/" });
                Assert.Equal("ok", r["resultado"]);
                Assert.Equal(302, r["status"]);
                Assert.Equal("http://127.0.0.1:1/outro", r["location"]);
            }
        }

        [Fact]
        public void PortaFechada_DaErroConexao()
        {
            // Nothing listens on this freed port, so the connection fails, and timeoutSegundos
            // bounds the wait.
            var r = Executar(new Dictionary<string, object>
            {
                ["url"] = "http://127.0.0.1:" + PortaLivre() + "/",
                ["timeoutSegundos"] = 20,
            });
            Assert.Equal("erroConexao", r["resultado"]);
        }
    }
}
