using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BridaRix.Domain.Consumo;

namespace BridaRix.Application
{
    /// <summary>
    /// Uma sugestão de estratégia: um encaixe anterior de um material que bateu na meta
    /// (abaixo do PCP ou dentro da tolerância). É pura sugestão de corte; o PCP não muda.
    /// </summary>
    public class SugestaoDeEstrategia
    {
        public string Codigo { get; set; }
        public string Material { get; set; }
        public string Mapa { get; set; }
        public string Talao { get; set; }
        /// <summary>Quando o encaixe saiu, o do registro que deu a sugestão.</summary>
        public string CalculadoEm { get; set; }
        /// <summary>Diferença em relação ao PCP (negativa = abaixo).</summary>
        public double Diferenca { get; set; }
        public double MlCalculado { get; set; }
        public double MlPcp { get; set; }
        public EstrategiaDeMontagem Estrategia { get; set; }
        public int Tentativas { get; set; }
        public int Camadas { get; set; }
        public bool QuantidadeExata { get; set; }

        public string Descrever()
        {
            // Diferenca is a fraction of the PCP, so -0.034 shows as "3.4% abaixo do PCP"; zero
            // counts as below, and only a positive value gets the tolerance wording.
            string dif = (Math.Abs(Diferenca) * 100).ToString("0.0", PtBr) + "% " +
                (Diferenca <= 0 ? "abaixo do PCP" : "acima do PCP (dentro da tolerância)");
            var detalhes = new List<string>();
            if (Estrategia != null) detalhes.Add(Estrategia.Descrever());
            if (Tentativas > 0) detalhes.Add(Tentativas == 1 ? "1 tentativa" : $"melhor de {Tentativas}");
            if (Camadas > 0) detalhes.Add(Camadas == 1 ? "sem enfesto" : $"{Camadas} camadas");
            return $"{Codigo} {Material}: {dif} no mapa {Mapa}" +
                (string.IsNullOrWhiteSpace(Talao) ? "" : $" (talão {Talao})") +
                (detalhes.Count > 0 ? " · " + string.Join(" · ", detalhes) : "");
        }

        /// <summary>
        /// pt-BR puts a comma in the percentage, so -0.034 reads "3,4".
        /// </summary>
        private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");
    }

    public static class SugestoesDeEstrategia
    {
        /// <summary>
        /// Situacao is stored as the enum name, so the comparison is against the ToString text and
        /// a renamed enum member stops matching older files.
        /// </summary>
        private static readonly string Dentro = SituacaoDoEncaixe.DentroDaTolerancia.ToString();
        private static readonly string Abaixo = SituacaoDoEncaixe.AbaixoDoPcp.ToString();

        /// <summary>
        /// Para cada material, sugere a estratégia do encaixe que bateu na meta com a
        /// menor diferença. Consulta o histórico dos mapas já calculados do MESMO modelo
        /// que usaram as mesmas facas (a assinatura abaixo).
        /// </summary>
        public static List<SugestaoDeEstrategia> Procurar(MapaDeCorte mapa, PastasDaProducao producao, IEnumerable<string> codigos)
        {
            var sugestoes = new List<SugestaoDeEstrategia>();
            // With no model there is no way to pick comparable maps, so the result is an empty
            // list, never null.
            if (mapa == null || producao == null || string.IsNullOrWhiteSpace(mapa.Modelo)) return sugestoes;

            // Assinatura de cada material DESTE mapa: as facas + peças por par. Quem
            // mexeu no corte (trocou uma faca, mudou a metragem) muda a assinatura — e
            // assim o histórico do encaixe antigo NÃO vira sugestão para o novo.
            var assinaturas = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Codes are trimmed and deduplicated without case, so "ab1" and " AB1 " give a single
            // suggestion.
            foreach (string c in (codigos ?? Enumerable.Empty<string>()).Where(c => !string.IsNullOrWhiteSpace(c)).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                string a = Assinatura(mapa, c);
                // A material with no knife on this map has an empty signature and is left out;
                // otherwise it would match every map where it also has no knife.
                if (a.Length > 0) assinaturas[c.Trim()] = a;
            }
            // Nothing to compare, so the file scan is skipped entirely.
            if (assinaturas.Count == 0) return sugestoes;

            var melhor = new Dictionary<string, SugestaoDeEstrategia>(StringComparer.OrdinalIgnoreCase);
            HistoricoDeEncaixesService historico = null;
            // A failure to open the history is ignored, and each map then falls back to the result
            // saved in its own JSON.
            try { historico = new HistoricoDeEncaixesService(producao); } catch { }
            var js = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue };

            IEnumerable<string> arquivos;
            // If the folder listing fails, the outcome is no suggestions rather than an exception
            // on the screen.
            try { arquivos = producao.ArquivosDeMapa("Mapa-*.json"); }
            catch { return sugestoes; }

