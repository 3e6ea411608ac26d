using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using IS;

namespace QuanoLia
{
    /// <summary>
    /// Conversa com o servidor de licenças (<see cref="ConfiguracaoLicenciamento.UrlServidor"/>).
    /// </summary>
    /// <remarks>
    /// Cada pedido é feito pelo programa Ponte (QuanoLia.Ponte.exe, ao lado desta DLL): o pedido vai em JSON pela
    /// entrada padrão e a resposta crua volta em JSON pela saída padrão. O pedido ao servidor é um POST em JSON
    /// (<c>chave, pc, nomeDoPc, versao</c>); a resposta é JSON (<c>sucesso, codigo, mensagem, licenca,
    /// versaoMaisNova, urlDownload, dias</c>).
    /// Nunca lança por falta de rede: prazo esgotado, falha de conexão, redirecionamento ou resposta ilegível viram
    /// <see cref="RespostaDoServidor.SemConexao"/>.
    /// </remarks>
    public static class ClienteServidorDeLicencas
    {
        /// <summary>Prazo de cada pedido, em segundos.</summary>
        private const int TimeoutSegundos = 20;

        /// <summary>Ativa a chave neste computador.</summary>
        public static Task<RespostaDoServidor> AtivarAsync(string chave)
        {
            return PedirAsync("ativar", Pedido(chave));
        }

        /// <summary>Pede o teste gratuito para este computador.</summary>
        public static Task<RespostaDoServidor> IniciarTesteAsync()
        {
            return PedirAsync("teste", Pedido(null));
        }

        /// <summary>Pede uma licença nova para a mesma chave.</summary>
        public static Task<RespostaDoServidor> RenovarAsync(string chave)
        {
            return PedirAsync("renovar", Pedido(chave));
        }

        /// <summary>Libera a chave deste computador.</summary>
        public static Task<RespostaDoServidor> DesativarAsync(string chave)
        {
            return PedirAsync("desativar", Pedido(chave));
        }

        /// <summary>Publica no site o painel da produção (o JSON vai como está, no campo <c>painel</c>).</summary>
        public static Task<RespostaDoServidor> PublicarPainelAsync(string json)
        {
            Dictionary<string, object> pedido = Pedido(null);
            pedido["painel"] = json;
            return PedirAsync("painel", pedido);
        }

        /// <summary>Quantos dias de teste o servidor dá a este computador; <c>null</c> sem resposta.</summary>
        public static Task<int?> ObterDiasTesteAsync()
        {
            return Task.Run(() =>
            {
                string falha;
                Dictionary<string, object> dados = Chamar("teste/dias", Pedido(null), out falha);
                object dias;
                if (dados == null || !dados.TryGetValue("dias", out dias) || dias == null)
                {
                    return (int?)null;
                }
                try { return (int?)Convert.ToInt32(dias, CultureInfo.InvariantCulture); }
                catch (Exception) { return null; }
            });
        }

        private static Dictionary<string, object> Pedido(string chave)
        {
            return new Dictionary<string, object>
            {
                { "chave", chave },
                { "pc", ImpressaoDigitalDoPc.Hash },
                { "nomeDoPc", ImpressaoDigitalDoPc.NomeDoPc },
                { "versao", InfoDaVersao.Numero },
            };
        }

        private static Task<RespostaDoServidor> PedirAsync(string caminho, Dictionary<string, object> pedido)
        {
            return Task.Run(() =>
            {
                string falha;
                Dictionary<string, object> dados = Chamar(caminho, pedido, out falha);
                if (dados == null)
                {
                    return new RespostaDoServidor
                    {
                        Sucesso = false,
                        SemConexao = true,
                        Codigo = "SemConexao",
                        Mensagem = "Sem conexão com o servidor de licenças (" + falha + "). Nada foi alterado."
                    };
                }

                bool sucesso;
                return new RespostaDoServidor
                {
                    Sucesso = bool.TryParse(ArquivoDeLicenca.Texto(dados, "sucesso"), out sucesso) && sucesso,
                    Codigo = ArquivoDeLicenca.Texto(dados, "codigo"),
                    Mensagem = ArquivoDeLicenca.Texto(dados, "mensagem"),
                    Licenca = ArquivoDeLicenca.Texto(dados, "licenca"),
                    VersaoMaisNova = ArquivoDeLicenca.Texto(dados, "versaoMaisNova"),
                    UrlDownload = ArquivoDeLicenca.Texto(dados, "urlDownload"),
                };
            });
        }

