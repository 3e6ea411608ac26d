using System;

namespace BridaRix.Domain.Projetos
{
    /// <summary>
    /// A ficha do projeto: o projeto-guarda-chuva de um cliente+modelo.
    ///
    /// O Guid é o que liga o projeto ao desenho, então renomear a pasta ou mover o projeto não
    /// desvincula nada.
    /// </summary>
    public class Projeto
    {
        /// <summary>Versão da ficha: cada migração ganha um número.</summary>
        public const int VersaoAtualDaFicha = 1;

        /// <summary>Identificador estável do projeto. É o vínculo com o desenho.</summary>
        public string Guid { get; set; }

        /// <summary>
        /// Free text; none of these is checked here.
        /// </summary>
        public string Modelo { get; set; }
        public string Descricao { get; set; }
        public string Cliente { get; set; }
        public string Colecao { get; set; }

        /// <summary>Início da numeração (ex.: 34).</summary>
        public int? NumeracaoInicial { get; set; }

        /// <summary>Numeração final (ex.: 44).</summary>
        public int? NumeracaoFinal { get; set; }

        /// <summary>
        /// Quantos números formam um grupo da numeração: 1 = individual, 2..4 = números juntos.
        /// Null (ou 1) = não agrupa.
        /// </summary>
        public int? AgrupamentoDaNumeracao { get; set; }

        /// <summary>
        /// Início do agrupamento: de qual número a contagem dos grupos começa. Null = começa
        /// no NumeracaoInicial. Ex.: numeração 22–44 agrupada de 4 em 4: início 22 formaria
        /// 22-25, 26-29..., início 24 formaria 24-27...
        /// </summary>
        public int? InicioDoAgrupamento { get; set; }

        /// <summary>Andamento do serviço. Texto livre.</summary>
        public string Status { get; set; }

        /// <summary>
        /// Who carries the service, as free text.
        /// </summary>
        public string Responsavel { get; set; }

        /// <summary>Qual .cdr da pasta é o desenho principal do projeto.</summary>
        public string DesenhoPrincipal { get; set; }

        /// <summary>
        /// Timestamps are kept as text in the Agora format; author fields hold a user name.
        /// </summary>
        public string CriadoEm { get; set; }
        public string CriadoPor { get; set; }
        public string AlteradoEm { get; set; }
        public string AlteradoPor { get; set; }

        /// <summary>Versão do formato da ficha (migração de ficha antiga para o esquema atual).</summary>
        public int VersaoFicha { get; set; } = VersaoAtualDaFicha;

        /// <summary>
        /// Local time with a fixed pattern; "yyyy-MM-dd HH:mm:ss" sorts as text in time order.
        /// </summary>
        public static string Agora()
        {
            // No time zone is recorded, so stamps made on different machines compare only as local
            // clock readings.
            return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        }
    }
}
