using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BridaRix.Domain.Consumo;

namespace BridaRix.Application.Interfaces
{
    /// <summary>
    /// Uma mudança feita em um mapa na tela de Consulta.
    /// </summary>
    public class MudancaDeSituacaoDoMapa
    {
        public string Numero { get; set; }
        /// <summary>Caminho do JSON editado.</summary>
        public string Arquivo { get; set; }
        /// <summary>Arquivos do mapa que foram movidos pela ação.</summary>
        public int ArquivosMovidos { get; set; }
        /// <summary>
        /// The list is created here and has no setter, so callers add warnings and never need a
        /// null check.
        /// </summary>
        public List<string> Avisos { get; } = new List<string>();
    }

    public class MapaEncontrado
    {
        public string Arquivo { get; set; }
        /// <summary>
        /// Mapa and Erro together: when Mapa is null, Erro holds the reason; when Erro is set, the
        /// row counts as an error.
        /// </summary>
        public MapaDeCorte Mapa { get; set; } // null se não conseguiu ler o JSON
        public string Erro { get; set; }      // motivo, quando Mapa é null
        /// <summary>Caminho da pasta antiga quando o mapa mora lá (null no fluxo atual).</summary>
        public string PastaDoProjetoLegado { get; set; }
        /// <summary>True quando o mapa ainda mora na estrutura antiga.</summary>
        public bool Legado { get { return PastaDoProjetoLegado != null; } }

        // Colunas da grade.
        public string Numero { get { return Mapa?.Mapa ?? System.IO.Path.GetFileNameWithoutExtension(Arquivo ?? ""); } }
        public string Talao { get { return Mapa?.Talao ?? ""; } }
        /// <summary>
        /// A read error is shown in the Setor column so that it is visible in the grid.
        /// </summary>
        public string Setor { get { return Erro != null ? "⚠ " + Erro : (Mapa?.Setor ?? ""); } }
        public string DataCorte { get { return Mapa?.DataCorte ?? ""; } }
        public int Pares { get { return Mapa == null ? 0 : Mapa.TotalDePares(); } }
        /// <summary>Quantidade descrita do mapa; na grade personalizada, com o mapa base.</summary>
        public string Quantidade { get { return Mapa == null ? "" : Mapa.DescreverQuantidade() + (GradePersonalizada.Eh(Mapa) && !string.IsNullOrWhiteSpace(Mapa.MapaBase) ? " (base " + Mapa.MapaBase + ")" : ""); } }
        public int ItensDeCorte { get { return Mapa == null ? 0 : Mapa.ItensDeCorte().Count(); } }
        public string AlteradoEm { get { return Mapa?.AlteradoEm ?? ""; } }
        public string Modelo
        {
            get
            {
                if (string.IsNullOrWhiteSpace(Mapa == null ? null : Mapa.Modelo))
                {
                    // Without a model in the JSON, a legacy map takes the name of its old folder;
                    // TrimEnd drops a trailing backslash so GetFileName does not return an empty
                    // string.
                    return Legado ? System.IO.Path.GetFileName(PastaDoProjetoLegado.TrimEnd('\\')) : "";
                }
                return Mapa.Modelo.Trim();
            }
        }
        public string Produto { get { return Mapa?.Produto ?? ""; } }

        /// <summary>Tempo do corte (segundos).</summary>
        public double? SegundosDeCorte { get; set; }

        /// <summary>Tempo real do corte (coluna "Temp Real corte").</summary>
        public ResumoDoTempoReal TempoRealResumo { get { return TempoRealDeCorte.DoMapa(Mapa); } }