        /// <summary>Faz o pedido pela Ponte e devolve o JSON da resposta; <c>null</c> (com o motivo em <paramref name="falha"/>) quando o servidor não respondeu de forma legível.</summary>
        private static Dictionary<string, object> Chamar(string caminho, Dictionary<string, object> pedido, out string falha)
        {
            try
            {
                var json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                var pedidoDaPonte = new Dictionary<string, object>
                {
                    { "url", ConfiguracaoLicenciamento.UrlServidor.TrimEnd('/') + "/" + caminho },
                    { "metodo", "POST" },
                    { "corpoBase64", Convert.ToBase64String(Encoding.UTF8.GetBytes(json.Serialize(pedido))) },
                    { "tipoConteudo", "application/json; charset=utf-8" },
                    { "timeoutSegundos", TimeoutSegundos },
                };

                string saida = ExecutarPonte(json.Serialize(pedidoDaPonte));
                if (saida == null)
                {
                    falha = "a Ponte não respondeu";
                    return null;
                }

                var resposta = json.Deserialize<Dictionary<string, object>>(saida);
                if (ArquivoDeLicenca.Texto(resposta, "resultado") != "ok")
                {
                    // timeout, erroConexao and erroInterno: the request did not get an answer.
                    falha = ArquivoDeLicenca.Texto(resposta, "mensagem") ?? ArquivoDeLicenca.Texto(resposta, "resultado");
                    return null;
                }

                int status = Convert.ToInt32(resposta["status"], CultureInfo.InvariantCulture);
                if (status >= 300 && status < 400)
                {
                    // A redirect usually means a captive portal or proxy page, not the licence
                    // server, so it is treated as no connection.
                    falha = "redirecionado para " + (ArquivoDeLicenca.Texto(resposta, "location") ?? "outro endereço");
                    return null;
                }

                string corpo = Encoding.UTF8.GetString(Convert.FromBase64String(ArquivoDeLicenca.Texto(resposta, "corpoBase64") ?? string.Empty));
                Dictionary<string, object> dados = null;
                try { dados = json.Deserialize<Dictionary<string, object>>(corpo); }
                catch (Exception) { }
                if (dados == null)
                {
                    falha = "resposta ilegível, HTTP " + status;
                    return null;
                }

                falha = null;
                return dados;
            }
            catch (Exception erro)
            {
                falha = erro.Message;
                return null;
            }
        }

        /// <summary>Roda a Ponte com o pedido na entrada e devolve o que ela escreveu; <c>null</c> se passar do prazo.</summary>
        private static string ExecutarPonte(string pedido)
        {
            // CodeBase is where the DLL was loaded from even when the host runs a shadow copy of it,
            // and the Ponte sits beside the original.
            string pasta = Path.GetDirectoryName(new Uri(typeof(ClienteServidorDeLicencas).Assembly.CodeBase).LocalPath);
            var info = new ProcessStartInfo(Path.Combine(pasta, "QuanoLia.Ponte.exe"))
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                StandardOutputEncoding = new UTF8Encoding(false),
            };

            using (Process ponte = Process.Start(info))
            {
                Task<string> leitura = ponte.StandardOutput.ReadToEndAsync();
                using (var entrada = new StreamWriter(ponte.StandardInput.BaseStream, new UTF8Encoding(false)))
                {
                    entrada.Write(pedido);
                }

                // The Ponte has its own timeout; the extra margin covers its start-up.
                if (!leitura.Wait(TimeSpan.FromSeconds(TimeoutSegundos + 15)))
                {
                    try { ponte.Kill(); } catch (Exception) { }
                    return null;
                }
                ponte.WaitForExit(5000);
                return leitura.Result;
            }
        }
    }
}