            foreach (string caminho in arquivos)
            {
                MapaDeCorte outro;
                // Sharing ReadWrite and Delete lets the scan read a map that another screen is
                // saving or moving; an unreadable or malformed file is skipped.
                try { using (var fs = new FileStream(caminho, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) using (var sr = new StreamReader(fs, System.Text.Encoding.UTF8)) outro = js.Deserialize<MapaDeCorte>(sr.ReadToEnd()); }
                catch { continue; }
                if (outro == null || outro.Itens == null) continue;
                // The check only applies when this map has a Guid, so an unsaved map is never
                // mistaken for a stored one with an empty Guid.
                if (!string.IsNullOrEmpty(mapa.Guid) && string.Equals(outro.Guid, mapa.Guid, StringComparison.OrdinalIgnoreCase)) continue; // o próprio mapa
                if (!MapasDeCorteService.MesmoModelo(outro.Modelo, mapa.Modelo)) continue;
                // Check and replacement maps are left out, so their nestings do not become
                // suggestions.
                if (MapaDeConferencia.Eh(outro) || MapaDeReposicao.Eh(outro)) continue;
                if (MapaAgrupado.Eh(outro)) continue; // mapa de materiais agrupados: o encaixe é outro

                // Cortes que usaram as MESMAS facas (e metragens) deste mapa neste mapa também.
                var comuns = assinaturas.Where(kv => Assinatura(outro, kv.Key) == kv.Value).Select(kv => kv.Key).ToList();
                if (comuns.Count == 0) continue;

                // Sem o histórico do projeto (pastas antigas), cai no "último" salvo no
                // próprio mapa.
                var registros = new List<RegistroDeEncaixe>();
                // A history error on one map leaves its list empty, so the fallback below still
                // applies.
                try { if (historico != null) registros = historico.Listar(outro); } catch { }
                // The fallback record has Tentativas 0, so Descrever leaves out the attempts and
                // reports only the strategy and layers.
                if (registros.Count == 0 && outro.Resultado != null)
                    registros.Add(new RegistroDeEncaixe { Resultado = outro.Resultado, Parametros = new ParametrosDoEncaixe { Estrategia = outro.Estrategia, Tentativas = 0 } });

                foreach (RegistroDeEncaixe registro in registros)
                {
                    ResultadoGravadoDoMapa r = registro.Resultado;
                    // A cancelled run holds partial numbers, so it never becomes a suggestion.
                    if (r == null || r.Cancelado || r.Materiais == null) continue; // parcial não tem consumo

                    foreach (string codigo in comuns)
                    {
                        ResultadoGravadoDoMaterial m = r.Materiais.FirstOrDefault(x => string.Equals((x.Codigo ?? "").Trim(), codigo, StringComparison.OrdinalIgnoreCase));
                        // MlPcp must be positive because it is the divisor in the difference
                        // below.
                        if (m == null || !m.MlCalculado.HasValue || m.MlPcp <= 0) continue;
                        if (m.Situacao != Dentro && m.Situacao != Abaixo) continue; // não bateu a meta
                        // The stored difference wins; otherwise it is derived, so 0.95 calculated
                        // against 1.00 PCP gives -0.05.
                        double dif = m.Diferenca ?? (m.MlCalculado.Value - m.MlPcp) / m.MlPcp;
                        // Only a strictly smaller difference replaces the earlier pick, so on a
                        // tie the first file read stays.
                        if (melhor.TryGetValue(codigo, out SugestaoDeEstrategia jaAchou) && jaAchou.Diferenca <= dif) continue;

                        ParametrosDoMaterial porMaterial = registro.Parametros?.Materiais?.FirstOrDefault(x => string.Equals((x.Codigo ?? "").Trim(), codigo, StringComparison.OrdinalIgnoreCase));
                        melhor[codigo] = new SugestaoDeEstrategia
                        {
                            Codigo = codigo,
                            Material = m.Material,
                            Mapa = outro.Mapa,
                            Talao = outro.Talao,
                            CalculadoEm = r.CalculadoEm,
                            Diferenca = dif,
                            MlCalculado = m.MlCalculado.Value,
                            MlPcp = m.MlPcp,
                            Estrategia = (registro.Parametros?.Estrategia ?? outro.Estrategia)?.Clonar(),
                            Tentativas = registro.Parametros?.Tentativas ?? 0,
                            Camadas = porMaterial?.Camadas ?? m.Camadas,
                            QuantidadeExata = registro.Parametros?.QuantidadeExata ?? false,
                        };
                    }
                }
            }

            // Ordering by code gives a stable list, since dictionary order carries no meaning.
            sugestoes.AddRange(melhor.Values.OrderBy(s => s.Codigo, StringComparer.OrdinalIgnoreCase));
            return sugestoes;
        }

        // O que define o encaixe de um material: quais facas ele risca e, para cada
        // uma, quantas peças cortadas por par. Serve para reconhecer um material
        // "igual" num mapa de outro talão.
        private static string Assinatura(MapaDeCorte mapa, string codigo)
        {
            // Sorting and upper-casing make the signature ignore item order and knife case:
            // "F2|2;F1|1" and "f1|1;F2|2" both give "F1|1;F2|2". A missing PecasPorPar counts as
            // 0.
            return string.Join(";", mapa.ItensDeCorte()
                .Where(i => !string.IsNullOrWhiteSpace(i.Faca) && string.Equals((i.Codigo ?? "").Trim(), codigo.Trim(), StringComparison.OrdinalIgnoreCase))
                .Select(i => i.Faca.Trim().ToUpperInvariant() + "|" + (i.PecasPorPar ?? 0))
                .OrderBy(s => s, StringComparer.Ordinal));
        }
    }
}
