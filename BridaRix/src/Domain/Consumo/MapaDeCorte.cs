using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BridaRix.Domain.Consumo
{
    /// <summary>
    /// Mapa de corte: cabeçalho do talão, grade de numeração, itens de
    /// material e os dados de mapas especiais (conferência, reposição,
    /// agrupado).
    /// </summary>
    public class MapaDeCorte
    {
        /// <summary>Constante pública com a versão da ficha salva por esta sessão.</summary>
        public const int VersaoAtualDaFicha = 1;

        /// <summary>Id estável do mapa.</summary>
        public string Guid { get; set; }
        /// <summary>Número do mapa.</summary>
        public string Mapa { get; set; }
        /// <summary>Número do talão.</summary>
        public string Talao { get; set; }
        /// <summary>Planilha/bloco de origem do mapa.</summary>
        public string Setor { get; set; }
        public string Produto { get; set; }
        public string Marca { get; set; }
        /// <summary>Data do corte.</summary>
        public string DataCorte { get; set; }
        /// <summary>
        /// Observações do talão; aparecem no cabeçalho do mapa. O PCP pode
        /// editar manualmente se a observação não vier do talão.
        /// </summary>
        public string Observacoes { get; set; }

        public string Modelo { get; set; } // é o Rotulo do modelo
        /// <summary>Quando este mapa foi cortado.</summary>
        public string CortadoEm { get; set; }
        /// <summary>Por quem o mapa de corte foi cortado.</summary>
        public string CortadoPor { get; set; }
        /// <summary>Quantidade do agrupamento da numeração. Null = mapa sem o dado.</summary>
        public int? AgrupamentoDaNumeracao { get; set; }
        /// <summary>Número do 1° modelo do agrupamento, quando informado.</summary>
        public int? InicioDoAgrupamento { get; set; }
        /// <summary>
        /// Total de pares que o PCP informou. Guardado pra comparar com a soma
        /// dos saldos e alertar divergências antes do corte. Null em mapas
        /// antigos/sem talão.
        /// </summary>
        public int? TotalDeParesDoPcp { get; set; }
        /// <summary>
        /// Nota de como a importação conciliou a soma da grade com o código da
        /// planilha e o total do PCP, quando algum divergia. Null quando tudo batia.
        /// </summary>
        public string AjusteDaGradeNaImportacao { get; set; }

        /// <summary>
        /// Grupo/família do catálogo do modelo que o PCP escreveu no mapa, na
        /// ordem em que apareciam. Null/vazio em mapas antigos.
        /// </summary>
        public List<string> GruposDoPcp { get; set; }

        /// <summary>Mapa de conferência: quantidades a confirmar no corte.</summary>
        public bool Conferencia { get; set; }

        /// <summary>Mapa de reposição: quantidades em peças de reposição.</summary>
        public bool Reposicao { get; set; }

        /// <summary>
        /// Mapa-síntese do agrupamento: reúne vários mapas de origem numa
        /// única referência para o corte.
        /// </summary>
        public bool Agrupado { get; set; }

        /// <summary>Mapas de origem do agrupado.</summary>
        public List<OrigemDoAgrupado> Origens { get; set; }

        /// <summary>Materiais do agrupado com os totais rateados entre as origens.</summary>
        public List<MaterialEmAgrupado> MateriaisEmAgrupado { get; set; }

        /// <summary>Para mapas de conferência: nº do mapa de produção de origem.</summary>
        public string MapaBase { get; set; }

        /// <summary>
        /// Bloco de saldos do PCP: quando presente, a grade (corte efetivo) é
        /// menor que o intervalo oficial e este bloco registra a numeração de
        /// origem, os saldos e o início do agrupamento.
        /// </summary>
        public GradePersonalizadaDoMapa GradePersonalizada { get; set; }

        /// <summary>Resultado da escolha de matrizes gravado com o mapa.</summary>
        public ResultadoGravadoDoMapa Resultado { get; set; }

        /// <summary>Regras de corte gravadas com o mapa.</summary>
        public EstrategiaDeMontagem Estrategia { get; set; }

        /// <summary>
        /// Scrap plates recorded with the map.
        /// </summary>
        public List<PlacaDeRetalho> Retalhos { get; set; }

        /// <summary>Códigos de material cujos retalhos são enfestados.</summary>
        public List<string> RetalhosEnfestados { get; set; }

        /// <summary>Subconjunto de <see cref="RetalhosEnfestados"/> com camadas
        /// próprias. <c>null</c> significa compatibilidade com fichas antigas: os
        /// retalhos enfestados cortam com as camadas do material.</summary>
        public List<EnfestoDosRetalhos> EnfestoDosRetalhos { get; set; }

        /// <summary>
        /// Code matching ignores case and surrounding spaces; a null list means no material has
        /// spread scraps.
        /// </summary>
        public bool EnfestaRetalhos(string codigo)
        {
            return RetalhosEnfestados != null
                && RetalhosEnfestados.Any(c =>
                       string.Equals((c ?? "").Trim(), (codigo ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// An explicit record wins and is clamped to at least 1 layer; otherwise spread scraps use
        /// the material's layers (at least 1), and non-spread scraps cut once.
        /// </summary>
        public int CamadasDosRetalhos(string codigo, int camadasDoMaterial)
        {
            var registro = EnfestoDosRetalhos?.FirstOrDefault(e =>
                e != null && string.Equals((e.Codigo ?? "").Trim(), (codigo ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
            if (registro != null)
                return Math.Max(1, registro.Camadas);
            // Compatibilidade: fichas antigas guardavam so a lista e cortavam o
            // retalho uma vez por camada do material no riscado geral.
            return EnfestaRetalhos(codigo) ? Math.Max(1, camadasDoMaterial) : 1;
        }

        public string CriadoEm { get; set; }
        public string CriadoPor { get; set; }
        public string AlteradoEm { get; set; }
        public string AlteradoPor { get; set; }

        /// <summary>Soma de pares da grade.</summary>
        public int TotalDePares()
        {
            return Grade == null ? 0 : Grade.Sum(g => g.Pares);
        }

        /// <summary>Quantidade de reposição desta linha: ML ou peças fechadas à máquina.</summary>
        public int TotalDePecasDeReposicao()
        {
            // Negative right/left quantities count as zero, so bad entries never reduce the total.
            return (Itens ?? new List<ItemDoMapa>())
                .Where(i => i.Reposicao != null)
                .Sum(i => (i.Reposicao ?? new List<QuantidadeDeReposicao>())
                    .Sum(r => Math.Max(0, r.Direito) + Math.Max(0, r.Esquerdo)));
        }

        /// <summary>Texto exibido na coluna Pares da fila.</summary>
        public string DescreverQuantidade()
        {
            // The order matters: grouped and custom-grid maps report pieces even when Reposicao is
            // false; only plain maps report pairs from the grid.
            if (Agrupado) return $"{TotalDePecasDeReposicao()} peça(s) de {Origens?.Count ?? 0} mapa(s)";
            if (GradePersonalizada != null) return $"{TotalDePecasDeReposicao()} peça(s) · grade personalizada";
            if (!Reposicao) return $"{TotalDePares()} pares";
            return $"{TotalDePecasDeReposicao()} peça(s) de reposição";
        }

        /// <summary>Materiais de corte propriamente dito.</summary>
        public IEnumerable<ItemDoMapa> ItensDeCorte()
        {
            return (Itens ?? new List<ItemDoMapa>()).Where(i => i.EhDeCorte());
        }

        /// <summary>Nome canônico do arquivo do mapa.</summary>
        public static string NomeDoArquivo(string numeroDoMapa)
        {
            // Each invalid file-name character becomes '-', so different numbers can map to the
            // same file; a blank number gives "Mapa-sem-numero.json".
            var seguro = new string((numeroDoMapa ?? "").Trim()
                .Select(c => System.IO.Path.GetInvalidFileNameChars().Contains(c) ? '-' : c).ToArray());
            return "Mapa-" + (string.IsNullOrWhiteSpace(seguro) ? "sem-numero" : seguro) + ".json";
        }

        /// <summary>
        /// Defaults to 1, matching VersaoAtualDaFicha.
        /// </summary>
        public int VersaoFicha { get; set; } = 1;

        public List<ItemDaGrade> Grade { get; set; } = new List<ItemDaGrade>();

        public List<ItemDoMapa> Itens { get; set; } = new List<ItemDoMapa>();
    }
}
