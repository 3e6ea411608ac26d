using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BridaRix.Domain.Consumo;

namespace BridaRix.Application
{
    /// <summary>
    /// Um encaixe guardado no histórico do mapa (&lt;id&gt;.resumo.json): o resultado, quem e
    /// quando gravou, e os parâmetros que o geraram.
    /// </summary>
    public class RegistroDeEncaixe
    {
        public string Id { get; set; }
        public string MapaGuid { get; set; }
        public string Mapa { get; set; }
        public string Talao { get; set; }
        public string Modelo { get; set; }
        public string Produto { get; set; }
        /// <summary>yyyy-MM-dd HH:mm:ss.</summary>
        public string GravadoEm { get; set; }
        public string GravadoPor { get; set; }
        /// <summary>"Cálculo", reaproveitamento etc.</summary>
        public string Origem { get; set; }
        /// <summary>Null nos encaixes de antes do histórico guardar os parâmetros.</summary>
        public ParametrosDoEncaixe Parametros { get; set; }
        public ResultadoGravadoDoMapa Resultado { get; set; }
        /// <summary>O &lt;id&gt;.layout.json foi gravado junto.</summary>
        public bool TemLayout { get; set; }

        /// <summary>Encaixe que terminou e tem a metragem de todos os materiais.</summary>
        public bool Completo() =>
            Resultado != null && !Resultado.Cancelado && Resultado.Materiais != null && Resultado.Materiais.Count > 0
            && Resultado.Materiais.All(m => m.MlCalculado.HasValue);

        /// <summary>Metragem calculada somada de todos os materiais (ML).</summary>
        public double ConsumoTotal() => Total(Resultado);

        /// <summary>Metragem do PCP somada de todos os materiais (ML).</summary>
        public double PcpTotal() => Resultado?.Materiais?.Sum(m => m.MlPcp) ?? 0;

        /// <summary>Soma do consumo calculado de um resultado (ML); material sem cálculo conta zero.</summary>
        public static double Total(ResultadoGravadoDoMapa resultado) =>
            resultado?.Materiais?.Sum(m => m.MlCalculado ?? 0) ?? 0;

        /// <summary>
        /// Dois resultados só se comparam pelo consumo quando têm os mesmos materiais, com a mesma
        /// largura e as mesmas camadas.
        /// </summary>
        public static bool Comparaveis(ResultadoGravadoDoMapa a, ResultadoGravadoDoMapa b)
        {
            if (a?.Materiais == null || b?.Materiais == null || a.Materiais.Count != b.Materiais.Count) return false;
            foreach (var m in a.Materiais)
            {
                var outro = b.Materiais.FirstOrDefault(x => string.Equals((x.Codigo ?? "").Trim(), (m.Codigo ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
                if (outro == null) return false;
                if (Math.Abs(outro.LarguraMm - m.LarguraMm) > 0.5) return false;
                if (Math.Max(1, outro.Camadas) != Math.Max(1, m.Camadas)) return false;
            }
            return true;
        }
    }

    /// <summary>As escolhas da tela de encaixe que geraram um encaixe do histórico.</summary>
    public class ParametrosDoEncaixe
    {
        public EstrategiaDeMontagem Estrategia { get; set; }
        public bool PorFaca { get; set; }
        public bool PorMaterial { get; set; }
        public bool QuantidadeExata { get; set; }
        public int Tentativas { get; set; }
        /// <summary>0 = sem busca otimizada.</summary>
        public int BuscaOtimizadaMinutos { get; set; }
        public double ToleranciaPercentual { get; set; }
        public double LimiteDePlacaMm { get; set; }
        public string Agrupamento { get; set; }
        public string ModeloNoDesenho { get; set; }
        public List<ParametrosDoMaterial> Materiais { get; set; } = new List<ParametrosDoMaterial>();

        /// <summary>As opções marcadas, em poucas palavras.</summary>
        public string DescreverOpcoes()
        {
            var partes = new List<string>();
            if (PorFaca) partes.Add("por faca");
            if (PorMaterial) partes.Add("por material");
            partes.Add(QuantidadeExata ? "quantidade exata" : "peças a mais");
            if (Tentativas > 0) partes.Add(Tentativas + " tentativa(s)");
            if (BuscaOtimizadaMinutos > 0) partes.Add("busca otimizada " + BuscaOtimizadaMinutos + " min");
            if (LimiteDePlacaMm > 0) partes.Add("placa até " + LimiteDePlacaMm.ToString("0", CultureInfo.InvariantCulture) + " mm");
            return string.Join(", ", partes);
        }
    }

    /// <summary>O cadastro de um material no momento do encaixe.</summary>
    public class ParametrosDoMaterial
    {
        public string Codigo { get; set; }
        public int Camadas { get; set; } = 1;
        public double LarguraMm { get; set; }
        public double EspacamentoMm { get; set; }
        public List<double> RotacoesGraus { get; set; } = new List<double>();

        public string Descrever(CultureInfo cultura)
        {
            cultura = cultura ?? CultureInfo.CurrentCulture;
            return "largura " + LarguraMm.ToString("0.#", cultura) + " mm  ·  espaçamento " + EspacamentoMm.ToString("0.##", cultura) + " mm"
                + "  ·  rotações " + (RotacoesGraus == null || RotacoesGraus.Count == 0 ? "—" : string.Join("/", RotacoesGraus.Select(r => r.ToString("0.##", cultura) + "°")))
                + (Camadas > 1 ? "  ·  " + Camadas + " camadas" : "");
        }

        public static ParametrosDoMaterial De(MaterialDeCorte material) => new ParametrosDoMaterial
        {
            Codigo = material.Codigo,
            Camadas = material.Camadas,
            LarguraMm = material.LarguraMm,
            EspacamentoMm = material.EspacamentoMm,
            RotacoesGraus = (material.RotacoesGraus ?? new List<double>()).ToList()
        };
    }
}
