// STAND-IN: o servidor de licenças do kit não existe aqui. Este é um servidor HTTP pequeno, só em 127.0.0.1,
// que entende os pedidos de QuanoLia.ClienteServidorDeLicencas (POST em JSON: chave, pc, nomeDoPc, versao)
// e RECUSA todos: não tem chave, licença nem teste para dar, e nada do que responde libera um módulo.
//   ativar -> ChaveInvalida · teste -> TesteEncerrado · teste/dias -> sem dias · renovar/desativar -> ChaveInvalida
//   painel -> PcNaoAtivado · outro caminho -> 404 · corpo que não é JSON -> 400 PedidoInvalido
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace ServidorDeLicencas
{
    /// <summary>
    /// O servidor de licenças de mentira: escuta em <c>http://127.0.0.1:porta/</c> e recusa todo pedido.
    /// </summary>
    public sealed class ServidorQueRecusa : IDisposable
    {
        private readonly HttpListener _ouvinte = new HttpListener();

        /// <summary>O endereço base (com a barra no fim) para pôr em ConfiguracaoLicenciamento.UrlServidor.</summary>
        public string Endereco { get; }

        /// <summary>Quantos pedidos chegaram.</summary>
        public int Pedidos { get; private set; }

        public ServidorQueRecusa(int porta)
        {
            Endereco = "http://127.0.0.1:" + porta + "/";
            _ouvinte.Prefixes.Add(Endereco);
            _ouvinte.Start();
            Task.Run(Atender);
        }

        private async Task Atender()
        {
            while (_ouvinte.IsListening)
            {
                HttpListenerContext contexto;
                try { contexto = await _ouvinte.GetContextAsync().ConfigureAwait(false); }
                catch (Exception) { return; }   // parado
                try { Responder(contexto); }
                catch (Exception) { }
                finally { try { contexto.Response.Close(); } catch (Exception) { } }
            }
        }

        private void Responder(HttpListenerContext contexto)
        {
            Pedidos++;
            string corpo;
            using (var leitor = new StreamReader(contexto.Request.InputStream, Encoding.UTF8))
            {
                corpo = leitor.ReadToEnd();
            }

            Dictionary<string, object> pedido = null;
            try { pedido = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(corpo); }
            catch (Exception) { }

            string caminho = contexto.Request.Url.AbsolutePath.Trim('/');
            int status = 403;
            string codigo, mensagem;
            if (pedido == null || contexto.Request.HttpMethod != "POST")
            {
                status = 400;
                codigo = "PedidoInvalido";
                mensagem = "O pedido precisa ser um POST com um objeto JSON.";
            }
            else
            {
                object chave;
                pedido.TryGetValue("chave", out chave);
                switch (caminho)
                {
                    case "ativar":
                    case "renovar":
                    case "desativar":
                        codigo = "ChaveInvalida";
                        mensagem = chave == null
                            ? "Nenhuma chave informada."
                            : "A chave " + chave + " não está cadastrada.";
                        break;
                    case "teste":
                        codigo = "TesteEncerrado";
                        mensagem = "Não há teste gratuito disponível para este computador.";
                        break;
                    case "teste/dias":
                        codigo = "SemTeste";
                        mensagem = "Não há teste gratuito disponível.";
                        break;
                    case "painel":
                        codigo = "PcNaoAtivado";
                        mensagem = "Este computador não tem licença ativada para publicar o painel.";
                        break;
                    default:
                        status = 404;
                        codigo = "Desconhecido";
                        mensagem = "Caminho desconhecido: /" + caminho;
                        break;
                }
            }

            string json = new JavaScriptSerializer().Serialize(new Dictionary<string, object>
            {
                { "sucesso", false },
                { "codigo", codigo },
                { "mensagem", mensagem },
            });
            byte[] bytes = new UTF8Encoding(false).GetBytes(json);
            contexto.Response.StatusCode = status;
            contexto.Response.ContentType = "application/json; charset=utf-8";
            contexto.Response.ContentLength64 = bytes.Length;
            contexto.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        public void Dispose()
        {
            try { _ouvinte.Stop(); _ouvinte.Close(); } catch (Exception) { }
        }
    }
}