        /// <summary>Texto da coluna "Temp Real corte".</summary>
        public string TempoReal { get { return TempoRealResumo.Texto; } }
        public string Materiais
        {
            get { return string.Join("  ·  ", ListaDeMateriais()); }
        }
        /// <summary>Tooltip da coluna Materiais: cada material com suas facas (em linhas quebradas).</summary>
        public string MateriaisDetalhe
        {
            get
            {
                if (Mapa == null) return null;
                var materiais = Mapa.ItensDeCorte()
                    .GroupBy(i => (i.Codigo ?? "").Trim(), StringComparer.OrdinalIgnoreCase).ToList();
                if (materiais.Count == 0) return "Sem facas de corte.";
                return string.Join("\n", materiais.Select(g =>
                {
                    MaterialEmAgrupado pai = MapaAgrupado.EmAgrupado(Mapa, g.Key);
                    return (g.Key + " " + g.First().Material).Trim()
                        + $"  ({g.Count()} faca(s))"
                        + (pai == null ? "" : "  ⧉ no encaixe agrupado " + pai.MapaAgrupado
                            + (pai.MlRateado.HasValue ? " - rateado " + pai.MlRateado.Value.ToString("0.0000", System.Globalization.CultureInfo.GetCultureInfo("pt-BR")) + " ML" : " - ainda não calculado"));
                }));
            }
        }
        private List<string> ListaDeMateriais()
        {
            var nomes = new List<string>();
            if (Mapa == null) return nomes;
            var vistos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ItemDoMapa i in Mapa.ItensDeCorte())
            {
                // An item with no code is deduplicated by its material name, and items with
                // neither are skipped.
                string cod = (i.Codigo ?? i.Material ?? "").Trim();
                if (cod.Length == 0 || !vistos.Add(cod)) continue;
                nomes.Add((i.Codigo + " " + i.Material).Trim() + (MapaAgrupado.EmAgrupado(Mapa, i.Codigo) != null ? " ⧉" : ""));
            }
            return nomes;
        }

        /// <summary>True quando o mapa tem data de corte.</summary>
        public bool Cortado { get { return !string.IsNullOrWhiteSpace(Mapa == null ? null : Mapa.CortadoEm); } }

        /// <summary>Estado do mapa para a coluna "Corte": calculado / parcial / arquivos / erro.</summary>
        public string EstadoDoCorte
        {
            get
            {
                // Erro is checked first, so a file that failed to read never shows as cut or
                // calculated.
                if (Erro != null || Mapa == null) return "Erro";
                // Being cut outranks any encaixe state, even a cancelled one.
                if (Cortado) return "Cortado";
                ResultadoGravadoDoMapa r = Mapa.Resultado;
                if (r == null) return "NaoCalculado";
                if (r.Cancelado) return "Parcial";
                return (r.ArquivosDeCorte != null && r.ArquivosDeCorte.Count > 0) ? "ArquivosGerados" : "Calculado";
            }
        }

        /// <summary>True quando o encaixe do mapa foi calculado (há resultado gravado no JSON).</summary>
        public bool Calculado { get { return Mapa != null && Mapa.Resultado != null && Erro == null; } }

        /// <summary>Há faca já cortada em um agrupado DESTE mapa, mas o mapa ainda não está cortado.</summary>
        public bool CortadoParcial
        {
            // CortadosEmAgrupado receives Mapa even when it is null.
            get { return !Cortado && MapaAgrupado.CortadosEmAgrupado(Mapa).Count > 0; }
        }

        private string SufixoParcial()
        {
            System.Collections.Generic.List<MaterialEmAgrupado> parciais = MapaAgrupado.CortadosEmAgrupado(Mapa);
            if (Cortado || parciais.Count == 0) return "";
            return "  ·  ✂ parcial: " + string.Join(", ", parciais.Select(m => m.Codigo)) + " cortado(s) no agrupado";
        }

        /// <summary>Texto da coluna "Corte".</summary>
        public string Corte
        {
            get
            {
                ResultadoGravadoDoMapa r = Mapa == null ? null : Mapa.Resultado;
                switch (EstadoDoCorte)
                {
                    case "NaoCalculado": return "Não calculado" + SufixoParcial();
                    case "Cortado": return "✂ Cortado · " + Data(Mapa.CortadoEm) + (string.IsNullOrWhiteSpace(Mapa.CortadoPor) ? "" : " · " + Mapa.CortadoPor);
                    case "Parcial": return "⚠ Parcial (cancelado) · " + Data(r.CalculadoEm);
                    case "Calculado":
                        return "Calculado · " + Data(r.CalculadoEm) + SufixoParcial();
                    case "ArquivosGerados":
                        System.Collections.Generic.IEnumerable<string> formatos = r.ArquivosDeCorte
                            .Select(a => (a.Formato + " " + MaquinasDeCorte.Do(a)).Trim()).Distinct(StringComparer.OrdinalIgnoreCase);
                        // A discarded file counts as done together with a cut file.
                        int cortados = r.ArquivosDeCorte.Count(a => !string.IsNullOrWhiteSpace(a.CortadoEm) || !string.IsNullOrWhiteSpace(a.DescartadoEm));
                        string extra = cortados > 0 ? $"  ·  ✂ {cortados} de {r.ArquivosDeCorte.Count} arquivo(s) cortado(s)" : "";
                        return "✔ Arquivos " + string.Join("/", formatos) + " · " + Data(r.CalculadoEm) + extra + SufixoParcial();
                    default: return "";
                }
            }
        }

