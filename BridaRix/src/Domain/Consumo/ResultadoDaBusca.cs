using System.Collections.Generic;

namespace BridaRix.Domain.Consumo
{
    /// <summary>Uma linha da aba Encaixes — a melhor combinação encontrada (ou a falha) por faca.</summary>
    public class ResultadoDaFaca
    {
        public ItemDoMapa Item { get; set; }
        /// <summary>Camadas pra essa faca.</summary>
        public int Camadas { get; set; } = 1;

        /// <summary>Quantas cópias couberam no melhor encaixe.</summary>
        public int Pecas { get; set; }
        public int PecasNecessarias { get; set; }
        public int PecasCortadas { get; set; }

        public string PecaSuspeita { get; set; }
        public int Encaixadas { get; set; }

        /// <summary>ML que o enfesto do PCP gastou pra esse material.</summary>
        public double MlPcp { get; set; }

        public double LarguraMm { get; set; }

        /// <summary>
        /// Nullable so a missing value stays distinct from 0 ML. MlPcp is not nullable and always
        /// reads as a number.
        /// </summary>
        public double? MlCalculado { get; set; }
        /// <summary>Aproveitamento do encaixe local.</summary>
        public double? Aproveitamento { get; set; }
        /// <summary>ML do encaixe local menos o ML do PCP.</summary>
        public double? Diferenca { get; set; }
        public SituacaoDoEncaixe Situacao { get; set; }
        public string Mensagem { get; set; }
        public double Segundos { get; set; }
        public BrineZo.Domain.ResultadoEncaixeEmFaixa Encaixe { get; set; }
        public DetalheDaFaca Detalhe { get; set; }
        public BrineZo.Domain.ResultadoEncaixeEmFaixa Complemento { get; set; }
        public int PecasComplemento { get; set; }
        public int EncaixadasComplemento { get; set; }
        /// <summary>ML do complemento.</summary>
        public double? MlComplemento { get; set; }
    }

    /// <summary>Uma página do mapa de corte.</summary>
    public class PaginaDeCorte
    {
        public string Nome { get; set; }
        public double LarguraMm { get; set; }
        public double ComprimentoMm { get; set; }
        /// <summary>
        /// Get-only and created empty, so it is never null. Add to it rather than replace it.
        /// </summary>
        public List<CopiaPosicionada> Copias { get; } = new List<CopiaPosicionada>();
    }

    public class CopiaPosicionada
    {
        /// <summary>A peça-mestre (o desenho) de que a cópia saiu.</summary>
        public BrineZo.Domain.PecaParaEncaixe Mestre { get; set; }
        public bool Espelhada { get; set; }
        public double AnguloGraus { get; set; }
        public double DeltaXMm { get; set; }
        public double DeltaYMm { get; set; }
    }

    /// <summary>
    /// Origem de uma cópia: de qual item ela veio, qual numeração e se é espelhada.
    /// </summary>
    public class OrigemDaCopia
    {
        /// <summary>Cópia em imagem espelho.</summary>
        public bool Espelhada { get; set; }

        /// <summary>A peça-mestre (o desenho) de que a cópia saiu.</summary>
        public BrineZo.Domain.PecaParaEncaixe Mestre { get; set; }

        public ItemDoMapa Item { get; set; }
        public int Numeracao { get; set; }
    }

    /// <summary>
    /// O que o aplicativo decidiu pra um material inteiro — o rótulo (ou mensagem) da
    /// linha na aba Encaixes e os números que a melhor tentativa deu.
    /// </summary>
    public class ResultadoDoMaterial
    {
        /// <summary>
        /// Unlike the lists in ResultadoDoEncaixeDoMapa, these and the retalho lists below have no
        /// initializer and stay null until set.
        /// </summary>
        public List<TentativaFeita> Tentativas { get; set; }
        public List<string> OrdemDaBusca { get; set; }
        public int CriterioDaBusca { get; set; }
        public string Codigo { get; set; }
        public string Material { get; set; }
        public double LarguraMm { get; set; }
        /// <summary>
        /// Starts at 0 here, while ResultadoDaFaca.Camadas starts at 1.
        /// </summary>
        public int Camadas { get; set; }
        public int PecasNecessarias { get; set; }
        public int PecasCortadas { get; set; }
        public int Facas { get; set; }
        public int Pecas { get; set; }
        public int Encaixadas { get; set; }

        /// <summary>ML encontrados pela busca de encaixe.</summary>
        public double? MlCalculado { get; set; }

        /// <summary>ML do PCP.</summary>
        public double MlPcp { get; set; }
        public string Unidade { get; set; }
        public double? Aproveitamento { get; set; }
        /// <summary>ML do encaixe local menos o ML do PCP.</summary>
        public double? Diferenca { get; set; }
        public SituacaoDoEncaixe Situacao { get; set; }
        public bool PassouDoLimiteDePlaca { get; set; }
        public string Mensagem { get; set; }
        public double AncoragemMm { get; set; }
        public double? AproveitamentoDoPcp { get; set; }
        public double Segundos { get; set; }

        /// <summary>O melhor encaixe desta busca.</summary>
        public BrineZo.Domain.ResultadoEncaixeEmFaixa Encaixe { get; set; }

        public BrineZo.Domain.ResultadoEncaixeEmFaixa Complemento { get; set; }

        public int PecasComplemento { get; set; }
        public int EncaixadasComplemento { get; set; }
        /// <summary>ML do complemento.</summary>
        public double? MlComplemento { get; set; }
        /// <summary>Quantas peças saem das placas de retalho.</summary>
        public int PecasEmRetalhos { get; set; }
        /// <summary>Quantas placas de retalho entraram.</summary>
        public int RetalhosInformados { get; set; }
        public bool EnfestoEmDobra { get; set; }
        /// <summary>Cada placa de retalho que foi ao enfesto, com o encaixe de cada rodada.</summary>
        public List<EncaixeEmRetalho> Retalhos { get; set; }
        /// <summary>As placas usadas em dobra.</summary>
        public List<EncaixeEmRetalho> PlacasEmDobra { get; set; }
        /// <summary>
        /// Nullable like MaterialDeCorte.RolosDisponiveis, where empty means the search assumes
        /// unlimited rolls.
        /// </summary>
        public int? RolosDisponiveis { get; set; }

        /// <summary>De qual item, numeração e mestre saiu cada cópia do encaixe.</summary>
        public Dictionary<BrineZo.Domain.PecaParaEncaixe, OrigemDaCopia> Origens { get; set; }
    }

    /// <summary>Resultado final da busca de encaixe.</summary>
    public class ResultadoDoEncaixeDoMapa
    {
        /// <summary>
        /// All four lists here are get-only and start empty, so they are never null. Callers fill
        /// them in place.
        /// </summary>
        public List<ResultadoDaFaca> Facas { get; } = new List<ResultadoDaFaca>();
        /// <summary>Toda a análise, por material.</summary>
        public List<ResultadoDoMaterial> Materiais { get; } = new List<ResultadoDoMaterial>();
        public List<string> Avisos { get; } = new List<string>();
        public bool Cancelado { get; set; }
        public double Segundos { get; set; }
        public List<SobraUsada> SobrasUsadas { get; } = new List<SobraUsada>();
    }
}
