using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Web.Script.Serialization;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace QuanoLia
{
    /// <summary>
    /// Lê o texto de uma licença e confere a assinatura.
    /// </summary>
    /// <remarks>
    /// Forma do texto (JSON):
    /// <c>{ "conteudo": Base64 do JSON da licença em UTF-8, "assinatura": Base64 da assinatura Ed25519 desses bytes }</c>.
    /// O JSON da licença traz <c>chave, pc, titular, ehTeste, ehAssinatura, emitidaEm, concessaoAte, validaAte,
    /// atualizacoesAte, modulos</c>, com as datas em UTC (<c>yyyy-MM-ddTHH:mm:ssZ</c>).
    /// </remarks>
    public static class ArquivoDeLicenca
    {
        /// <summary>Lê e confere a licença com as chaves públicas desta versão; <c>null</c> se vazia, malformada ou com assinatura que não bate.</summary>
        public static ConteudoLicenca LerVerificado(string texto)
        {
            return LerVerificado(texto, ConfiguracaoLicenciamento.ChavesPublicas);
        }

        /// <summary>Lê e confere a licença com as chaves informadas (basta uma conferir); <c>null</c> se não der.</summary>
        public static ConteudoLicenca LerVerificado(string texto, params string[] chavesPublicas)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(texto))
                {
                    return null;
                }

                var envelope = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(texto);
                string conteudo = Texto(envelope, "conteudo");
                string assinatura = Texto(envelope, "assinatura");
                if (string.IsNullOrEmpty(conteudo) || string.IsNullOrEmpty(assinatura))
                {
                    return null;
                }

                byte[] dados = Convert.FromBase64String(conteudo);
                byte[] bytesDaAssinatura = Convert.FromBase64String(assinatura);

                // Nothing inside the licence is read before the signature is known to be good.
                bool conferiu = false;
                foreach (string chave in chavesPublicas ?? new string[0])
                {
                    Ed25519PublicKeyParameters publica = ChavePublica(chave);
                    if (publica == null) continue;
                    var verificador = new Ed25519Signer();
                    verificador.Init(false, publica);
                    verificador.BlockUpdate(dados, 0, dados.Length);
                    if (verificador.VerifySignature(bytesDaAssinatura))
                    {
                        conferiu = true;
                        break;
                    }
                }
                if (!conferiu)
                {
                    return null;
                }

                var campos = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(dados));
                DateTime? emitidaEm = Instante(Texto(campos, "emitidaEm"));
                DateTime? concessaoAte = Instante(Texto(campos, "concessaoAte"));
                string pc = Texto(campos, "pc");
                // A licence without its computer or its dates cannot be checked, so it counts as
                // malformed.
                if (string.IsNullOrEmpty(pc) || !emitidaEm.HasValue || !concessaoAte.HasValue)
                {
                    return null;
                }

                var licenca = new ConteudoLicenca
                {
                    Chave = Texto(campos, "chave"),
                    Pc = pc,
                    Titular = Texto(campos, "titular"),
                    EhTeste = Sim(Texto(campos, "ehTeste")),
                    EhAssinatura = Sim(Texto(campos, "ehAssinatura")),
                    EmitidaEm = emitidaEm.Value,
                    ConcessaoAte = concessaoAte.Value,
                    ValidaAte = Instante(Texto(campos, "validaAte")),
                    AtualizacoesAte = Instante(Texto(campos, "atualizacoesAte")),
                };

                object modulos;
                if (campos.TryGetValue("modulos", out modulos) && modulos is IEnumerable && !(modulos is string))
                {
                    foreach (object modulo in (IEnumerable)modulos)
                    {
                        if (modulo != null) licenca.Modulos.Add(Convert.ToString(modulo, CultureInfo.InvariantCulture));
                    }
                }
                return licenca;
            }
            catch (Exception)
            {
                // Base64 or JSON that cannot be read is a malformed licence.
                return null;
            }
        }

        /// <summary>Um instante gravado em UTC (<c>yyyy-MM-ddTHH:mm:ssZ</c>); <c>null</c> se vazio ou ilegível.</summary>
        public static DateTime? Instante(string texto)
        {
            DateTime instante;
            if (!string.IsNullOrWhiteSpace(texto) &&
                DateTime.TryParse(texto, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out instante))
            {
                return instante;
            }
            return null;
        }

        /// <summary>O valor de um campo como texto; <c>null</c> se o campo não existir ou for nulo.</summary>
        public static string Texto(Dictionary<string, object> dados, string chave)
        {
            object valor;
            if (dados == null || !dados.TryGetValue(chave, out valor) || valor == null) return null;
            return Convert.ToString(valor, CultureInfo.InvariantCulture);
        }

        /// <summary>A chave pública Ed25519 em Base64; <c>null</c> se não tiver 32 bytes.</summary>
        internal static Ed25519PublicKeyParameters ChavePublica(string base64)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(base64)) return null;
                byte[] bytes = Convert.FromBase64String(base64);
                return bytes.Length == Ed25519PublicKeyParameters.KeySize ? new Ed25519PublicKeyParameters(bytes, 0) : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static bool Sim(string texto)
        {
            bool valor;
            return bool.TryParse(texto, out valor) && valor;
        }
    }
}
