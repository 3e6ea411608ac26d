using System;
using System.IO;
using IS;

namespace QuanoLia
{
    /// <summary>
    /// Onde ficam os arquivos de licença, qual é o servidor e com que chaves públicas as licenças são conferidas.
    /// </summary>
    /// <remarks>
    /// A pasta é a mesma para todos os add-ins do kit e todos os usuários do computador
    /// (CommonApplicationData\IS Studio). <see cref="PastaDados"/> e <see cref="UrlServidor"/> podem ser trocados
    /// antes do primeiro uso, para apontar para outra pasta ou outro servidor.
    /// </remarks>
    public static class ConfiguracaoLicenciamento
    {
        /// <summary>
        /// As chaves públicas (Ed25519, 32 bytes em Base64) das licenças; as mesmas que o
        /// <see cref="GerenciadorDeLicenca"/> entrega ao avaliador.
        /// </summary>
        internal static readonly string[] ChavesPublicas =
        {
            "AkW/vaOWrhfF/d0RkYzVD7QG01GjxG74t70icTijHDo=",
            "PDQntq+bvmHYM0/VhT/iJR7lVT3lcy8VqFs2474soos=",
        };

        /// <summary>True quando esta versão traz ao menos uma chave pública utilizável.</summary>
        public static bool ChavePublicaPreenchida
        {
            get
            {
                foreach (string chave in ChavesPublicas)
                {
                    if (ArquivoDeLicenca.ChavePublica(chave) != null) return true;
                }
                return false;
            }
        }

        /// <summary>A pasta das licenças, comum a todos os add-ins do kit.</summary>
        public static string PastaDados { get; set; } =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "IS Studio");

        /// <summary>A licença assinada deste computador, gravada como o servidor a mandou.</summary>
        public static string ArquivoLicenca
        {
            get { return Path.Combine(PastaDados, "licenca.json"); }
        }

        /// <summary>O estado da checagem (último "agora" visto, bloqueio, versão nova).</summary>
        public static string ArquivoEstado
        {
            get { return Path.Combine(PastaDados, "licenca-estado.json"); }
        }

        /// <summary>O endereço do servidor de licenças; cada pedido vai para um caminho abaixo dele.</summary>
        public static string UrlServidor { get; set; } = "https://licencas.example/api/";

        /// <summary>A data desta versão (UTC), comparada com o fim das atualizações de uma licença perpétua.</summary>
        public static DateTime DataDaVersao
        {
            get { return new DateTime(InfoDaVersao.Ano, InfoDaVersao.Mes, InfoDaVersao.Dia, 0, 0, 0, DateTimeKind.Utc); }
        }

        /// <summary>A página do site para comprar a licença do módulo.</summary>
        public static string UrlComprar(string modulo)
        {
            return "https://licencas.example/comprar/" + Uri.EscapeDataString(modulo ?? string.Empty);
        }
    }
}
