/*
 * Carries one HTTP exchange over standard streams. Main reads all of standard input, deserializes
 * it into a loosely typed dictionary and blocks on ExecutarAsync. ExecutarAsync builds and sends
 * the request and fills a result dictionary. Whatever dictionary comes back, or the error entries
 * Main writes itself, is serialized to standard output in a single write. Texto and Inteiro let
 * request fields be missing or of any JSON type without throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace QuanoLia.Ponte
{
    // Ponte HTTP: lê da entrada padrão um pedido em JSON, envia-o sem seguir
    // redirecionamentos e devolve na saída padrão a resposta CRUA, sem validar
    // nem traduzir protocolo:
    //
    //   entrada: { url, metodo, corpoBase64?, tipoConteudo?, cabecalhos?,
    //              timeoutSegundos? }
    //   saída:   { resultado:"ok", status, motivo, location, corpoBase64 }
    //            { resultado:"timeout", mensagem }     — sem resposta no prazo
    //            { resultado:"erroConexao", mensagem } — falha de rede
    //            { resultado:"erroInterno", mensagem } — pedido não processado
    static class Program
    {
        static int Main()
        {
            var saida = new Dictionary<string, object>();
            try
            {
                // The bitwise OR adds TLS 1.2 while keeping whatever protocols are already
                // enabled, and it runs before any connection is opened.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;

                string json;
                using (var leitor = new StreamReader(Console.OpenStandardInput(),
                          new UTF8Encoding(false)))
                {
                    json = leitor.ReadToEnd();
                }
                // The length limit is raised so large base64 bodies are not rejected. Malformed
                // JSON throws here and is reported below as erroInterno.
                var req = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }
                    .Deserialize<Dictionary<string, object>>(json);

                // GetAwaiter().GetResult() rethrows the original exception rather than an
                // AggregateException, so the catch reports its real type name.
                saida = ExecutarAsync(req).GetAwaiter().GetResult();
            }
            catch (Exception e)
            {
                // The assignment above only happens on success, so this writes into the empty
                // dictionary created first, and the output holds just these two keys.
                saida["resultado"] = "erroInterno";
                saida["mensagem"] = e.GetType().Name + ": " + e.Message;
            }

            var resposta = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(saida);
            // No byte-order mark is written, so the caller receives bare JSON.
            using (var escritor = new StreamWriter(Console.OpenStandardOutput(),
                      new UTF8Encoding(false)))
            {
                escritor.Write(resposta);
            }
            // The exit code is 0 in every outcome, so callers must read resultado to tell success
            // from failure.
            return 0;
        }

        static async Task<Dictionary<string, object>> ExecutarAsync(Dictionary<string, object> req)
        {
            var saida = new Dictionary<string, object>();

            string metodo = Texto(req, "metodo") ?? "GET";
            string url = Texto(req, "url");
            // Missing or unconvertible values fall back to 60 seconds. A zero or negative value is
            // refused by HttpClient's Timeout and ends as erroInterno.
            int timeout = Inteiro(req, "timeoutSegundos", 60);

            // With redirects disabled, a 3xx comes back as-is, which is why location is reported.
            using (var handler = new HttpClientHandler { AllowAutoRedirect = false })
            using (var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(timeout) })
            using (var mensagem = new HttpRequestMessage(new HttpMethod(metodo), url))
            {
                object cabs;
                // Only a JSON object deserializes to this dictionary type, and any other shape is
                // ignored.
                if (req.TryGetValue("cabecalhos", out cabs) &&
                    cabs is Dictionary<string, object>)
                {
                    foreach (var par in (Dictionary<string, object>)cabs)
                    {
                        // Content headers such as Content-Type are refused on request headers and
                        // dropped without error, so the content type must come from tipoConteudo.
                        mensagem.Headers.TryAddWithoutValidation(par.Key, Convert.ToString(par.Value));
                    }
                }

                string corpoBase64 = Texto(req, "corpoBase64");
                // An empty or missing body sends no content. Invalid base64 throws
                // FormatException, which propagates to Main as erroInterno.
                if (!string.IsNullOrEmpty(corpoBase64))
                {
                    var conteudo = new ByteArrayContent(Convert.FromBase64String(corpoBase64));
                    string tipo = Texto(req, "tipoConteudo");
                    if (!string.IsNullOrEmpty(tipo))
                    {
                        // A malformed media type makes Parse throw, which also ends as
                        // erroInterno.
                        conteudo.Headers.ContentType =
                            System.Net.Http.Headers.MediaTypeHeaderValue.Parse(tipo);
                    }
                    mensagem.Content = conteudo;
                }

                try
                {
                    using (HttpResponseMessage resposta =
                               await http.SendAsync(mensagem).ConfigureAwait(false))
                    {
                        byte[] bytes = resposta.Content != null
                            ? await resposta.Content.ReadAsByteArrayAsync().ConfigureAwait(false)
                            : new byte[0];

                        saida["resultado"] = "ok";
                        // This is the numeric code, for example 302 for a redirect that was not
                        // followed.
                        saida["status"] = (int)resposta.StatusCode;
                        saida["motivo"] = resposta.ReasonPhrase;
                        // When the header is absent, null is stored and serialized as JSON null.
                        saida["location"] = resposta.Headers.Location != null
                            ? resposta.Headers.Location.ToString()
                            : null;
                        saida["corpoBase64"] = Convert.ToBase64String(bytes);
                    }
                }
                catch (TaskCanceledException)
                {
                    // HttpClient signals its own timeout as TaskCanceledException, so any
                    // cancellation here is reported as a timeout.
                    saida["resultado"] = "timeout";
                    saida["mensagem"] = "Sem resposta em " + timeout + " s.";
                }
                catch (HttpRequestException e)
                {
                    saida["resultado"] = "erroConexao";
                    // The inner exception's message is preferred when one exists. Other exception
                    // types escape to Main.
                    saida["mensagem"] = e.InnerException != null
                        ? e.InnerException.Message
                        : e.Message;
                }
            }
            return saida;
        }

        static string Texto(Dictionary<string, object> d, string chave)
        {
            object v;
            if (d == null || !d.TryGetValue(chave, out v) || v == null) return null;
            // Any non-null value is stringified, so a JSON number 5 becomes "5".
            return Convert.ToString(v);
        }

        static int Inteiro(Dictionary<string, object> d, string chave, int padrao)
        {
            object v;
            if (d != null && d.TryGetValue(chave, out v) && v != null)
            {
                // Both "45" and 45 yield 45, and any conversion failure falls through to padrao.
                try { return Convert.ToInt32(v); }
                catch (Exception) { }
            }
            return padrao;
        }
    }
}