        static string Data(string valor)
        {
            DateTime d;
            // Only the stored "yyyy-MM-dd HH:mm:ss" format is reformatted; any other text is shown
            // as it is, and null becomes an empty string.
            return DateTime.TryParseExact(valor, "yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out d) ? d.ToString("dd/MM/yyyy HH:mm") : valor ?? "";
        }

        /// <summary>Tempo de corte (pode estar vazio).</summary>
        public string TempoDeCorte { get; set; } = "";

        /// <summary>
        /// Coluna "Consumo": ML calculado / ML do PCP, somando os materiais do próprio
        /// encaixe e, dos materiais agrupados, o <c>MlRateado</c> com o <c>MlPcp</c>.
        /// Vazio quando não há resultado de encaixe.
        /// </summary>
        public string Consumo
        {
            get
            {
                // Materials nested in a grouped map are left out here, so their consumption is
                // counted once, through the prorated value below.
                System.Collections.Generic.List<ResultadoGravadoDoMaterial> deMapas = (Mapa?.Resultado?.Materiais ?? new System.Collections.Generic.List<ResultadoGravadoDoMaterial>()).Where(m => MapaAgrupado.EmAgrupado(Mapa, m.Codigo) == null).ToList();
                // Grouped materials still without MlRateado are left out, and so is their PCP, so
                // the two totals stay comparable.
                System.Collections.Generic.List<MaterialEmAgrupado> deAgrupados = (Mapa?.MateriaisEmAgrupado ?? new System.Collections.Generic.List<MaterialEmAgrupado>()).Where(m => m.MlRateado.HasValue).ToList();
                if (deMapas.Count == 0 && deAgrupados.Count == 0) return "";
                var culture = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
                // A material without MlCalculado adds 0 to the calculated total but still adds its
                // PCP, so for example 0 + 1.2 against 1.0 + 1.2 reads "1,2000 / 2,2000".
                double calculado = deMapas.Sum(m => m.MlCalculado ?? 0) + deAgrupados.Sum(m => m.MlRateado ?? 0);
                double pcp = deMapas.Sum(m => m.MlPcp) + deAgrupados.Sum(m => m.MlPcp);
                return calculado.ToString("0.0000", culture) + " / " + pcp.ToString("0.0000", culture);
            }
        }

        /// <summary>Texto do tooltip da coluna Corte (datas, arquivos de corte e situação).</summary>
        public string CorteDetalhe
        {
            get
            {
                ResultadoGravadoDoMapa r = Mapa == null ? null : Mapa.Resultado;
                string txt = Cortado ? "Cortado em " + Data(Mapa.CortadoEm) + " por " + Mapa.CortadoPor + ".\n" : "";
                if (r == null) return txt + "Encaixe ainda não calculado (Conferir Consumo → Encaixe).";
                txt += "Encaixe calculado em " + Data(r.CalculadoEm) + " por " + r.CalculadoPor + (r.Cancelado ? " - cancelado, números parciais" : "") + ".";
                if (r.ArquivosDeCorte != null && r.ArquivosDeCorte.Count > 0)
                    txt += "\nArquivos de corte:\n" + string.Join("\n", r.ArquivosDeCorte.Select(a =>
                        "  " + Path.GetFileName(a.Caminho ?? "") + (string.IsNullOrEmpty(a.GeradoEm) ? "" : "  (" + Data(a.GeradoEm) + ")")));
                else txt += "\nArquivos de corte ainda não gerados.";
                if (!string.IsNullOrEmpty(r.Relatorio)) txt += "\nRelatório: " + Path.GetFileName(r.Relatorio);
                return txt;
            }
        }
    }

    public class InfoDoDocumentoAtivo
    {
        public bool Existe { get; set; }
        public string Caminho { get; set; }
        public string Titulo { get; set; }
        public bool Alterado { get; set; }
        public bool LeituraFalhou { get; set; }
    }
}
