/*
 * Builds the production dashboard data as JSON and writes it into an HTML template embedded in the
 * assembly. MontarDados can filter the maps by the initial map number. It turns each map into a
 * compact record through Registros and Registro, wraps the records in a header with company,
 * tolerance, generation time and pending cutting seconds, and hashes the inputs into a signature.
 * Gravar loads the template through Modelo, swaps the marker for the JSON and replaces the output
 * file in one step, and Gerar chains the two. The class keeps no state between calls beyond its
 * constants.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using BridaRix.Application.Interfaces;
using BridaRix.Domain.Consumo;

namespace BridaRix.Application
{
    // O painel é um arquivo HTML gerado a partir de um modelo embutido no add-in; aqui entram
    // só os dados, gravados no lugar do marcador do modelo.
    public static class PainelDaProducaoService
    {
        public const string Subpasta = "Painel";
        public const string NomeDoArquivo = "painel-da-producao.html";

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// The template must contain this exact text. Gravar replaces it whole and keeps the
        /// comment delimiters around the data, so a template that was never filled carries null as
        /// its data.
        /// </summary>
        private const string Marcador = "/*DADOS*/null/*FIM*/";
        /// <summary>
        /// Registro leaves out the records of maps cut more than this many months before agora.
        /// </summary>
        private const int MesesDeHistorico = 13;

        /// <summary>
        /// Returns null instead of throwing when there is no production folder, so callers can test
        /// for it. Gravar does its own null check before calling this.
        /// </summary>
        public static string CaminhoDoPainel(PastasDaProducao producao)
            => producao == null ? null : Path.Combine(producao.Raiz, Subpasta, NomeDoArquivo);

        /// <summary>
        /// Returns the header JSON and a signature. agora drives both the history limit and the
        /// geradoEm stamp. When mapaInicial is set, it restricts the maps before anything is
        /// counted.
        /// </summary>
        public static DadosDoPainel MontarDados(
            IEnumerable<MapaEncontrado> mapas,
            string empresa,
            double toleranciaPercentual,
            DateTime agora,
            int? mapaInicial = null)
        {
            // The length limit is lifted because the records of every map go into one string, and
            // the default JavaScriptSerializer limit would otherwise throw on large productions.
            JavaScriptSerializer serializador = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            // Entries without a loaded map are kept so they can still appear as error records.
            // ToList materialises the filter because mapas is enumerated twice, once for the
            // records and once for corteSeg.
            if (mapaInicial.HasValue && mapas != null)
                mapas = mapas.Where(e => e?.Mapa == null
                    || Domain.Projetos.ConfiguracaoDaProducao.Conta(e.Mapa.Mapa, mapaInicial)).ToList();
            // The records are serialised once on their own only to feed the signature. The same
            // list is serialised again inside the header.
            List<Dictionary<string, object>> registros = Registros(mapas, agora);
            string dados = serializador.Serialize(registros);

            // empresa is trimmed and blanks become null. corteSeg sums SegundosDeCorte over
            // entries not yet cut, treating a missing value as 0, and rounds to whole seconds:
            // 90.4 and 30.3 give 121.
            Dictionary<string, object> cabecalho = new Dictionary<string, object>
            {
                ["empresa"] = string.IsNullOrWhiteSpace(empresa) ? null : empresa.Trim(),
                ["geradoEm"] = agora.ToString("yyyy-MM-dd HH:mm:ss", Inv),
                ["geradoPor"] = "atualizado por " + Environment.UserName,
                ["tolerancia"] = toleranciaPercentual,
                ["mapaInicial"] = mapaInicial,
                ["mapas"] = registros,
                ["corteSeg"] = Math.Round((mapas ?? Enumerable.Empty<MapaEncontrado>())
                    .Where(e => e != null && !e.Cortado).Sum(e => e.SegundosDeCorte ?? 0), 0),
            };

            // A assinatura muda só quando mudam os dados, a empresa, a tolerância ou o mapa
            // inicial - não o carimbo de hora.
            string assinatura;
            // The hash takes the raw empresa, not the trimmed one, and an unset mapaInicial
            // contributes an empty string. The tolerance is formatted with the invariant culture
            // so the signature does not depend on the machine's decimal separator.
            using (SHA256 sha = SHA256.Create())
            {
                assinatura = Convert.ToBase64String(sha.ComputeHash(
                    Encoding.UTF8.GetBytes(dados + "|" + empresa + "|"
                        + toleranciaPercentual.ToString(Inv) + "|" + mapaInicial)));
            }

            // Json holds the whole header, records included. Assinatura is the Base64 text of the
            // 32-byte SHA-256 digest.
            return new DadosDoPainel { Json = serializador.Serialize(cabecalho), Assinatura = assinatura };
        }

        /// <summary>
        /// Writes the page and returns its full path. It throws when there is no production folder,
        /// and a null dados writes the literal null in place of the data.
        /// </summary>
        public static string Gravar(DadosDoPainel dados, PastasDaProducao producao)
        {
            if (producao == null)
                throw new InvalidOperationException("Diretório de trabalho indisponível.");

            string caminho = CaminhoDoPainel(producao);
            // Creates the Painel folder on first use. Nothing happens when it already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(caminho));

            // A sequência que terminaria em "</script>" no meio do código quebraria a página.
            string corpo = (dados?.Json ?? "null").Replace("</", "<\\/");
            // Modelo reads the template from the assembly on every call and checks that it
            // contains the marker, so Replace always has something to substitute.
            string html = Modelo().Replace(Marcador, "/*DADOS*/" + corpo + "/*FIM*/");

            // Grava num temporário e troca, para nunca deixar uma página pela metade.
            string temporario = caminho + ".tmp";
            // The temporary file is written as UTF-8 without a byte order mark, beside the final
            // file, so the later replace or move stays on the same volume, which File.Replace
            // requires.
            File.WriteAllText(temporario, html, new UTF8Encoding(false));
            // File.Replace swaps in the new page without keeping a backup. File.Move is used only
            // for the first write, when there is nothing to replace.
            if (File.Exists(caminho))
                File.Replace(temporario, caminho, null);
            else
                File.Move(temporario, caminho);

            return caminho;
        }

        /// <summary>
        /// Builds the data with no initial-map filter, writes it at once and returns the path from
        /// Gravar.
        /// </summary>
        public static string Gerar(
            IEnumerable<MapaEncontrado> mapas,
            PastasDaProducao producao,
            string empresa,
            double toleranciaPercentual,
            DateTime agora)
            => Gravar(MontarDados(mapas, empresa, toleranciaPercentual, agora), producao);

        /// <summary>
        /// Looks the resource up by suffix, ignoring case, because manifest resource names carry a
        /// namespace prefix. The first match wins.
        /// </summary>
        private static string Modelo()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            string nome = assembly.GetManifestResourceNames()
                .FirstOrDefault(n => n.EndsWith("PainelDaProducao.html", StringComparison.OrdinalIgnoreCase));
            if (nome == null)
                throw new InvalidOperationException("Modelo do painel (PainelDaProducao.html) não encontrado no add-in.");

            using (Stream fluxo = assembly.GetManifestResourceStream(nome))
            using (StreamReader leitor = new StreamReader(fluxo, Encoding.UTF8))
            {
                string html = leitor.ReadToEnd();
                // A template without the marker would produce a page with no data, so it fails
                // here instead.
                if (!html.Contains(Marcador))
                    throw new InvalidOperationException("Modelo do painel sem o marcador de dados.");
                return html;
            }
        }

        /// <summary>
        /// Builds one record per entry, in input order. Null entries and maps that Registro
        /// excludes produce nothing. A map that throws is dropped silently rather than turned into
        /// an error record.
        /// </summary>
        private static List<Dictionary<string, object>> Registros(IEnumerable<MapaEncontrado> mapas, DateTime agora)
        {
            // AddMonths clamps the day when the target month is shorter, so the limit always falls
            // inside that month.
            DateTime limite = agora.AddMonths(-MesesDeHistorico);
            List<Dictionary<string, object>> registros = new List<Dictionary<string, object>>();
            foreach (MapaEncontrado encontrado in mapas ?? Enumerable.Empty<MapaEncontrado>())
            {
                try
                {
                    Dictionary<string, object> registro = Registro(encontrado, limite);
                    if (registro != null)
                        registros.Add(registro);
                }
                catch
                {
                    // Um mapa com erro não derruba os demais.
                }
            }

            return registros;
        }

        /// <summary>
        /// Returns the dictionary that becomes one map in the page, keyed by short names, or null
        /// to leave the map out.
        /// </summary>
        private static Dictionary<string, object> Registro(MapaEncontrado encontrado, DateTime limite)
        {
            MapaDeCorte mapa = encontrado?.Mapa;
            if (encontrado == null)
                return null;
            // An entry whose map could not be loaded still appears, marked with the state Erro and
            // carrying only its number.
            if (mapa == null)
                return new Dictionary<string, object>
                {
                    ["n"] = encontrado.Numero,
                    ["est"] = "Erro",
                    ["tipo"] = "normal",
                };

            // Mapas de conferência e agrupados não entram no painel.
            if (MapaDeConferencia.Eh(mapa) || MapaAgrupado.Eh(mapa))
                return null;

            // Os mapas cortados antes do limite do histórico ficam fora, para a página não pesar.
            DateTime? cortado = Data(mapa.CortadoEm);
            // A CortadoEm that is empty or not in yyyy-MM-dd HH:mm:ss form parses to null, and
            // such a map stays in regardless of age.
            if (cortado.HasValue && cortado.Value < limite)
                return null;

            bool reposicao = MapaDeReposicao.Eh(mapa);
            // The map's own number takes precedence over the number it was found under. Blank text
            // fields become null through Vazio, and the planned cutting date is normalised to
            // yyyy-MM-dd or null.
            Dictionary<string, object> registro = new Dictionary<string, object>
            {
                ["n"] = mapa.Mapa ?? encontrado.Numero,
                ["t"] = Vazio(mapa.Talao),
                ["mod"] = Vazio(encontrado.Modelo),
                // Reposição não conta pares.
                ["pares"] = reposicao ? 0 : mapa.TotalDePares(),
                ["tipo"] = reposicao ? "reposicao" : "normal",
                ["est"] = encontrado.EstadoDoCorte,
                ["cri"] = Vazio(mapa.CriadoEm),
                ["prev"] = DataDeCorte(mapa.DataCorte),
                ["cor"] = Vazio(mapa.CortadoEm),
                ["por"] = Vazio(mapa.CortadoPor),
            };

            // Replacement maps carry their piece count in place of pairs.
            if (reposicao)
                registro["pecasRep"] = mapa.TotalDePecasDeReposicao();

            // Grade personalizada: pares equivalentes, o mapa de origem e as peças.
            if (GradePersonalizada.Eh(mapa))
            {
                // For a custom grid, the equivalent pairs overwrite the earlier pares value, even
                // on a replacement map. Its pieces come from the same total used for replacement
                // pieces.
                registro["pares"] = GradePersonalizada.ParesEquivalentes(mapa);
                registro["gp"] = Vazio(mapa.MapaBase);
                registro["pecasGp"] = mapa.TotalDePecasDeReposicao();
            }

            // A zero or missing cutting time leaves tcor out rather than writing 0. The value is
            // rounded to whole seconds.
            if (encontrado.SegundosDeCorte.HasValue && encontrado.SegundosDeCorte.Value > 0)
                registro["tcor"] = Math.Round(encontrado.SegundosDeCorte.Value);

            // Tempo real medido e, quando há estimativa, o total com o estimado.
            Domain.Consumo.ResumoDoTempoReal treal = Domain.Consumo.TempoRealDeCorte.DoMapa(mapa);
            // Each measure is added only when its count is positive, so a map with nothing
            // measured has no treal key at all.
            if (treal.Medidos > 0)
                registro["treal"] = Math.Round(treal.SegundosReais);
            if (treal.ComEstimativa > 0)
            {
                registro["trealc"] = Math.Round(treal.SegundosReaisComEstimativa);
                registro["testc"] = Math.Round(treal.SegundosEstimados);
            }
            if (treal.EmCorte > 0)
                registro["emc"] = treal.EmCorte;

            // O último resultado calculado, material a material; os materiais que estão em
            // agrupado entram pelo rateio, não pelo resultado.
            ResultadoGravadoDoMapa ultimo = mapa.Resultado;
            // The calculation date, machines and scrap area come from the last result even when it
            // is cancelled. Only the material totals below skip a cancelled result.
            if (ultimo != null)
            {
                registro["cal"] = Vazio(ultimo.CalculadoEm);
                // Each generated cutting file is mapped to its machine, and repeats are removed,
                // keeping the order of first appearance.
                registro["maq"] = (ultimo.ArquivosDeCorte ?? new List<ArquivoDeCorteGerado>())
                    .Select(MaquinasDeCorte.Do).Distinct().ToList();
                // The scrap area sums every material of the result, including those also handled
                // through an agrupado, rounded to 3 decimals.
                registro["retM2"] = Math.Round((ultimo.Materiais ?? new List<ResultadoGravadoDoMaterial>())
                    .Sum(g => g.RetalhosM2), 3);
            }

            List<Dictionary<string, object>> materiais = new List<Dictionary<string, object>>();
            // Running totals in linear metres and square metres. comDados records whether any
            // material contributed, since totals of 0 alone would not show that.
            double pcp = 0, calc = 0, m2Pcp = 0, m2Calc = 0;
            bool comDados = false;
            if (ultimo != null && !ultimo.Cancelado)
            {
                foreach (ResultadoGravadoDoMaterial grupo in (ultimo.Materiais ?? new List<ResultadoGravadoDoMaterial>())
                    .Where(g => MapaAgrupado.EmAgrupado(mapa, g.Codigo) == null))
                {
                    // A material with no calculated length is skipped entirely, so its PCP length
                    // does not enter the totals either.
                    if (grupo.MlCalculado == null)
                        continue;
                    comDados = true;
                    Somar(materiais, grupo.Codigo, grupo.Material, grupo.MlPcp, grupo.MlCalculado.Value,
                        grupo.LarguraMm, ref pcp, ref calc, ref m2Pcp, ref m2Calc);
                }
            }

            // Materials cut in an agrupado use the apportioned length as their calculated value.
            // They are added even when the map has no result or a cancelled one.
            foreach (MaterialEmAgrupado grupo in (mapa.MateriaisEmAgrupado ?? new List<MaterialEmAgrupado>())
                .Where(g => g.MlRateado != null))
            {
                comDados = true;
                Somar(materiais, grupo.Codigo, grupo.Material, grupo.MlPcp, grupo.MlRateado.Value,
                    grupo.LarguraMm, ref pcp, ref calc, ref m2Pcp, ref m2Calc);
            }

            // Without any contributing material, the map gets no pcp, calc, m2 or mats keys rather
            // than zeros.
            if (comDados)
            {
                registro["pcp"] = Math.Round(pcp, 4);
                registro["calc"] = Math.Round(calc, 4);
                registro["m2pcp"] = Math.Round(m2Pcp, 4);
                registro["m2calc"] = Math.Round(m2Calc, 4);
                registro["mats"] = materiais;
            }

            return registro;
        }

        /// <summary>
        /// Adds one material to the four totals through the ref parameters and appends its row. The
        /// row keeps the width in millimetres while the totals use metres.
        /// </summary>
        private static void Somar(List<Dictionary<string, object>> materiais, string codigo, string descricao,
            double mlPcp, double mlCalc, double larguraMm, ref double pcp, ref double calc, ref double m2Pcp, ref double m2Calc)
        {
            pcp += mlPcp;
            calc += mlCalc;
            // A missing or non-positive width adds length but no area. For example, 12.5 m at 1400
            // mm adds 12.5 × 1.4 = 17.5 m².
            double metroLargura = larguraMm > 0 ? larguraMm / 1000d : 0;
            m2Pcp += mlPcp * metroLargura;
            m2Calc += mlCalc * metroLargura;

            materiais.Add(new Dictionary<string, object>
            {
                ["c"] = (codigo ?? "").Trim(),
                ["d"] = Vazio(descricao),
                ["pcp"] = Math.Round(mlPcp, 4),
                ["calc"] = Math.Round(mlCalc, 4),
                ["larg"] = larguraMm,
            });
        }

        /// <summary>
        /// Normalises optional text: blank or whitespace becomes null, and anything else is
        /// trimmed.
        /// </summary>
        private static string Vazio(string texto) => string.IsNullOrWhiteSpace(texto) ? null : texto.Trim();

        /// <summary>
        /// Parses only the exact yyyy-MM-dd HH:mm:ss form. Anything else, including null, yields
        /// null.
        /// </summary>
        private static DateTime? Data(string texto)
            => DateTime.TryParseExact(texto ?? "", "yyyy-MM-dd HH:mm:ss", Inv, DateTimeStyles.None, out DateTime data)
                ? data
                : (DateTime?)null;

        // Aceita a data no formato yyyy-MM-dd e nos formatos dia/mês/ano mais comuns.
        private static string DataDeCorte(string texto)
        {
            if (string.IsNullOrWhiteSpace(texto))
                return null;

            // The formats are tried in order on the trimmed text, and the first match is returned
            // as yyyy-MM-dd with any time dropped. In the slash forms the day always comes before
            // the month, so 05/03 reads as the fifth of March.
            foreach (string formato in new[]
            {
                "yyyy-MM-dd", "yyyy-MM-dd HH:mm:ss", "dd/MM/yyyy", "d/M/yyyy",
                "dd/MM/yy", "d/M/yy", "dd/MM/yyyy HH:mm", "dd/MM/yyyy HH:mm:ss"
            })
            {
                if (DateTime.TryParseExact(texto.Trim(), formato, Inv, DateTimeStyles.None, out DateTime data))
                    return data.ToString("yyyy-MM-dd", Inv);
            }

            return null;
        }

        /// <summary>
        /// The result of MontarDados that is handed to Gravar: the full header JSON and its
        /// signature.
        /// </summary>
        public class DadosDoPainel
        {
            public string Json { get; set; }
            public string Assinatura { get; set; }
        }
    }
}
